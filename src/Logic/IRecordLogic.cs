using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Logic
{
    /// <summary>
    /// The values start at 1, so the default of 0 is not a valid member.
    /// </summary>
    public enum SyncResult
    {
        CompletedWithoutErrors = 1,
        ScanningInProcess = 2,
        Error = 3,
    }

    /// <summary>
    /// Disposable, so its owner must dispose it to release whatever it holds.
    /// </summary>
    public interface IRecordLogic : IDisposable
    {

        event EventHandler<ProcessHandlerArgs> SendProcess;
        event EventHandler<MessageHandlerArgs> MessageHandler;
        event EventHandler<ExitHandlerArgs> ExitHandler;


        /// <summary>
        /// This method checks the resultQueue collection every 5 seconds. Based on the status of each dataset
        /// resultstatement is being sent back to electron
        /// </summary>
        /// <returns></returns>
        Task ProcessResultQueue();


        /// <summary>
        /// This method adds the current dataset to the sync queue that moves the RowId pointer in datastore.
        /// </summary>
        /// <returns>Returns a true/false if the process started or not. E.g. the database read-process is still working i.e. still blocking for writing</returns>
        SyncResult SyncOneFolder(DataSet dataset, EventHandler<FinishHandlerArgs> FinishHandler);


        /// <summary>
        /// This method checks for new records through the inoxNext database. 
        /// For all new records the noxturnalcmd application is used to retrive data from those records and than saved into the LorvitorTurnalDB database.
        /// </summary>
        /// <returns></returns>
        Task SyncFolder(SyncProcessModel model);


        /// <summary>
        /// This method checks if all datasets are finished comparing the dataset id and the recordViews caching set.
        /// </summary>
        /// <param name="id">Dataset id</param>
        /// <returns></returns>
        bool AllFinished(string id);


        /// <summary>
        /// The handler is called when record processing finishes.
        /// </summary>
        void RunRecordProcesses(EventHandler<FinishHandlerArgs> RecordProcessHandler);


        void LoadingConfig(object sender, LoadingConfigFinishArgs args);



        /// <summary>
        /// Stops syncing the dataset with the given id.
        /// </summary>
        Task StopSync(string id);


        /// <summary>
        /// Marks the dataset with this parent id as finished.
        /// </summary>
        void FinishDataset(string parentId);


        /// <summary>
        /// Deletes a file from the data directory.
        /// </summary>
        /// <param name="recPath"></param>
        void DeleteFromData(string recPath);

        /// <summary>
        /// Removes the record's process from the running processes.
        /// </summary>
        /// <param name="recordUniqueId"></param>
        void RemoveFromProcess(string recordUniqueId);



        /// <summary>
        /// This method fires when a process has finished. and loading config is removed from ResultQueue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void RecordProcessFinish(object sender, FinishHandlerArgs args);



        /// <summary>
        /// Clears the loading-config entries for one parent id only.
        /// </summary>
        void ClearLoadingConfigDictionary(string parentId);


        void DeleteDirectory(string targetDir);


        /// <summary>
        /// Exits only after the running work has finished.
        /// </summary>
        public void ExitWhenFinished();


        /// <summary>
        /// This method clears the data folder.
        /// Checks if there is a data folder and if not it creates a new one
        /// </summary>
        void Initialize();

        /// <summary>
        /// This methods aims to check if all processes/tasks/dataset has finished and activate the exit.
        /// </summary>
        /// <returns></returns>
        Task CheckIfAllTasksAreFinishedAndExit();
    }
}
