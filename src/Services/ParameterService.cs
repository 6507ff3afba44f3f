/*
 * Links parameter definitions in the Parameters table with parameters read from ReportParameters
 * XML files and with per-record parameter values. Default parameters come either from the database
 * or from ReportParameters_1.xml in the parameter list directory.
 * ParametersFromNoxturnalToDatabase first syncs the default data folder through the record logic,
 * then imports that file's parameters through the DB helper. GetParameterValues maps one record's
 * XML values onto stored parameters by name. UpdateParameterValues then bulk-loads those values
 * when the record has none yet, or upserts them row by row. Selected parameters can be reordered,
 * flagged as identifiers or removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.DBHelper;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;
using Serilog;

namespace Lorvitor.Datastore.Services
{
    public class ParameterService : IParameterService, IDisposable
    {
        private readonly Entities.Context _context;
        private readonly IRecordLogic _RecordLogic;
        /// <summary>
        /// Used only by InsertBulk, which writes through its own bulk loader connection instead of
        /// the EF context.
        /// </summary>
        private readonly string _connectionString;
        private readonly IDBHelper _dbHelper;
        private readonly IParameterValueLogic _parameterValueLogic;
        private readonly IPathConstants _pathConstants;
        private IDbConstants _dbConstants;

        public ParameterService(Entities.Context context, IRecordLogic recordLogic, IConfiguration config,
            IDBHelper dbhelper, IParameterValueLogic parameterValueLogic, IPathConstants pathConstants, IDbConstants dbConstants)
        {
            _connectionString = config.GetConnectionString("productionDB");
            _context = context;
            _RecordLogic = recordLogic;
            _dbHelper = dbhelper;
            _parameterValueLogic = parameterValueLogic;
            _pathConstants = pathConstants;
            _dbConstants = dbConstants;

        }

        /// <summary>
        /// This will return all selected parameters from headers
        /// </summary>
        public List<ParameterViewModel> GetAllSelectedParameters(List<RecordHeaderModel> headers, List<ParameterViewModel> paramList)
        {
            // All stored parameters are loaded once, then matched in memory against each header
            // name.
            var parameters = _context.Parameters.ToList();
            for (var i = 0; i < headers.Count; i++)
            {
                // The name match is exact and case-sensitive, and SingleOrDefault throws if two
                // stored parameters share a header's name. Headers without a stored parameter are
                // dropped: headers [A, X] against stored [A, B] append only A.
                var param = parameters.SingleOrDefault(m => m.Name.Equals(headers[i].Name));
                if (param != null)
                {
                    var tmp = new ParameterViewModel(param)
                    {
                        IsIdentifier = headers[i].IsIdentifier
                    };
                    // Results are appended to the caller's list, which is also returned, so any
                    // existing entries stay in front.
                    paramList.Add(tmp);

                }
            }

            return paramList;
        }

        public void GetAllSelectedParametersForExport(List<ParameterViewModel> paramViewModel, ExportModel model)
        {
            // ExportModel is passed on as a RecordModel here, so its RecordHeaders decide which
            // parameters are exported. Any other export type takes every stored parameter.
            if(model.Type == ExportType.SelectedParameters)
            {
                GetSelectedParametersFromHeaders(paramViewModel, model);
            }
            else
            {
                List<Parameter> parameters = _context.Parameters.ToList();
                for(int i = 0; i < parameters.Count; i++)
                {
                    paramViewModel.Add(new ParameterViewModel(parameters[i]));
                }
            }
        }

        public void GetSelectedParametersFromHeaders(List<ParameterViewModel> paramViewModel, RecordModel model)
        {
            GetAllSelectedParameters(model.RecordHeaders, paramViewModel);
        }

        /// <summary>
        /// Get default available parameters.
        /// </summary>
        public List<ParameterViewModel> GetDefaultParameters(bool fromDB)
        {
            List<ParameterViewModel> paramModel = new List<ParameterViewModel>();
            if (fromDB)
            {
                List<Parameter> parameters = _context.Parameters.ToList();
                for (int i = 0; i < parameters.Count; i++)
                {
                    paramModel.Add(new ParameterViewModel(parameters[i]));
                }

            }
            else
            {
                var filePath = _pathConstants.ParameterListDir;
                Log.Information("Default parameter path: " + filePath);
                // Index 1 selects ReportParameters_1.xml; ReadParameters throws
                // FileNotFoundException when that file is missing.
                var parameters = ReadParameters(filePath, 1);
                XMLParametersToParameterViewModel(paramModel, parameters);
            }

            return paramModel;
        }

        /// <summary>
        /// Matches XML parameters to our System's parameters
        /// </summary>
        /// <param name="paramViewModel">Parameter output model</param>
        /// <param name="parameters">Input XML parameters</param>
        public void XMLParametersToParameterViewModel(List<ParameterViewModel> paramViewModel, XMLParameters parameters)
        {

            for (int i = 0; i < parameters.parameters.Count; i++)
            {
                int type = 0;
                // The label is compared upper-cased, so "SubjectId" and "subjectid" both become
                // STRING. Every other entry takes its unit type from ConvertToUnitFromRaw parsing
                // the raw value text.
                if (parameters.parameters[i].label.ToUpper().Equals("SUBJECTID"))
                {
                    type = (int)Types.UnitType.STRING;
                }
                else
                {
                    type = (int)_parameterValueLogic.ConvertToUnitFromRaw(parameters.parameters[i].value).Type;
                }

                paramViewModel.Add(new ParameterViewModel(parameters.parameters[i], type));
            }
        }

        public async Task CreateParameter(List<ParameterViewModel> paramsViewModels)
        {
            try
            {
                // If the input converts to no entities, the method returns without calling the DB
                // helper.
                var entities = paramsViewModels.ConvertAll(m => m.ToParameter());
                if (entities.Count == 0)
                {
                    return;
                }

                await _dbHelper.ModifyOrCreateParameters(entities, _context);
            }
            catch (Exception ex)
            {
                // Any failure is written to the console and the log, then rethrown with its
                // original stack by the bare throw.
                Console.WriteLine(ex.Message);
                Log.Error(ex, "Parameter CreateParameter");
                throw;
            }
        }

        public async Task InsertBulk<T>(List<T> bulkList, string tableName) where T : class
        {
            // The helper gets the table name, row count and connection string, so these rows
            // bypass the context's change tracker.
            var helper = new BulkLoaderHelper(tableName, bulkList.Count, _connectionString);
            await helper.Flush(bulkList);
        }

        public async Task<SelectedParameterViewModel> UpdateParameter(SelectedParameterViewModel param)
        {

            // Only IsIdentifier and Order are copied onto the stored row, and the incoming model
            // is returned as it came rather than re-read.
            var entity = _context.SelectedParameters.SingleOrDefault(m => m.Id == param.Id);
            if (entity == null)
            {
                throw new Exception("Parameter not found");
            }

            entity.IsIdentifier = param.IsIdentifier;
            entity.Order = param.Order;
            await _context.SaveChangesAsync();
            return param;
        }

        /// <summary>
        /// Read XML file to C# object.
        /// </summary>
        public XMLParameters ReadParameters(string recordPath, int reportIdx)
        {
            // For example, recordPath "C:\data" with reportIdx 2 gives
            // "C:\data\ReportParameters_2.xml".
            var path = Path.Combine(recordPath, $"ReportParameters_{reportIdx}.xml");
            if (!File.Exists(path))
            {
                // A missing file for report index 1 is logged and raises FileNotFoundException.
                if (reportIdx == 1)
                {
                    Log.Error("File not found: " + path);
                    throw new FileNotFoundException();
                }

            }
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(XMLParameters));
            using (var myStream = new FileStream(path, FileMode.Open))
            {
                return (XMLParameters)ser.Deserialize(myStream);

            }

        }

        public List<ParametersValue> GetParameterValues(XMLParameters XMLParameters, int RecordId)
        {
            // Keyed by the upper-cased stored name, so only the first value per parameter is kept.
            // Two XML entries labelled "HR" with values 60 and 62 yield one value, 60, and the
            // second is only logged.
            Dictionary<string, ParametersValue> parameterValueDictionary = new Dictionary<string, ParametersValue>();
            var parameters = _context.Parameters.ToList();
            foreach (var param in XMLParameters.parameters)
            {
                if (param != null)
                {
                    // Entries with an empty value are skipped, and so are XML labels with no
                    // matching stored parameter.
                    if (!string.IsNullOrEmpty(param.value))
                    {
                        // The stored Value is the converted value from ConvertToUnitFromRaw, not
                        // the raw XML text.
                        var val = _parameterValueLogic.ConvertToUnitFromRaw(param.value);
                        // Labels must match a stored name exactly; SingleOrDefault throws if two
                        // stored parameters share the name.
                        var dbparam = parameters.SingleOrDefault(m => m.Name.Equals(param.label));
                        if (dbparam == null)
                        {
                            continue;
                        }
                        bool success = parameterValueDictionary.TryAdd(dbparam.Name.ToUpper(), new ParametersValue
                        {
                            ParameterId = dbparam.Id,
                            RecordId = RecordId,
                            Value = val.Value
                        });
                        if (!success)
                        {
                            Log.Error(" Cannot insert duplicate key in object 'dbo.ParametersValues': " + dbparam.Name);
                        }
                    }
                }
            }
            return parameterValueDictionary.Values.ToList();
        }

        /// <summary>
        /// Synchronous method which will first read data from Noxturnal and after that import to Database
        /// </summary>
        public void ParametersFromNoxturnalToDatabase()
        {
            // Blocks the calling thread on both steps. The import runs only when the sync reports
            // CompletedWithoutErrors; any other result, including ScanningInProcess or Error,
            // throws instead.
            Task<SyncResult> resultTask = GetDefaultParametersFromNoxturnal(true);
            Task.WaitAll(new Task[] { resultTask });
            bool success = resultTask.Result == SyncResult.CompletedWithoutErrors;
            if (success)
            {
                Task.WaitAll(new Task[] { ImportDefaultParametersToDatabase() });
            }
            else
            {
                throw new Exception("Could not get parameters");
            }

        }

        /// <summary>
        /// This will sync the default data folder through Noxturnal to get the default parameters.
        /// </summary>
        public async Task<SyncResult> GetDefaultParametersFromNoxturnal(bool force)
        {
            // The completion source turns SyncOneFolder's completion callback into an awaitable
            // result. The callback sets CompletedWithoutErrors, and a thrown exception sets Error.
            var tcs = new TaskCompletionSource<SyncResult>();
            Entities.DataSet dataSet = new Entities.DataSet();
            var path = _pathConstants.DefaultData;
            dataSet.FolderPath = path;
            dataSet.Name = "Parameters";
            Log.Information("Default data: " + path);
            try
            {
                SyncResult res = _RecordLogic.SyncOneFolder(dataSet, (sender, args) =>
                {
                    Log.Information("Get Parameters from noxturnal complete");
                    // The last segment of the parameter list directory path is the key used to
                    // clear the loading config and end the process entry for that folder.
                    var dirName = Path.GetFileName(_pathConstants.ParameterListDir);
                    _RecordLogic.ClearLoadingConfigDictionary(dirName);
                    _RecordLogic.RemoveFromProcess(dirName);
                    tcs.TrySetResult(SyncResult.CompletedWithoutErrors);
                });
                // A scan already in progress is returned at once, leaving the completion source
                // unawaited.
                if (res == SyncResult.ScanningInProcess)
                {
                    return res;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ParameterService:SyncOneFolder");
                tcs.TrySetResult(SyncResult.Error);
            }
            return await tcs.Task;
        }

        public async Task UpdateParameterValueFieldsIfExist(List<ParametersValue> parameterValues)
        {

            for (int i = 0; i < parameterValues.Count; i++)
            {
                // Rows are matched on the pair (ParameterId, RecordId), with one query per value.
                // Unmatched values are added, and matched rows get the new Value.
                var existingValue = _context.ParametersValues.SingleOrDefault(m =>
                    m.ParameterId == parameterValues[i].ParameterId && m.RecordId == parameterValues[i].RecordId);
                if (existingValue == null)
                {
                    _context.ParametersValues.Add(parameterValues[i]);
                    continue;
                }

                existingValue.Value = parameterValues[i].Value;

            }
            // A single SaveChangesAsync commits all additions and updates together.
            await _context.SaveChangesAsync();
        }

        public async Task UpdateParameterValues(List<ParametersValue> parameterValues)
        {
            // Returning early on an empty list also keeps First() below from throwing.
            if (parameterValues.Count == 0)
            {
                return;
            }

            // The first element's RecordId decides for the whole list, so the list should hold
            // values of one record, as GetParameterValues builds it. A record with no stored
            // values is bulk-inserted; otherwise values are upserted one by one.
            if (!_context.ParametersValues.Any(m => m.RecordId == parameterValues.First().RecordId))
            {
                await InsertBulk(parameterValues, _dbConstants.ParametersValuesTable);
            }
            else
            {
                await UpdateParameterValueFieldsIfExist(parameterValues);
            }
        }

        /// <summary>
        /// Remove selected parameter.
        /// </summary>
        /// <param name="id">Is required</param>
        /// <exception cref="Exception"></exception>
        public async Task<int> Remove(int id)
        {

            // Each removal saves immediately, and an unknown id throws instead of returning.
            var param = _context.SelectedParameters.SingleOrDefault(m => m.Id == id);
            if (param == null)
            {
                throw new Exception("Parameter not found");
            }

            _context.SelectedParameters.Attach(param);
            _context.SelectedParameters.Remove(param);
            await _context.SaveChangesAsync();
            return id;
        }

        /// <summary>
        /// This will import default parameters which are found in default data folder
        /// </summary>
        public async Task ImportDefaultParametersToDatabase()
        {
            // Passing false reads the parameters from the XML file in the parameter list directory
            // rather than from the database.
            List<ParameterViewModel> paramModel = GetDefaultParameters(false);
            await CreateParameter(paramModel);
        }

        /// <summary>
        /// Parameter list to JSON
        /// </summary>
        public string ExportParameterConfig()
        {
            List<Parameter> parameters = _context.Parameters.ToList();
            // Parameter entities are serialized directly with System.Text.Json default options.
            return System.Text.Json.JsonSerializer.Serialize(parameters);
        }

        public async Task RemoveAllSelectedParameters()
        {
            // The ids are captured first, then removed one at a time through Remove, each call
            // with its own save.
            var paramArray = _context.SelectedParameters.Select(m => m.Id).ToList();
            for (int i = 0; i < paramArray.Count; i++)
            {
                await Remove(paramArray[i]);
            }
            await _context.SaveChangesAsync();
        }

        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
