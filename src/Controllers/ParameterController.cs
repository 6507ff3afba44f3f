using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{
    /// <summary>
    /// Parameter endpoints under api/Parameter; every failure is reported through the desktop error
    /// handler and logged.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ParameterController : ControllerBase
    {
        private readonly IParameterService _parameterService;
        private readonly IElectronService _electronService;
        private readonly IServiceScopeFactory _scopeFactory;
        public ParameterController(IParameterService parameterService, IElectronService electronService, IServiceScopeFactory scopeFactory)
        {
            _parameterService = parameterService;
            _electronService = electronService;
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Objects that show all current parameters ior the system
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetDefaultParameters/")]
        public List<ParameterViewModel> GetDefaultParameters()
        {
            try
            {
                // The argument passed here is a fixed true; the list is returned as the service
                // builds it.
                return _parameterService.GetDefaultParameters(true);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Parameter;GetDefaultParameters");
                // On error an empty list is returned instead of null, so the client can always
                // iterate the result.
                return new List<ParameterViewModel>();
            }
        }

        /// <summary>
        /// Update all default parameters from Noxturnal
        /// </summary>
        [HttpGet("UpdateDefaultParametersFromNoxturnal")]
        public void UpdateDefaultParametersFromNoxturnal()
        {

            try
            {
                // Runs in the background and the request returns at once, before the update
                // finishes, so it uses its own scope: the request's services are disposed when it
                // ends. Exceptions thrown inside the task are not caught by this try block, so the
                // task reports its own; only a failure to start the task reaches the catch.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        using var scope = _scopeFactory.CreateScope();
                        scope.ServiceProvider.GetRequiredService<IParameterService>().ParametersFromNoxturnalToDatabase();
                    }
                    catch (Exception e)
                    {
                        _electronService.HandlingError(e);
                        Log.Error(e, "Parameters;UpdateDefaultParametersFromNoxturnal");
                    }
                });
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Parameters;UpdateDefaultParametersFromNoxturnal");
            }

        }

        /// <summary>
        /// Export all parameters 
        /// </summary>
        /// <returns></returns>
        [HttpGet("exportparameterconfig/")]
        public string ExportParameterConfig()
        {
            try
            {
                return _parameterService.ExportParameterConfig();
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Parameters;ExportParameterConfig");
                // On failure an empty string is returned, so callers cannot tell "no config" from
                // "error" by type alone.
                return "";
            }
        }

        /// <summary>
        /// Update the parameters set by the user
        /// </summary>
        [HttpPut]
        public async Task<SelectedParameterViewModel> Put([FromBody] SelectedParameterViewModel parameter)
        {
            try
            {
                return await _parameterService.UpdateParameter(parameter);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Parameters;Put");
                // On failure null is returned instead of the updated parameter.
                return null;
            }
        }

        /// <summary>
        /// Remove the parameter from parameter view
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        public async Task Delete(int id)
        {
            try
            {
                // Awaited, so an exception from the removal is caught here and not lost.
                await _parameterService.Remove(id);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Parameters;Delete");
            }
        }
    }
}
