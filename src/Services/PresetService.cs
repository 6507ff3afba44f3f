/*
 * Stores named presets and turns them into view models together with the full Parameters list.
 * Presets are exchanged as JSON of PresetImportModel, which carries Name and Data. Import reads
 * such a file through the application logic and adds a new row, and Export writes a stored
 * preset's Name and Data to a path. SaveOrUpdatePreset uses Name as the key, updating the matching
 * preset or adding a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Exceptions;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public class PresetService : IPresetService, IDisposable
    {
        private readonly Entities.Context _context;
        private readonly IApplicationLogic _applicationLogic;
        public PresetService(Entities.Context context, IApplicationLogic applicationLogic)
        {
            _context = context;
            _applicationLogic = applicationLogic;
        }

        public PresetViewModel GetPresetById(int id)
        {
            // Find returns an already tracked entity without a query; an unknown id throws
            // PresetException.
            var preset = _context.Presets.Find(id);
            if (preset == null)
            {
                throw new PresetException("No Parameter found for selected Preset");
            }

            return new PresetViewModel(preset, _context.Parameters.ToList());
        }

        public List<PresetViewModel> GetPresetList()
        {

            var presets = _context.Presets.ToList();
            // Parameters are loaded once and shared by every preset's view model instead of being
            // queried per preset.
            var parameters = _context.Parameters.ToList();
            return ListOfPresetsToViewListModels(presets, parameters);
        }

        public List<PresetViewModel> ListOfPresetsToViewListModels(List<Preset> presets, List<Parameter> parameters)
        {
            List<PresetViewModel> viewModels = new List<PresetViewModel>();
            for (int i = 0; i < presets.Count; i++)
            {
                viewModels.Add(new PresetViewModel(presets[i], parameters));
            }
            return viewModels;
        }

        public Preset GetPresetEntityById(int id)
        {
            // Unlike GetPresetById, an unknown id returns null instead of throwing.
            return _context.Presets.SingleOrDefault(p => p.Id == id);
        }

        /// <returns>Preset`s Id</returns>
        public async Task<int> Import(string file)
        {
            //open file

            string fileText = _applicationLogic.OpenAndRead(file);
            // Import adds a new row even when a preset with the same name exists. The returned Id
            // is the one assigned by SaveChangesAsync, and LastUpdated is local time.
            PresetImportModel model = JsonSerializer.Deserialize<PresetImportModel>(fileText);
            Preset preset = new Preset
            {
                Name = model.Name,
                Data = model.Data,
                LastUpdated = DateTime.Now,

            };
            _context.Presets.Add(preset);
            await _context.SaveChangesAsync();
            return preset.Id;
        }

        public async Task<bool> Delete(int id)
        {
            var pre = await _context.Presets.FindAsync(id);
            if (pre == null)
            {
                // A missing id yields false rather than an exception.
                return false;
            }
            _context.Remove(pre);
            await _context.SaveChangesAsync();
            return true;
        }

        public void Export(PresetExportModel model)
        {
            var preset = _context.Presets.Find(model.Id);
            if (preset == null)
            {
                // An unknown id writes no file.
                return;
            }
            PresetImportModel presetModel = new PresetImportModel
            {
                Data = preset.Data,
                Name = preset.Name
            };
            string jsonString = JsonSerializer.Serialize(presetModel);
            byte[] data = Encoding.UTF8.GetBytes(jsonString);

            // File.Create replaces any existing file at the path. The bytes are UTF-8 without a
            // byte-order mark, since GetBytes emits no preamble.
            using (FileStream sourceStream = File.Create(model.Path))
            {
                sourceStream.Write(data, 0, data.Length);
            };

        }

        /// <summary>
        /// Search entry from Preset table, if found then updates
        /// else creates new entry.
        /// </summary>
        /// <param name="model"></param>
        /// <returns>Id of Preset.</returns>
        public async Task<int> SaveOrUpdatePreset(PresetModel model)
        {
            // Matching is by Name, and SingleOrDefaultAsync throws if two presets share that name.
            var preset = await _context.Presets.SingleOrDefaultAsync(m => m.Name == model.Name);
            if (preset == null)
            {
                preset = model.ToPreset();
                _context.Presets.Add(preset);
            }
            else
            {
                var mapped = model.ToPreset();
                preset.Name = mapped.Name;
                preset.Data = mapped.Data;
                preset.LastUpdated = DateTime.Now;
            }
            await _context.SaveChangesAsync();
            return preset.Id;
        }

        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
