using Lorvitor.Datastore.Types;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// The values that are sent from the front-end when creating signal data filter options
    /// </summary>
    public class FilterModel
    {
        /// <summary>
        /// 0:  Less Than
        /// 1:  Less than And Equals To
        /// 2:  Greater Than
        /// 3:  Greater Than And Equals To
        /// 4:  Not Equals To
        /// 5:  Equals To
        /// 6:  Between
        /// 7:  Between And Equal To
        /// 8:  Not Between
        /// 9:  Not Between And Equal To  
        /// 10: N''
        /// 11: $Include: airbc
        /// 12: $Include: braf_embed
        /// 13: $Include: arrhythmias 
        /// 14: $Include: pvc 
        /// 15: ''
        /// 16: !Attr.exists
        /// 17: Group: 
        /// </summary>
        public UnitOptionType UnitOptionType { get; set; }

        /// <summary>
        /// The parameter value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The parameter Id
        /// </summary>
        public int Id { get; set; }
    }
}
