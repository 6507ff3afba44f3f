using ElectronNET.API.Entities;
using ElectronNET.API;
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Services;
using Serilog;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Models;

/* The window controller can be loaded without requering the rest of the desktop application. For that reason the Initialize constructor will only hold the ISerttginsService,
 * If the method requires something from ElectronService an if(HybridSupport.IsElectronActive) check should be made before. */
namespace Lorvitor.Datastore.Controllers
{
    /// <summary>
    /// Only ISettingsService is injected, so this controller runs without the rest of the desktop
    /// services; see the note above.
    /// </summary>
    public class WindowController : Controller
    {
        private ISettingsService _settingsService;
        public WindowController(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task<IActionResult> ProcessCheck()
        {
            try
            {
                var viewmodel = await _settingsService.ProcessCheck();
                return View(viewmodel);

            }
            catch (Exception e)
            {
                // Logs the exception and also passes it as a template argument.
                Log.Error(e, "WindowController;ProcessCheck", e);

                // The view always receives a model, so an unexpected failure still renders the
                // check page with an UnknownError state.
                return View(new ProcessCheckModel { ErrorMessageString = $"Unkown Error: {e.Message}", Error = ProcessCheckErrorType.UnknownError });

            }
        }

        /// <summary>
        /// Declared async but contains no await, so it runs synchronously.
        /// </summary>
        public async Task<IActionResult> Documentation()
        {
            try
            {
                return View();
            }
            catch (Exception)
            {
                return View();
            }
        }

    }
}
