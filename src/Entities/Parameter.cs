/*
 * Named parameter, unique by Name, linking to its per-record values and to a SelectedParameter
 * entry.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Lorvitor.Datastore.Entities
{

    public class Parameter
    {
        public int Id { get; set; }
        [Column(TypeName = "nvarchar(500)")]
        public string Name { get; set; }
        public int Type { get; set; }
        public List<ParametersValue> ParametersValues { get; set; }
        public SelectedParameter SelectedParameter { get; set; }
    }
}
