/*
 * Holds, in memory and per dataset, the progress of each record folder during a sync. AddDataSet
 * builds the list from the folder's sub-folders, and RecordFinished and RecordFailed update
 * entries found by path. GetStatus and GetCurrentProcess summarise a list into counts, a dataset
 * state and a percentage. Entries are mutable objects shared between the dictionary and the lists
 * handed out. Nothing is removed except by RemoveAllKeys.
 */
using System.Collections.Concurrent;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Types;

namespace Lorvitor.Datastore.Services
{
    public interface IRecordManager
    {
        List<RecordStatus> AddDataSet(DataSet dataset, List<Record> records, int action);
        List<RecordStatus> GetRecordStatuses(Guid datasetId);
        StatusModel GetStatus(Guid datasetId);
        void RecordFinished(string recordPath, RecordProgress resultCode);
        void RecordFailed(string recordPath, string errorMessage);
        int GetCurrentProcess(string parentId);
        void RemoveAllKeys();
    }

    /// <summary>
    /// Keeps the sync state of every record folder, per dataset.
    /// </summary>
    public class RecordManager : IRecordManager
    {
        /// <summary>
        /// Keyed by the dataset Guid's ToString form, so GetCurrentProcess callers must pass that
        /// same form. Only GetStatus takes a lock on a list.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<RecordStatus>> _datasets = new ConcurrentDictionary<string, List<RecordStatus>>();
        private readonly IErrorMessage2StatusCode _errorMessage2StatusCode;

        public RecordManager(IErrorMessage2StatusCode errorMessage2StatusCode)
        {
            _errorMessage2StatusCode = errorMessage2StatusCode;
        }

        /// <summary>
        /// One status per sub-folder of the dataset's folder; for RunPartOfCollection the records
        /// already synced without error start as Finished.
        /// </summary>
        public List<RecordStatus> AddDataSet(DataSet dataset, List<Record> records, int action)
        {
            var statuses = new List<RecordStatus>();
            // Only direct sub-folders count, one record each. A missing folder makes
            // GetDirectories throw before the stored list is touched.
            foreach (var path in Directory.GetDirectories(dataset.FolderPath).OrderBy(m => m))
            {
                var record = records.FirstOrDefault(m => m.FullPath == path);
                // A record starts as Finished only on a partial run, and only when it exists, is
                // synced and has no ErrorStatus. A full run, or a synced record with any
                // ErrorStatus, starts as WaitingForAction.
                var isDone = action == (int)ProcessAction.RunPartOfCollection && record != null && record.IsSynced == true && !record.ErrorStatus.HasValue;
                statuses.Add(new RecordStatus
                {
                    RecordPath = path,
                    RecordUniqueId = Path.GetFileName(path),
                    ParentId = dataset.Id.ToString(),
                    RecordId = record?.Id,
                    Status = isDone ? RecordProgress.Finished : RecordProgress.WaitingForAction,
                });
            }
            // Replaces any earlier list for the dataset, so calling AddDataSet again restarts its
            // counts.
            _datasets[dataset.Id.ToString()] = statuses;
            return statuses;
        }

        public List<RecordStatus> GetRecordStatuses(Guid datasetId)
        {
            // Returns a copy of the list that holds the same RecordStatus objects. An unknown
            // dataset gives an empty list.
            return _datasets.TryGetValue(datasetId.ToString(), out var statuses) ? statuses.ToList() : new List<RecordStatus>();
        }

        public StatusModel GetStatus(Guid datasetId)
        {
            if (!_datasets.TryGetValue(datasetId.ToString(), out var statuses))
            {
                return null;
            }
            lock (statuses)
            {
                var failed = statuses.Where(m => m.Status == RecordProgress.Failed).ToList();
                var success = statuses.Count(m => m.Status == RecordProgress.Finished);
                var errors = failed.ConvertAll(m => new ErrorMessageModel { Id = m.RecordUniqueId, Message = m.ErrorMessage });
                // Records that are neither Finished nor Failed keep the dataset InProgress. For
                // example, with 10 records, 7 finished and 2 failed is InProgress, 8 and 2 is
                // Failed, and 10 and 0 is Finished. Cancelled records also count as not done.
                return new StatusModel
                {
                    Id = datasetId.ToString(),
                    Total = statuses.Count,
                    Success = success,
                    Failed = failed.Count,
                    Status = success + failed.Count < statuses.Count ? DatasetProgress.InProgress : failed.Count > 0 ? DatasetProgress.Failed : DatasetProgress.Finished,
                    ErrorMessage = errors.Count > 0 ? _errorMessage2StatusCode.ConvertListOfErrorMessage(errors) : null,
                };
            }
        }

        public void RecordFinished(string recordPath, RecordProgress resultCode)
        {
            // Unknown paths are ignored. resultCode is stored as given, so it need not be
            // Finished.
            var status = Find(recordPath);
            if (status != null)
            {
                status.Status = resultCode;
            }
        }

        public void RecordFailed(string recordPath, string errorMessage)
        {
            var status = Find(recordPath);
            if (status != null)
            {
                status.Status = RecordProgress.Failed;
                status.ErrorMessage = errorMessage;
                status.ErrorStatus = _errorMessage2StatusCode.GetErrorCodeFromMessage(errorMessage);
            }
        }

        /// <summary>
        /// The percentage of the dataset's records that are done, finished or failed.
        /// </summary>
        public int GetCurrentProcess(string parentId)
        {
            // An unknown dataset, or one with no sub-folders, reports 100.
            if (!_datasets.TryGetValue(parentId, out var statuses) || statuses.Count == 0)
            {
                return 100;
            }
            var done = statuses.Count(m => m.Status == RecordProgress.Finished || m.Status == RecordProgress.Failed);
            // Integer division rounds down: 2 of 3 done gives 66.
            return done * 100 / statuses.Count;
        }

        public void RemoveAllKeys()
        {
            _datasets.Clear();
        }

        private RecordStatus Find(string recordPath)
        {
            // Linear search over every dataset's list. If two datasets hold the same path, the
            // first entry found is the one updated.
            return _datasets.Values.SelectMany(m => m).FirstOrDefault(m => m.RecordPath == recordPath);
        }
    }
}
