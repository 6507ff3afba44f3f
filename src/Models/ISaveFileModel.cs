/*
 * Describes save-file dialog settings: title, file extension and default path.
 */
namespace Lorvitor.Datastore.Models
{
    public interface ISaveFileModel
    {
        string Title { get; set; }
        string Ext { get; set; }
        string DefaultPath { get; set; }
    }
}
