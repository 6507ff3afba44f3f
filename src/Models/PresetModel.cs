using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Preset model to help import and export to .json
    /// </summary>
    public class PresetModel
    {
        /// <summary>
        /// The Name is the unique keyword
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Preset id only valid in the same database
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Preset data object parsed into json
        /// </summary>
        public List<PresetDataModel> Data { get; set; }

        /// <summary>
        /// Kept as a raw string and left out of ToPreset, so it is not stored on the entity.
        /// </summary>
        public string PresetHeaders { get; set; }

        /// <summary>
        /// Parse the model to an entity class
        /// </summary>
        public Preset ToPreset()
        {
            // Data is stored as serialized JSON text in the entity; a null list is written as
            // "null".
            var data = JsonSerializer.Serialize(Data);
            return new Preset
            {
                LastUpdated = DateTime.Now,
                Name = Name,
                Id = Id,
                Data = data
               
            };
        }
    }
}
