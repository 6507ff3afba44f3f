/*
 * Argument types for handlers. ProcessHandlerArgs carries a parent id, a record id, a process
 * number and progress and status objects, while MessageHandlerArgs and ExitHandlerArgs each carry
 * a message and an exception.
 */
using Lorvitor.Datastore.Services;

namespace Lorvitor.Datastore.Logic
{
    public class ProcessHandlerArgs
    {
        public string ParentId { get; set; }
        public bool IsProcess { get; set; }
        public int? RecordId { get; set; }
        public int Process { get; set; }
        public RecordProgress RecordProgress { get; set; }
        public StatusModel Status { get; set; }
    }

    public class MessageHandlerArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class ExitHandlerArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
