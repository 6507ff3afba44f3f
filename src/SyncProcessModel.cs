using Lorvitor.Datastore.Types;

namespace Lorvitor.Datastore
{
    /// <summary>
    /// A folder sync request for one dataset. Action and ProcessAction are one value under two
    /// names.
    /// </summary>
    public class SyncProcessModel
    {
        public string Id { get; set; }

        public ProcessAction Action { get; set; }

        public ProcessAction ProcessAction { get => Action; set => Action = value; }
    }
}
