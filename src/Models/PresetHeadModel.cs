using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Preset header model is the filter for a present header
    /// </summary>
    public class PresetHeadModel
    {
        /// <summary>
        /// The name of the parameter (internal value)
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// The ID of the parameter
        /// </summary>
        public int Id { get; set; }

/// <summary>
        /// Filter detail (FilterModel)
        /// </summary>
        public List<FilterModel> Filters { get; set; }
    }
}
