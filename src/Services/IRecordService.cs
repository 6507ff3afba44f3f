/*
 * Contract for records: listing, creating or updating, filtered paging, per-parameter min and max,
 * and building an export DataTable.
 */
using System.Data;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IRecordService : IDisposable
    {
        List<Record> GetAllRecords();
        List<Record> GetRecordsByDatasetId(Guid id);
        Task<RecordViewModel> GetRecordsWithFilters(RecordModel model, List<ParameterViewModel> paramViewModel, List<int>? activeRecords);
        Task<MinMaxViewModel> MinMax(int id);
        Task<DataTable> PopulateDataTable(ExportModel model, List<ParameterViewModel> paramViewModel, List<int> recordIds);
        /// <summary>
        /// Sets the sync flag of every record of one dataset to the given value.
        /// </summary>
        Task SetAllRecordSync(Guid datasetId, bool isSynced);
        Task<int> UpdateOrCreateRecord(Record record);
    }
}
