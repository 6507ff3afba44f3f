/*
 * Reads and updates Record rows through an Entity Framework Core context and shapes them into view
 * models or DataTables. Filtered queries run the GET_RECORDS_WITH_FILTERS stored procedure.
 * IDBParameterHelper binds its parameters, and GetRecordsWithFiltersFromSQLProcedure collects the
 * result rows through a reader callback into RecordsWithSelectedParametersModel lists. The callers
 * then narrow those lists to allowed record ids. CreateRecordViewModel turns them into one JSON
 * string per record, and GenerateDatatable turns them into typed DataTable columns. A second
 * procedure fills minimum and maximum values for one parameter. All methods share one context,
 * which Dispose releases.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.DBHelper;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Types;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System.Data;
using System.Linq;

namespace Lorvitor.Datastore.Services
{
    public class RecordService : IRecordService, IDisposable
    {
        /// <summary>
        /// Shared by every query and save in this class and handed to each BuildSqlProcedureHelper;
        /// Dispose disposes it, so the service owns its lifetime.
        /// </summary>
        private readonly Context _context;
        private readonly IParameterValueLogic _parameterValueLogic;
        private readonly IDBParameterHelper _dBParameterHelper;

        public RecordService(Context context, IParameterValueLogic parameterValueLogic, IDBParameterHelper dBParameterHelper)
        {
            _context = context;
            _parameterValueLogic = parameterValueLogic;
            _dBParameterHelper = dBParameterHelper;
        }

        public List<Record> GetAllRecords()
        {
            return _context.Records.ToList();
        }

        public List<Record> GetRecordsByDatasetId(Guid id)
        {

            return _context.Records.Where(m => m.DatasetId.Equals(id)).ToList();
        }

        public RecordViewModel GetAllRecordsWithParameters()
        {
            RecordViewModel viewModel = new RecordViewModel();

            return viewModel;
        }

        /// <summary>
        /// Fills the caller's viewModel in place. The header follows parameterList order, and each
        /// record becomes a JSON object keyed by parameter name holding readable values. Parameters
        /// a record carries that are not in parameterList are dropped. Dictionary.Add throws if two
        /// listed parameters share a name.
        /// </summary>
        public void CreateRecordViewModel(RecordViewModel viewModel, List<RecordsWithSelectedParametersModel> recWithSelmodel, List<ParameterViewModel> parameterList, RecordModel recModel)
        {
            List<RecordHeaderViewModel> recordHeader = new List<RecordHeaderViewModel>();

            for (int i = 0; i < parameterList.Count; i++)
            {
                RecordHeaderModel? header = recModel.RecordHeaders.SingleOrDefault(m => m.Name == parameterList[i].Name);

                recordHeader.Add(new RecordHeaderViewModel()
                {
                    Name = parameterList[i].Name,
                    Id = parameterList[i].Id,
                    FilterType = (UnitType)parameterList[i].Type,
                    IsIdentifier = parameterList[i].IsIdentifier ?? false,
                });
            }

            // The grouped result is built but not read below; each record's list is serialized
            // directly.
            IEnumerable<IGrouping<int?, RecordsWithSelectedParametersModel>> grouping = recWithSelmodel.GroupBy(m => m.RecordId);

            viewModel.Header = recordHeader;
            viewModel.Items = new List<string>();

            foreach (var recWithSel in recWithSelmodel)
            {
                Dictionary<string, string> Record2Dictionary = new Dictionary<string, string>();
               

                foreach (SQLProcedureParameterModel sqlItem in recWithSel.SQLProcedureParameterModels)
                {
                    ParameterViewModel? parameter = parameterList.Find(m => m.Id == sqlItem.Id);

                    if (parameter != null)
                    {
                        // The raw string from the procedure is turned into display text according
                        // to its unit type before it is stored under the parameter name.
                        string value = _parameterValueLogic.ConvertFromUnitToReadableString(sqlItem.Value, (UnitType)sqlItem.ParameterType);

                        Record2Dictionary.Add(parameter.Name, value);
                    }
                }


                string Record2String = JsonConvert.SerializeObject(Record2Dictionary);


                viewModel.Items.Add(Record2String);

            }

            // With no rows, TotalRows is 0 and SortColumn keeps its default. Otherwise the total
            // is taken from the first row, since the procedure repeats the same RowCnt on every
            // row of a page.
            if (recWithSelmodel.Count == 0)
            {

                viewModel.TotalRows = 0;
                viewModel.Rows = recModel.Rows;
                viewModel.Offset = recModel.Offset;

            }
            else
            {

                viewModel.TotalRows = recWithSelmodel[0].RowCount;
                viewModel.Rows = recModel.Rows;
                viewModel.Offset = recModel.Offset;
                viewModel.SortColumn = recModel.SortColumn;
            }

            viewModel.Filters = recModel.Filters;

        }

        /// <summary>
        /// Thin wrapper that logs the message and rethrows with the bare throw, so the original
        /// stack trace survives.
        /// </summary>
        public async Task<DataTable> PopulateDataTable(ExportModel model, List<ParameterViewModel> paramViewModel, List<int> recordIds)
        {
            try
            {
                return await GetRecordsWithFiltersToDatatable(model, paramViewModel, recordIds);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);

                throw;
            }

        }

        /// <summary>
        /// Builds columns only while handling the first record (rec == 0). Each selected parameter
        /// gets a column typed by UnitType2Type from that record's value, or an untyped column if
        /// the first record lacks the parameter. An empty input therefore yields a table with no
        /// columns. Rows are added as string arrays in selectedParameter order, and DataTable
        /// converts them to the column types.
        /// </summary>
        public DataTable GenerateDatatable(List<RecordsWithSelectedParametersModel> recWithSelmodel, List<ParameterViewModel> selectedParameter)
        {

            try
            {

                DataTable dt = new DataTable();

                List<RecordHeaderViewModel> recordHeader = new List<RecordHeaderViewModel>();

                Type idType = typeof(int);

                for (int rec = 0; rec < recWithSelmodel.Count; rec++)
                {
                    List<string> list = new List<string>();

                    for (int i = 0; i < selectedParameter.Count; i++)
                    {
                        // SingleOrDefault throws if a record holds two values with the same
                        // parameter Id.
                        SQLProcedureParameterModel? parameterValue = recWithSelmodel[rec].SQLProcedureParameterModels.SingleOrDefault(m => m.Id == selectedParameter[i].Id);

                        if (parameterValue == null)
                        {
                            if (rec == 0)
                            {
                                DataColumn column = new DataColumn(selectedParameter[i].Name);
                                column.AllowDBNull = true;
                                dt.Columns.Add(column);
                            }
                            list.Add(null);
                        }
                        else
                        {
                            if (rec == 0)
                            {
                                Type type = _parameterValueLogic.UnitType2Type((UnitType)parameterValue.ParameterType);
                                DataColumn column = new DataColumn(selectedParameter[i].Name, type);

                                
                                column.AllowDBNull = true;
                                dt.Columns.Add(column);
                            }

                            string value = _parameterValueLogic.ConvertFromUnitToReadableString(parameterValue.Value, (UnitType)parameterValue.ParameterType);
                           
                            list.Add(value);
                        }
                    }

                    dt.Rows.Add(list.ToArray());
                }

                return dt;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);

                // The rethrown exception carries only the message, not the inner exception or its
                // stack trace.
                throw new Exception(ex.Message);
            }
        }

        public RecordViewModel GetRecord(int id)
        {
            // ParametersValues is eager-loaded because GenerateRecordViewFromRecords reads each
            // record's values from that navigation.
            List<Record> records = _context.Records.Where(m => m.Id == id).Include(m => m.ParametersValues).ToList();

            return GenerateRecordViewFromRecords(records);
        }

        /// <summary>
        /// Export path. For an "All" export, only filter parameters are sent to the procedure, or
        /// the first two parameters when IsAllRecords is set. Each returned record is then rebuilt
        /// from every stored ParametersValue, so the table holds all parameters, not just the
        /// filtered ones. Otherwise all of paramViewModel is sent. Either way, the result is cut to
        /// recordIds before building the DataTable.
        /// </summary>
        public async Task<DataTable> GetRecordsWithFiltersToDatatable(ExportModel model, List<ParameterViewModel> paramViewModel, List<int> recordIds)
        {
            try
            {
                using (BuildSqlProcedureHelper helper = new BuildSqlProcedureHelper(Procedures.GET_RECORDS_WITH_FILTERS, _context))
                {
                    List<RecordsWithSelectedParametersModel> recordsFilteredItems = new List<RecordsWithSelectedParametersModel>() { };

                    if (model.Type == ExportType.All && paramViewModel.Count > 0)
                    {

                        List<SQLProcedureParameterModel> list = new List<SQLProcedureParameterModel>() { };
                        List<ParameterViewModel> paramViewModelAll = new List<ParameterViewModel>(paramViewModel);

                        List<Parameter> parameters = _context.Parameters.ToList();

                        // Keeps only parameters whose Id appears in model.Filters. For example,
                        // filters with Ids {4, 9} select those two entries from paramViewModel.
                        List<ParameterViewModel> paramviewmodellist = paramViewModel.Where(m => model.Filters.Select(b => b.Id).Contains(m.Id)).ToList();

                        if (model.IsAllRecords == true)
                        {
                            // GetRange(0, 2) requires paramViewModel to hold at least two entries.
                            paramviewmodellist = paramViewModel.GetRange(0, 2);
                        }
                        _dBParameterHelper.AddProcedureParameter(helper, model, paramviewmodellist);

                        recordsFilteredItems = await GetRecordsWithFiltersFromSQLProcedure(helper, paramviewmodellist);


                        // Loads stored values for every record the procedure returned in one
                        // query. They are then matched per record in memory.
                        List<ParametersValue> parmValue = _context.ParametersValues.Where(m => recordsFilteredItems.Select(m => m.RecordId).Contains(m.RecordId)).ToList();

                        for (int i = 0; i < recordsFilteredItems.Count; i++)
                        {
                            List<ParametersValue> selParamValues = parmValue.Where(m => m.RecordId == recordsFilteredItems[i].RecordId).ToList();
                            List<SQLProcedureParameterModel> procedureList = new List<SQLProcedureParameterModel>() { };
                            for (int b = 0; b < selParamValues.Count; b++)
                            {

                                Parameter? parameter = parameters.SingleOrDefault(m => m.Id == selParamValues[b].ParameterId);

                                // ParameterType comes from the Parameter entity so
                                // GenerateDatatable can type the column.
                                procedureList.Add(new SQLProcedureParameterModel() { Id = selParamValues[b].ParameterId, Value = selParamValues[b].Value, ParameterType = parameter.Type });
                            }

                            // RowCount is set to 0 because the DataTable path does not use paging
                            // totals.
                            recordsFilteredItems[i] = new RecordsWithSelectedParametersModel() { RecordId = recordsFilteredItems[i].RecordId, SQLProcedureParameterModels = procedureList, RowCount=0 };
                        }

                    }
                    else if (paramViewModel.Count > 0)
                    {
                        _dBParameterHelper.AddProcedureParameter(helper, model, paramViewModel);

                        recordsFilteredItems = await GetRecordsWithFiltersFromSQLProcedure(helper, paramViewModel);

                    }
                    else
                    {
                        recordsFilteredItems = new List<RecordsWithSelectedParametersModel>() { };

                    }

                    // Records with a null id or an id outside recordIds are dropped here, after
                    // the procedure ran.
                    recordsFilteredItems = recordsFilteredItems.Where(m => m.RecordId.HasValue && recordIds.Contains(m.RecordId.Value)).ToList();

                    return GenerateDatatable(recordsFilteredItems, paramViewModel);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Paged UI query. The procedure runs only when parameters and filters are present, or when
        /// IsAllRecords is true, because &amp;&amp; binds tighter than ||. Results are then kept
        /// only for ids in activeRecords and passed to CreateRecordViewModel.
        /// </summary>
        public async Task<RecordViewModel> GetRecordsWithFilters(RecordModel model, List<ParameterViewModel> paramViewModel, List<int>? activeRecords)
        {
            RecordViewModel viewModel = new RecordViewModel();


            using BuildSqlProcedureHelper helper = new BuildSqlProcedureHelper(Procedures.GET_RECORDS_WITH_FILTERS, _context);

            // Without any requested headers, the fresh view model is returned untouched, and no
            // procedure is executed.
            if (model.RecordHeaders == null || model.RecordHeaders.Count == 0)
            {
                return viewModel;
            }

            List<RecordsWithSelectedParametersModel> recordsFilteredItems;

            if (paramViewModel.Count != 0 && model.Filters.Count > 0 || model.IsAllRecords == true)
            {


                _dBParameterHelper.AddProcedureParameter(helper, model, paramViewModel);

                recordsFilteredItems = await GetRecordsWithFiltersFromSQLProcedure(helper, paramViewModel);
            }
            else
            {
                recordsFilteredItems = new List<RecordsWithSelectedParametersModel>() { };

            }

            // A null RecordId is compared as 0, so it is kept only if activeRecords contains 0.
            List<RecordsWithSelectedParametersModel> activeRecordItems = recordsFilteredItems.Where(m => activeRecords.Contains(m.RecordId ?? 0)).ToList();

            CreateRecordViewModel(viewModel, activeRecordItems, paramViewModel, model);

            return viewModel;
        }

        /// <summary>
        /// Turns the callback-based ExecuteProcedure into an awaitable task. Each invocation with
        /// finish false reads one row. The invocation with finish true completes the
        /// TaskCompletionSource with the accumulated list. The result set must expose an "id"
        /// column, a "RowCnt" column and one column per parameter named by its Id.
        /// </summary>
        public async Task<List<RecordsWithSelectedParametersModel>> GetRecordsWithFiltersFromSQLProcedure(BuildSqlProcedureHelper helper, List<ParameterViewModel> paramViewModel)
        {
            List<RecordsWithSelectedParametersModel> recordsWithSelectedParametersModels = new List<RecordsWithSelectedParametersModel>();
            var tcs = new TaskCompletionSource<List<RecordsWithSelectedParametersModel>>();
            helper.ExecuteProcedure((reader, finish) =>
            {
                if (finish)
                {
                    tcs.TrySetResult(recordsWithSelectedParametersModels);
                }
                else
                {
                    // The "as int?" cast gives null when the column is DBNull or not an int,
                    // rather than throwing.
                    int? recordId = reader["id"] as int?;

                    List<SQLProcedureParameterModel> procedureList = new List<SQLProcedureParameterModel>() { };
                    for (int b = 0; b < paramViewModel.Count; b++)
                    {

                        object? cellValue = reader[paramViewModel[b].Id.ToString()];

                        // Null or DBNull cells become an empty string, so every parameter in
                        // paramViewModel gets an entry for every row.
                        string? value = "";

                        if (cellValue != null && cellValue != DBNull.Value)
                        {

                            value = cellValue.ToString();

                        }
                        
                        procedureList.Add(new SQLProcedureParameterModel() { Id = paramViewModel[b].Id, Value = value, ParameterType = paramViewModel[b].Type });
                    }

                    int? RowCount = reader["RowCnt"] as int?;

                    recordsWithSelectedParametersModels.Add(new RecordsWithSelectedParametersModel() { RecordId = recordId, SQLProcedureParameterModels = procedureList, RowCount = RowCount ?? 0 });
                }
            });
            return await tcs.Task;
        }

        /// <summary>
        /// The header comes from SelectedParameters sorted by Order, and each record becomes a JSON
        /// object of raw stored values. A parameter the record lacks maps to "". For example,
        /// headers Name (Id 3) and Size (Id 5) with only Id 3 = "abc" give
        /// {"Name":"abc","Size":""}.
        /// </summary>
        public RecordViewModel GenerateRecordViewFromRecords(List<Record> records)
        {
            RecordViewModel viewModel = new RecordViewModel();
            List<RecordHeaderViewModel> recordHeader = new List<RecordHeaderViewModel>();

            List<SelectedParameter> selectedParameters = _context.SelectedParameters.OrderBy(m => m.Order).ToList();

            for (int a = 0; a < selectedParameters.Count; a++)
            {
                recordHeader.Add(new RecordHeaderViewModel()
                {
                    Name = selectedParameters[a].Name,
                    Id = selectedParameters[a].ParameterId
                });
            }

            if (selectedParameters.Count == 0)
            {
                // When no parameters are selected, a single placeholder header with an empty name
                // and Id 1 is used, so each record yields one entry.
                recordHeader.Add(new RecordHeaderViewModel() { Name = "", Id = 1 });
            }


            viewModel.Header = recordHeader;
            viewModel.Items = new List<string>();


            for (int j = 0; j < records.Count; j++)
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                
                
                List<ParametersValue> selParamValues = records[j].ParametersValues;

                for (int i = 0; i < recordHeader.Count; i++)
                {
                    // The "Last Updated" header stays in the header list but gets no value in the
                    // row JSON.
                    if (recordHeader[i].Name != "Last Updated")
                    {

                        ParametersValue? selParamValue = selParamValues.Find(m => m.ParameterId == recordHeader[i].Id);
                        if (selParamValue == null)
                        {
                            dic.Add(recordHeader[i].Name, "");
                        }
                        else
                        {
                            dic.Add(recordHeader[i].Name, selParamValue.Value);
                        }

                    }

                }
                
            string jsonString = JsonConvert.SerializeObject(dic);

                viewModel.Items.Add(jsonString);

            }

            return viewModel;
        }

        public async Task CreateRecord(Record record)
        {
            _context.Add(record);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Upsert by Id. When a match exists, only DatasetId, FullPath, LastUpdated, IsSynced and
        /// ErrorStatus are copied onto the tracked entity, and other fields keep their stored
        /// values. Otherwise the given record is added. The return value is the Id held by the
        /// passed record after saving.
        /// </summary>
        public async Task<int> UpdateOrCreateRecord(Record record)
        {
            Record existingRecord = _context.Records.SingleOrDefault(m => m.Id == record.Id);

            if (existingRecord == null)
            {
                _context.Records.Add(record);
            }
            else
            {
                existingRecord.DatasetId = record.DatasetId;
                existingRecord.FullPath = record.FullPath;
                existingRecord.LastUpdated = record.LastUpdated;
                existingRecord.IsSynced = record.IsSynced;
                existingRecord.ErrorStatus = record.ErrorStatus;
            }

            await _context.SaveChangesAsync();

            return record.Id;
        }

        /// <summary>
        /// Binds the parameter id to the min/max procedure and fills a MinMaxViewModel for that id.
        /// </summary>
        public async Task<MinMaxViewModel> MinMax(int id)
        {
            MinMaxViewModel minmaxModel = new MinMaxViewModel(id);

            using BuildSqlProcedureHelper helper = new BuildSqlProcedureHelper(Procedures.GET_MIN_AND_MAX_VALUES_FOR_PARAMETER, _context);

            _dBParameterHelper.MINMAXProcedureParameter(helper, id);

            await MinMaxProcedure(helper, minmaxModel);

            return minmaxModel;
        }

        /// <summary>
        /// Uses the same callback-to-task pattern as GetRecordsWithFiltersFromSQLProcedure. Each
        /// row overwrites Min and Max, so the last qualifying row wins. A row is skipped when min
        /// is null or DBNull or max is DBNull.
        /// </summary>
        public async Task<MinMaxViewModel> MinMaxProcedure(BuildSqlProcedureHelper helper, MinMaxViewModel minmaxModel)
        {
            var tcs = new TaskCompletionSource<MinMaxViewModel>();
            helper.ExecuteProcedure((reader, finish) =>
            {
                if (finish)
                {
                    tcs.TrySetResult(minmaxModel);
                }
                else
                {
                    object min = reader["min"];
                    object max = reader["max"];

                    if (min != null && min != DBNull.Value && max != DBNull.Value)
                    {
                        // Commas become dots so output does not depend on a comma-decimal culture;
                        // for example "3,5" is written as "3.5".
                        minmaxModel.Min = min.ToString().Replace(',', '.');
                        minmaxModel.Max = max.ToString().Replace(',', '.');
                    }
                }
            });
            return await tcs.Task;
        }

        public async Task SetRecordsSync(int recordId, bool isSynced)
        {
            Record record = _context.Records.SingleOrDefault(m => m.Id == recordId);

            record.IsSynced = isSynced;

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Enumerating the query loads and tracks every record of the dataset. Each one is marked
        /// with the given sync flag and has its ErrorStatus cleared. A single SaveChangesAsync then
        /// writes them all.
        /// </summary>
        public async Task SetAllRecordSync(Guid datasetId, bool isSynced)
        {
            IQueryable<Record> result = _context.Records.Where(m => m.DatasetId == datasetId);

            if (result == null) { return; }

            foreach (var item in result)
            {
                item.IsSynced = isSynced;
                item.ErrorStatus = null;
            }
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Disposes the shared context, which ends any further use of this service.
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
