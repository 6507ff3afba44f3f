/*
 * Maps a DataSet entity to a display model and back, with counts supplied by the caller, plus a
 * small holder of min and max strings keyed by an integer id.
 */
using Lorvitor.Datastore.Entities;
using System;

namespace Lorvitor.Datastore.ViewModels
{
    public class DatastoreViewModel
    {
        public DatastoreViewModel()
        {

        }

        /// <summary>
        /// Count, Done, Failed and NewCount come from the arguments, not from the entity, so the
        /// dataset's own Count and Failed are ignored here; Process is never set. ErrorMessage
        /// stays null when errors is null or empty.
        /// </summary>
        public DatastoreViewModel(DataSet dataset, int recordsCount, int recordSynced, string errors, int newCount, bool isFolderDeleted, int failedCount)
        {
            Id = dataset.Id.ToString();
            FolderPath = dataset.FolderPath;
            Name = dataset.Name;
            Active = dataset.Active;
            LastRun = dataset.LastRun;
            Count = recordsCount;
            NewCount = newCount;
            Status = dataset.Status;
            Failed = failedCount;
            Success = dataset.Success;
            Done = recordSynced;
            IsFolderDeleted = isFolderDeleted;
            NewParameter = dataset.NewParameter;
            if (!string.IsNullOrEmpty(errors))
            {
                try
                {
                    ErrorMessage = errors;
                }
                catch (Exception e)
                {
                    Serilog.Log.Error(e.Message);
                }
            }

        }

        /// <summary>
        /// Id must be a GUID string, otherwise this throws FormatException. NewCount, Process, Done
        /// and IsFolderDeleted are not copied back.
        /// </summary>
        public DataSet ToDataSet()
        {
            var dataSet = new DataSet();
            dataSet.Id = new Guid(Id);
            dataSet.FolderPath = FolderPath;
            dataSet.Name = Name;
            dataSet.Active = Active;
            dataSet.LastRun = LastRun;
            dataSet.Count = Count;
            dataSet.Status = Status;
            dataSet.Failed = Failed;
            dataSet.Success = Success;
            dataSet.NewParameter = NewParameter;
            dataSet.ErrorMessage = ErrorMessage;
            return dataSet;
        }


        public string Id { get; set; }
        public string FolderPath { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public int Count { get; set; }
        public int NewCount { get; set; }
        public int Process { get; set; }
        public int Success { get; set; }

        public DateTime? LastRun { get; set; }
        /// <summary>
        /// Nullable ToString gives an empty string when LastRun is null, otherwise the date
        /// formatted with the current culture.
        /// </summary>
        public string DateString => LastRun.ToString();
        public int? Status { get; set; }
        public int Done { get; set; }

        public int Failed { get; set; }
        public bool? NewParameter { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsFolderDeleted { get; set; }
    }

    public class MinMaxViewModel
    {
        /// <summary>
        /// Id is set only through the constructor argument; Min and Max start null.
        /// </summary>
        public MinMaxViewModel(int id)
        {
            Id = id;
        }
        public string Min { get; set; }
        public string Max { get;set; }
        public int Id { get; set; }
    }
}
