/*
 * Syncs datasets unattended and then hands over to the record logic to end the run. It lists the
 * datasets with the only-activated filter set to true and calls ExitWhenFinished before any sync
 * starts. For each dataset it first marks all its records as not synced, then asks for a
 * full-collection folder sync. Failures are only logged, and the final exit check runs in every
 * case.
 */
using Lorvitor.Datastore.Logic;
using Serilog;

namespace Lorvitor.Datastore.Services
{
    public interface IAutomaticScanService : IDisposable
    {
        Task SyncAllDatastoreAndExit();
    }

    /// <summary>
    /// The automatic scan (--arg1=sync): syncs every active dataset and exits once all records
    /// are done.
    /// </summary>
    public class AutomaticScanService : IAutomaticScanService
    {
        private readonly IDatastoreService _datastoreService;
        private readonly IRecordService _recordService;
        private readonly IRecordLogic _recordLogic;

        public AutomaticScanService(IDatastoreService datastoreService, IRecordService recordService, IRecordLogic recordLogic)
        {
            _datastoreService = datastoreService;
            _recordService = recordService;
            _recordLogic = recordLogic;
        }

        public async Task SyncAllDatastoreAndExit()
        {
            Log.Information("Sync All Active datastores");
            try
            {
                var datasets = await _datastoreService.GetAllDatastoreItems(true);
                _recordLogic.ExitWhenFinished();
                for (int i = 0; i < datasets.Count; i++)
                {
                    // new Guid throws on an Id that is not a Guid. The catch then skips all
                    // remaining datasets.
                    await _recordService.SetAllRecordSync(new Guid(datasets[i].Id), false);
                    var syncProcess = new SyncProcessModel() { Action = Types.ProcessAction.RunAllCollection, Id = datasets[i].Id };
                    await _datastoreService.FolderSync(syncProcess);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            // This call sits outside the try, so it runs even when listing or syncing threw.
            await _recordLogic.CheckIfAllTasksAreFinishedAndExit();
        }

        public void Dispose()
        {
        }
    }
}
