/*
 * Contract for datasets: creating them from file paths, listing, updating and removing them,
 * starting folder syncs, and storing each dataset's last run, status and counts.
 */
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IDatastoreService : IDisposable
    {
        Task CreateDataSet(string[] files);
        Task FolderSync(SyncProcessModel model);
        /// <summary>
        /// Defaults to false; true limits the list to activated datasets.
        /// </summary>
        Task<List<DatastoreViewModel>> GetAllDatastoreItems(bool? onlyActivatedFolders = false);
        Task<List<int>> GetRecordsFromDatastore(List<string> datastoreIds);
        Task Remove(string id);
        Task<DatastoreViewModel> UpdateDatastore(DatastoreViewModel model);
        Task<DataSet> UpdateLastRun(Guid id);
        Task UpdateStatus(Guid id, int status, int success, int? failed, string errorMessage = null);
        Task UpdateStatusById(Guid id, int status);
    }
}
