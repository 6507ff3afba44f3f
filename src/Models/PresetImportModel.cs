using System.ComponentModel.DataAnnotations;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Preset model to help import and export to .json
    /// </summary>
    public class PresetImportModel
    {
        /// <summary>
        /// The Name is the unique keyword
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Preset data object parsed into json
        /// </summary>
        public string Data { get; set; }

      

      


    }
}
