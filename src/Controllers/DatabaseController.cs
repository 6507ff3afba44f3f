/*
 * Exposes HTTP endpoints under api/Database to read the stored database configuration, connect to
 * a server, create a database user, change the connection string and run migrations. Most actions
 * hand a view model to IDatabaseService, which fills or acts on it in place, and then return that
 * model. Failures never reach the HTTP pipeline: each catch logs through Serilog, passes the
 * exception to IElectronService.HandlingError and returns a fallback value instead.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.ViewModels;
using Lorvitor.Datastore.Services;
using System;
using System.Threading.Tasks;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DatabaseController : ControllerBase
    {
        private readonly IDatabaseService _databaseService;
        private readonly IElectronService _electronService;
        public DatabaseController(IDatabaseService databaseService, IElectronService electronService)
        {
            _databaseService = databaseService;
            _electronService = electronService;
        }

        // GET: api/Database
        [HttpGet]
        public async Task<DatabaseViewModel> Get()
        {
            try
            {
                // The service fills this empty model in place, so the response is whatever
                // GetConfigForDatabase wrote into it.
                var viewModel = new DatabaseViewModel();
                await _databaseService.GetConfigForDatabase(viewModel);
                return viewModel;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // On failure a fresh default model is returned so the client still gets a
                // well-formed body; the error itself is reported only through the log and
                // HandlingError.
                return new DatabaseViewModel();
            }
        }

        /// <summary>
        /// Bound to GET api/Database/migrate/ and returns nothing, so a caller cannot tell from the
        /// response whether the migration succeeded.
        /// </summary>
        [HttpGet("migrate/")]
        public void Migrate()
        {
            try
            {
                _databaseService.Migrate();
            }
            catch (Exception ex)
            {
                _electronService.HandlingError(ex);
                Log.Error(ex, "Parameter;GetDefaultParameters");
            }
        }
        [HttpPost("user/")]
        public async Task<DatabaseUserViewModel> User(DatabaseViewModel dbViewModel)
        {
            try
            {
                // The response is the DatabaseUser property of the posted model after
                // CreateUserWithPermission has run, not the whole model.
                await _databaseService.CreateUserWithPermission(dbViewModel);
                return dbViewModel.DatabaseUser;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new DatabaseUserViewModel();
            }
        }

        [HttpPost]
        public async Task<DatabaseViewModel> Post(DatabaseViewModel databaseViewModel)
        {
            try
            {
                await _databaseService.Connect(databaseViewModel);
                return databaseViewModel;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new DatabaseViewModel();
            }
        }

        [HttpPut]
        public DatabaseViewModel Put(DatabaseViewModel databaseViewModel)
        {
            try
            {
                _databaseService.ModifyConnectionString(databaseViewModel);
                return databaseViewModel;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // Unlike the other actions, failure returns the caller's own model rather than a
                // new one, so the client gets back the values it submitted.
                return databaseViewModel;
            }

        }
    }
}
