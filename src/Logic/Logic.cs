/*
 * Implements ILogic with no members and no state.
 */
using Serilog;

namespace Lorvitor.Datastore.Logic
{
    public class Logic : ILogic
    {
    }
}
