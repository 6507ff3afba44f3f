using System.ComponentModel.DataAnnotations;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Preset export model
    /// </summary>
    public class PresetExportModel
    {
        /// <summary>
        /// .json path directory
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// The database ID
        /// </summary>
        public int Id { get; set; }
    }
}
