/*
 * Cancel is zero, so an unset ExportType value defaults to Cancel.
 */
namespace Lorvitor.Datastore.Models
{

    public enum ExportType
    {
        Cancel = 0,
        SelectedParameters = 1,
        All = 2,
    }

    
}
