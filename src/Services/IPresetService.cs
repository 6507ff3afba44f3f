/*
 * Contract for presets: listing them, reading one as a view model or entity, saving, deleting,
 * importing from a file and exporting. Save and import return an int.
 */
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IPresetService : IDisposable
    {
        Task<bool> Delete(int id);
        void Export(PresetExportModel model);
        PresetViewModel GetPresetById(int id);
        Preset GetPresetEntityById(int id);
        List<PresetViewModel> GetPresetList();
        Task<int> Import(string file);
        Task<int> SaveOrUpdatePreset(PresetModel model);
    }
}
