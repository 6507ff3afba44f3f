/*
 * Contract for reports; delete and export take several ids joined in one string.
 */
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IReportService
    {
        Task<bool> DeleteReport(string ids);
        string ExportReport(string ids);
        List<ReportViewModel> GetAllReports();
        Task<ReportViewModel> SaveOrUpdateReport(ReportViewModel model);
    }
}
