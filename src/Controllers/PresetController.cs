/*
 * Exposes preset operations under api/Preset by passing each request to the preset service. The
 * service lists presets, fetches one by id either as a view model or as the stored Preset entity,
 * saves or updates a preset, exports it to a file and deletes it. Every action catches any
 * exception, hands it to the Electron service's error handler and logs it. It then returns a
 * fallback value instead of letting the error reach the client.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Serilog;

namespace Lorvitor.Datastore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PresetController : ControllerBase
    {

        private readonly IPresetService _presetService;
        private readonly IElectronService _electronService;

        public PresetController(IPresetService presetService, IElectronService electronService)
        {
            _presetService = presetService;
            _electronService = electronService;
        }

        // GET: api/Preset
        [HttpGet]
        public List<PresetViewModel> Get()
        {
            try
            {
                return _presetService.GetPresetList();
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Records Get");
                // A failure returns null here, which the client receives as an empty response
                // rather than as an error status.
                return null;
            }
        }


        /// <summary>
        /// GET: api/Preset/5
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}")]
        public PresetViewModel GetById(int id)
        {
            try
            {
                return _presetService.GetPresetById(id);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Records Get");
                return null;
            }
        }

        /// <summary>
        /// Returns the Preset entity itself rather than a view model, so any change to the entity's
        /// public properties also changes this endpoint's JSON.
        /// </summary>
        [HttpGet("presetData/{id}")]
        public Preset PresetData(int id)
        {
            try
            {
                return _presetService.GetPresetEntityById(id);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Records Get");
                return null;
            }
        }

        /// <summary>
        /// POST: api/Preset
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public async Task<int> Post([FromBody] PresetModel model)
        {

            try
            {

                return await _presetService.SaveOrUpdatePreset(model);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Post");
                // -1 is the failure value; on success the caller gets whatever int
                // SaveOrUpdatePreset returns.
                return -1;
            }
        }

        /// <summary>
        /// POST: api/Preset/ExportPreset
        /// This method is used to export the Preset file instead of parameter to a file with the extension .ncf
        /// </summary>
        /// <param name="model">Models.PresetExportModel</param>
        [HttpPost("ExportPreset")]
        public void ExportPreset(PresetExportModel model)
        {

            // The model has no FromBody attribute, but under ApiController a complex-type
            // parameter is still bound from the request body.
            try
            {
                _presetService.Export(model);
            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Export");
            }
        }

        /// <summary>
        /// DELETE: api/Preset/5
        /// Delete the current preset.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        public async Task<bool> Delete(int id)
        {

            try
            {
                return await _presetService.Delete(id);

            }
            catch (Exception e)
            {
                _electronService.HandlingError(e);
                Log.Error(e, "Report Delete");
                // false covers both a delete that the service reported as unsuccessful and one
                // that threw, so the client cannot tell the two apart.
                return false;
            }

        }
    }
}
