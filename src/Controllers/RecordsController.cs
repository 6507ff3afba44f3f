/*
 * Serves record queries under api/Records. MinMax asks the record service for the minimum and
 * maximum values of a parameter by id, and Post returns records for the model's selected
 * parameters and filters. Post first fetches record ids for the model's Active value from the
 * datastore, then fills an empty parameter list from the model's headers. It then passes the
 * model, the parameters and the ids to GetRecordsWithFilters. Errors in either action are reported
 * to the Electron service, logged and answered with null.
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
    public class RecordsController : ControllerBase
    {
        private readonly IRecordService _recordService;
        private readonly IElectronService _electronService;
        private readonly IParameterService _parameterService;
        private readonly IDatastoreService _datastoreService;

        public RecordsController(IRecordService recordService, IElectronService electronService, IParameterService parameterService, IDatastoreService datastoreService)
        {
            _recordService = recordService;
            _electronService = electronService;
            _parameterService = parameterService;
            _datastoreService = datastoreService;
        }

        /// <summary>
        /// Gets the min and max values for the parameter
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("minmax/{id}")]
        public async Task<MinMaxViewModel> MinMax(int id)
        {

            try
            {
                return await _recordService.MinMax(id);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Records Get");
                // Returning null on failure reaches the client as an empty response, not as an
                // error status.
                return null;
            }
        }


        /// <summary>
        /// POST: api/Records
        /// Gets the records with the selected parameters and filters
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<RecordViewModel> Post([FromBody] RecordModel model)
        {
            try
            {

                //Get all available parameters and sort the parameter after name
                var paramViewModel = new List<ParameterViewModel>();

                //Find date and row id
                var recordIdList = await _datastoreService.GetRecordsFromDatastore(model.Active);

                // Fills paramViewModel in place; it must run before GetRecordsWithFilters, which
                // reads that list.
                _parameterService.GetSelectedParametersFromHeaders(paramViewModel, model);

                return await _recordService.GetRecordsWithFilters(model, paramViewModel, recordIdList);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Records Get");
                // The caller gets null both when the datastore lookup fails and when the filtered
                // query fails.
                return null;
            }
        }
    }
}
