using Serilog;

namespace Lorvitor.Datastore.Logic
{
    /// <summary>
    /// Empty; the implementation contributes no members.
    /// </summary>
    public class Logic : ILogic
    {
    }
}
