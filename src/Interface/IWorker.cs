/*
 * Defines one asynchronous unit of work that a CancellationToken can stop.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Interface
{

    public interface IWorker
    {        
        Task DoWork(CancellationToken cancellationToken);
    }
}
