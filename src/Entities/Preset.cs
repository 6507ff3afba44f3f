/*
 * Named preset whose Data string is stored with its last update time.
 */
namespace Lorvitor.Datastore.Entities
{

    public class Preset
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    
}
