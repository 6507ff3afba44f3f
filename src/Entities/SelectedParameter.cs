/*
 * Selection entry for a Parameter, unique by Name, with an optional order and identifier flag.
 */
namespace Lorvitor.Datastore.Entities
{

    public class SelectedParameter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? Order { get; set; }
        public bool? IsIdentifier { get; set; }
        public int ParameterId { get; set; }
        public Parameter Parameter { get; set; }
    }
}
