/*
 * Named report with a data string, activation flag and last update time; Name is unique.
 */
namespace Lorvitor.Datastore.Entities
{
    public class Report
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public bool? IsActivated { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
