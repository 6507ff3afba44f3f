namespace Lorvitor.Datastore.Services
{
    public enum RecordProgress
    {
        WaitingForAction = 0,
        InProgress = 1,
        Finished = 2,
        Failed = 3,
        Cancelled = 4,
    }

    public enum DatasetProgress
    {
        WaitingForAction = 0,
        InProgress = 1,
        Finished = 2,
        Failed = 3,
        Cancelled = 4,
    }

    /// <summary>
    /// How the analysis tool is run for a record.
    /// </summary>
    public enum NoxturnalInstanceType
    {
        Process = 0,
    }

    /// <summary>
    /// The sync state of one recording folder of a dataset.
    /// </summary>
    public class RecordStatus
    {
        public string RecordPath { get; set; }
        public string RecordUniqueId { get; set; }
        public string ParentId { get; set; }
        public int? RecordId { get; set; }
        public RecordProgress Status { get; set; }
        public string OutputPath { get; set; }
        public int XMLReportNumber { get; set; }
        public int? ErrorStatus { get; set; }
        public string ErrorMessage { get; set; }
        public int RetryProcessCount { get; set; }
    }

    /// <summary>
    /// Counts and state of one dataset's sync.
    /// </summary>
    public class StatusModel
    {
        public string Id { get; set; }
        public int Total { get; set; }
        public int Success { get; set; }
        public int Failed { get; set; }
        public DatasetProgress Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The dataset state queued with a record for the result queue.
    /// </summary>
    public class DatasetStatus : StatusModel
    {
        public void AddStatusModel(StatusModel model)
        {
            Id = model.Id;
            Total = model.Total;
            Success = model.Success;
            Failed = model.Failed;
            Status = model.Status;
            ErrorMessage = model.ErrorMessage;
        }
    }
}
