/*
 * Contract for parameters. It covers reading one report of a recording into XMLParameters, turning
 * those into view models and value rows, and storing parameters and values. It also covers loading
 * default parameters from the database or from the external tool, and picking the selected
 * parameters for export or for record headers. ReadParameters takes a report index, so one
 * recording can yield several reports.
 */
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IParameterService
    {
        Task CreateParameter(List<ParameterViewModel> paramsViewModels);
        string ExportParameterConfig();
        void GetAllSelectedParametersForExport(List<ParameterViewModel> paramViewModel, ExportModel model);
        List<ParameterViewModel> GetDefaultParameters(bool fromDB);
        Task<SyncResult> GetDefaultParametersFromNoxturnal(bool force);
        List<ParametersValue> GetParameterValues(XMLParameters XMLParameters, int RecordId);
        void GetSelectedParametersFromHeaders(List<ParameterViewModel> paramViewModel, RecordModel model);
        Task ImportDefaultParametersToDatabase();
        void ParametersFromNoxturnalToDatabase();
        XMLParameters ReadParameters(string recordPath, int reportIdx);
        Task<int> Remove(int id);
        Task<SelectedParameterViewModel> UpdateParameter(SelectedParameterViewModel param);
        Task UpdateParameterValues(List<ParametersValue> parameterValues);
        void XMLParametersToParameterViewModel(List<ParameterViewModel> paramViewModel, XMLParameters parameters);
    }
}
