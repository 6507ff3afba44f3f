/*
 * Builds a preset's view by parsing its Data JSON. Filters are gathered from every entry, and a
 * header is added only for entries whose parameter name matches a supplied parameter. The list
 * view model builds each preset without parameters, so its presets get no headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.ViewModels
{
    public class PresetViewModel
    {
        public PresetViewModel(Preset preset, List<Parameter> parameters = null)
        {
            Name = preset.Name;
            LastUpdated = preset.LastUpdated;
            Id = preset.Id;

            ParseData(preset.Data, parameters);
        }

        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays false unless a caller assigns it.
        /// </summary>
        public bool IsActivated { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<PresetsHeader> Headers { get; set; }
        public List<FilterModel> Filters { get; set; }

        /// <summary>
        /// Empty or null data returns early, leaving Headers and Filters null. JSON keys must match
        /// the property names exactly, and a literal null document yields empty lists.
        /// </summary>
        public void ParseData(string data, List<Parameter> parameters = null)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var presetDataModels = JsonSerializer.Deserialize<List<PresetDataModel>>(data);

            Headers = new List<PresetsHeader>();
            if (presetDataModels == null || presetDataModels.Count == 0)
            {
                Filters = new List<FilterModel>();
                return;
            }

            // Flattens all entries' filters in order; an entry whose FilterModels is explicitly
            // null in the JSON makes this throw.
            Filters = presetDataModels.SelectMany(m => m.FilterModels).ToList();
            for (int i = 0; i < presetDataModels.Count; i++)
            {
                // Case-sensitive name match, and SingleOrDefault throws if two parameters share
                // the name. Example: entries "A" and "B" with only "A" among the parameters (Id 5)
                // give one header with Id 5, while Filters still hold both entries' filters.
                var parameter = parameters?.SingleOrDefault(m => m.Name.Equals(presetDataModels[i].ParameterName));
                if (parameter != null)
                {
                    Headers.Add(new PresetsHeader()
                    {
                        Id = parameter?.Id ?? 0,
                        ParameterName = presetDataModels[i].ParameterName,
                        IsIdentifier = presetDataModels[i].IsIdentifier,
                        FilterType = presetDataModels[i].FilterType
                    }); 
                }

            }
        }
    }

    public class PresetsHeader
    {
        public int Id { get; set; }
        public string ParameterName { get; set; }
        public bool IsIdentifier { get; set; }
        public int FilterType { get; set; }
    }

    public class PresetListViewModel
    {
        public PresetListViewModel(List<Preset> presets)
        {
            PresetDataModels = new List<PresetViewModel>();
            for (int i = 0; i < presets.Count; i++)
            {
                PresetDataModels.Add(new PresetViewModel(presets[i]));
            }
        }

        public List<PresetViewModel> PresetDataModels { get; set; }
    }

    public class PresetDataModel
    {
        public PresetDataModel()
        {
            FilterModels = new List<FilterModel>();
        }

        public string ParameterName { get; set; }
        public int FilterType { get; set; }
        public bool IsIdentifier { get; set; }
        public List<FilterModel> FilterModels { get; set; }
    }
}
