/*
 * Row of the keyless RecordView view, read-only through the context.
 */
namespace Lorvitor.Datastore.Entities
{
    public class RecordView
    {
        public string FullPath { get; set; }
        public string Value { get; set; }
        public int ParameterId { get; set; }
        public string RecordId { get; set; }
        public DateTime? LastUpdated { get; set; }
    }
}
