/*
 * Answers settings requests under api/Settings by calling the Electron and settings services. It
 * returns the release date and version, whether the main window is open and the noxturnalcmd
 * version, and it closes the process check window. Each action logs only the exception message,
 * then reports the exception through the Electron service and returns a fallback.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        private readonly IDatabaseService _databaseService;
        private readonly IElectronService _electronService;
        private readonly ISettingsService _settingsService;


        public SettingsController(IElectronService electronService,
                                  ISettingsService settingsService)
        {
            _electronService = electronService;
            _settingsService = settingsService;
        }

        [HttpGet]
        public ReleasedModel Get()
        {

            try
            {
                return _electronService.GetDateAndVersion();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                _electronService.HandlingError(e);
                // On failure the client gets an empty ReleasedModel, a default object rather than
                // null.
                return new ReleasedModel();
            }

        }

        /// <summary>
        /// The main BelroNia window can be closed after a click event from the user so this method will return false then
        /// </summary>
        /// <returns></returns>
        [HttpGet("BelroNiaWindowLoaded/")]
        public bool BelroNiaWindowLoaded()
        {
            try
            {
                return _electronService.GetWindowOpen;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                _electronService.HandlingError(e);
                return false;
            }
        }


     

        /// <summary>
        /// Get's the NOXCMD Version from noxturnal
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetNoxturnalCMDVersion/")]
        public async Task<Tuple<RecordProgress, string>> GetNoxturnalCMDVersion()
        {
            try
            {
                return await _settingsService.NoxturnalCMDVersion();

            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                _electronService.HandlingError(e);
                // On failure the caller still gets a tuple holding RecordProgress.Failed and the
                // exception message, so it can show the reason instead of receiving null.
                return new Tuple<RecordProgress, string>(RecordProgress.Failed, e.Message);
            }
        }


        /// <summary>
        /// Close process check window
        /// </summary>
        [HttpGet("CloaseProcessCheckWindow/")]
        public void CloseProcessCheckWindow()
        {
            // Callers reach this action by its route text, not by the method name, so renaming the
            // method leaves the URL unchanged.
            try
            {
                _electronService.CloseProcessCheckWindow();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                _electronService.HandlingError(e);
            }
        }



    }
}
