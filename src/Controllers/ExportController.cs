/*
 * Handles POST requests that export records. It first fills a list of parameter view models with
 * the parameters chosen for export, then fetches record ids from the datastore for the model's
 * Active value. The parameter list and the record ids both feed PopulateDataTable, and the table
 * it builds is what the export service receives together with the model. Any exception is passed
 * to the Electron service's error handler and logged, and the request still ends normally with no
 * body.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ExportController : ControllerBase
    {
        private readonly IExportService _exportService;
        private readonly IElectronService _electronService;
        private readonly IRecordService _recordService;
        private readonly IParameterService _parameterService;
        private readonly IDatastoreService _datastoreService;

        public ExportController(IExportService exportService,
                               IElectronService electronService,
                               IRecordService recordService,
                               IParameterService parameterService,
                               IDatastoreService datastoreService)
        {
            _electronService = electronService;
            _exportService = exportService;
            _recordService = recordService;
            _parameterService = parameterService;
            _datastoreService = datastoreService;
        }


        /// <summary>
        /// Export the current worklayout or exports all existing datapoints
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task Post([FromBody] Lorvitor.Datastore.Models.ExportModel model)
        {
            try
            {
                //Get all available parameters and sort the parameter after name
                var paramViewModel = new List<ParameterViewModel>();


                // Fills paramViewModel in place; the list is created empty just above and is read
                // by PopulateDataTable below.
                _parameterService.GetAllSelectedParametersForExport(paramViewModel, model);

                //Find date and row id
                var recordIdList = await _datastoreService.GetRecordsFromDatastore(model.Active);

                var dataTable = await _recordService.PopulateDataTable(model, paramViewModel, recordIdList);

                
                _exportService.Export(model, dataTable);
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Records Get");
            }
        }
    }
}
