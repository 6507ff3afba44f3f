/*
 * Exposes report operations under api/Report: listing all reports, exporting and deleting the
 * reports named by an ids string, and saving or updating a report, each delegated to the report
 * service. It derives from Controller rather than ControllerBase, which supplies the View() call
 * used by Index. Each API action catches any exception, reports it through the Electron service
 * and logs it. It then returns a fallback of null, an empty string or false.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Services;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{

    [Route("api/[controller]")]
    [ApiController]
    public class ReportController : Controller
    {

        private readonly IReportService _reportService;
        private readonly IElectronService _electronService;

        public ReportController(IReportService reportService, IElectronService electronService)
        {
            _reportService = reportService;
            _electronService = electronService;
        }

        public IActionResult Index()
        {
            return View();
        }


        /// <summary>
        /// GET: api/Report
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public List<ReportViewModel> Get()
        {
            try
            {
                return _reportService.GetAllReports();
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Get");
                return null;
            }
        }

        /// <summary>
        /// GET: api/Report/ExportReport/{ids}
        /// </summary>
        /// <param name="ids"></param>
        [HttpGet("ExportReport/{ids}")]
        public string ExportReport(string ids)
        {

            // The ids route value reaches the service as one unparsed string; this controller
            // neither splits nor validates it.
            try
            {
                return _reportService.ExportReport(ids);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Export");
                // An empty string is the failure value, so callers cannot tell it apart from a
                // service result that is also empty.
                return "";
            }
        }


        /// <summary>
        /// POST: api/Report
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public async Task<ReportViewModel> Post([FromBody] ReportViewModel model)
        {
            try
            {
                return await _reportService.SaveOrUpdateReport(model);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Post");
                return null;
            }
        }

        /// <summary>
        /// DELETE: api/Report/{list of ids}
        /// Deletes the reports with the given ids.
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        [HttpDelete("{ids}")]
        public async Task<bool> Delete(string ids)
        {

            try
            {

                return await _reportService.DeleteReport(ids);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Delete");
                // false covers both a delete the service reported as failed and an exception.
                return false;
            }

        }
    }
}
