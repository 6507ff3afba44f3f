using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Logic
{
	public class RecordLogic : IRecordLogic, IDisposable
	{
		public event EventHandler<ProcessHandlerArgs> SendProcess;
		public event EventHandler<MessageHandlerArgs> MessageHandler;
		public event EventHandler<ExitHandlerArgs> ExitHandler;
		private readonly IServiceScopeFactory _services;
		private static readonly object _recordManagerObj = new object();
		private static readonly object _IsCancelledObj = new object();
		private static readonly object _IsRunningObj = new object();
		private static readonly object _CurrentKeyObj = new object();
		private IRecordManager _recordManager;
		private int _processTimeOut;
		private int _maxTaskWorkers;
		private IApplicationLogic _applicationLogic;

		private object _object;
		private string _CurrentKey;
		private bool _IsCancelled { get; set; }
		private bool _IsRecordProcessRunning { get; set; }
		private bool _IsRunning { get; set; }

		private List<ProcessRecordsLogic> _processes;

		//This sort of copy and reads the queued records from the start of the list.
		private static readonly object _recordStatusListObj = new object();
		private static List<RecordStatus> _RecordStatusList = new List<RecordStatus>();
		private static readonly object _IsRecordProcessRunningObj = new object();
		private static readonly object _processesObj = new object();
		private static readonly object obj = new object();

		//Synchronized key/value pair list to save the Records that are being loaded (have Noxturnal configuration intance running on it) and their parentid. It is to avoid running muliple instances with the same configuration data
		private static readonly object _RecordsLoadingNoxturnalConfigObj = new object();

		private static readonly object _databaseProcessObj = new object();
		private Dictionary<string, string> _databaseProcessList { get; set; }

		private readonly ConcurrentQueue<Tuple<RecordStatus, DatasetStatus>> _resultQueue = new ConcurrentQueue<Tuple<RecordStatus, DatasetStatus>>();

		// This will be used to save the RecordIds that are being loaded (have Noxturnal configuration intance running on it) until the Noxturnal Configuration is loaded. It is how it ensures that the configuration is only loaded once.
		public Dictionary<string, string> _RecordsLoadingNoxturnalConfig = new Dictionary<string, string>();
		private readonly IPathConstants _pathConstants;
		private readonly IConfigurationRoot _configuration;
		private bool _isExitWhenFinished;

		public RecordLogic(IConfiguration configuration, ILogger<ProcessRecordsLogic> logger, IServiceScopeFactory services, IRecordManager recordManager, IApplicationLogic applicationLogic, IPathConstants pathConstants)
		{

			_services = services;
			_recordManager = recordManager;
			_applicationLogic = applicationLogic;
			_pathConstants = pathConstants;
			_configuration = (IConfigurationRoot)configuration;
			Initialize();
		}

		public void Initialize()
		{
			_processes = new List<ProcessRecordsLogic>();
			_IsCancelled = false;
			_databaseProcessList = new Dictionary<string, string>();
			_IsRecordProcessRunning = false;
			_RecordsLoadingNoxturnalConfig.Add("First", "First");
			_processTimeOut = ProcessTimeOut;
			_maxTaskWorkers = MaxTaskWorkers;
		}

		public int MaxTaskWorkers
		{
			get
			{
				try
				{
					// Falls back to 10 workers when the setting is missing or not a number.
					int result = 10;
					if (int.TryParse(_applicationLogic.ReadFromAppSettings("MaxThreadsCountProcessing"), out int newInt))
					{
						result = newInt;
					}
					return result;
				}
				catch (Exception ex)
				{
					Log.Error("Failed reading Appsettings", ex.Message);
					return 10;
				}

			}
		}

		public int ProcessTimeOut
		{
			get
			{
				try
				{
					// Falls back to 200000 ms when the setting is missing or not a number.
					int result = 200000;
					if (int.TryParse(_applicationLogic.ReadFromAppSettings("ProcessTimeOutInMilliSeconds"), out int newInt))
					{
						result = newInt;
					}
					return result;
				}
				catch (Exception ex)
				{
					Log.Error("Failed reading Appsettings", ex.Message);
					return 200000;
				}
			}
		}

		public async Task ProcessResultQueue()
		{
			while (_IsRunning)
			{
				if (!_resultQueue.TryDequeue(out var result))
				{
					Thread.Sleep(100);
					continue;
				}

				var datasetStatus = result.Item2;
				var recordStatus = result.Item1;

				// A status-only entry has an empty RecordStatus (RecordPath null); it updates the
				// dataset row and notifies the front end without any record work.
				if (recordStatus == null || recordStatus.RecordPath == null)
				{
					await StatusUpdate((int)datasetStatus.Status, datasetStatus.Id, datasetStatus.Success, datasetStatus.Failed, datasetStatus.ErrorMessage);
					this.SendProcess(this, new ProcessHandlerArgs { ParentId = datasetStatus.Id, IsProcess = false, RecordId = null, Process = (int)datasetStatus.Status, RecordProgress = recordStatus.Status });
					continue;
				}
				else
				{
					Log.Information($"First Record ID: {recordStatus.RecordId}, Failed: {datasetStatus.Failed}, Success: {datasetStatus.Success}, Dataset Status: {datasetStatus.Status},  Record Status: {datasetStatus.Status}, ProcessPath Running {recordStatus.OutputPath}");
				}

				try
				{
					await StatusUpdate((int)datasetStatus.Status, datasetStatus.Id, datasetStatus.Success, datasetStatus.Failed, datasetStatus.ErrorMessage);

					// The first status of a new sync (nothing succeeded or failed yet) only
					// signals that the dataset is in progress.
					if (datasetStatus.Status == DatasetProgress.InProgress && datasetStatus.Success == 0 && datasetStatus.Failed == 0)
					{
						this.SendProcess(this, new ProcessHandlerArgs { ParentId = datasetStatus.Id, IsProcess = true, RecordId = recordStatus.RecordId, Process = (int)datasetStatus.Status, RecordProgress = recordStatus.Status });
						continue;
					}

					if (datasetStatus.Status == DatasetProgress.Cancelled)
					{
						this.SendProcess(this, new ProcessHandlerArgs { ParentId = datasetStatus.Id, IsProcess = false, RecordId = recordStatus.RecordId, Process = (int)datasetStatus.Status, RecordProgress = recordStatus.Status });
						continue;
					}

					if (recordStatus.Status == RecordProgress.Finished)
					{		
						// One record can produce several reports, ReportParameters_1.xml,
						// ReportParameters_2.xml and so on; each is stored as its own record row.
						int nightCount = CountForMultipleNights(recordStatus.OutputPath);

						for (int i = 0; i < nightCount; i++)
						{
							int reportIdx = i + 1;

							recordStatus.XMLReportNumber = reportIdx;

							Log.Information($"Insert To Db: " + datasetStatus.Id);
							int recordId = await InsertOrUpdateRecordToDatabase(recordStatus);

							if (recordStatus.Status != RecordProgress.Failed)
							{
								await InsertOrUpdateParametersToDatabase(recordStatus.OutputPath, recordId, reportIdx);
							}
							this.SendProcess(this, new ProcessHandlerArgs { ParentId = datasetStatus.Id, IsProcess = true, RecordId = recordStatus.RecordId, Process = (int)datasetStatus.Status, RecordProgress = recordStatus.Status });
							Log.Information($"Finished To Db: " + datasetStatus.Id);
						}
					}

					if (recordStatus.Status == RecordProgress.Failed || (datasetStatus.Status == DatasetProgress.Failed && recordStatus.Status != RecordProgress.Finished))
					{
						int recordId = await InsertOrUpdateRecordToDatabase(recordStatus);
						this.SendProcess(this, new ProcessHandlerArgs { ParentId = datasetStatus.Id, IsProcess = true, RecordId = recordStatus.RecordId, Process = (int)datasetStatus.Status, RecordProgress = recordStatus.Status });
						Log.Information($"Failed item To Db: " + datasetStatus.Id);
					}


					// The output folder is deleted only after its results are stored in the
					// database, since the parameters are read from it.
					DeleteDirectory(recordStatus.OutputPath);

					// Checked twice with a 7 second gap so a worker that starts just after the
					// queue empties stops the exit.
					if (_isExitWhenFinished && _resultQueue.Count() == 0 && !_IsRecordProcessRunning)
					{

						await Task.Delay(7000);//to allow other processes start in case it reaches zero and IsProcess was not true

						if (_isExitWhenFinished && _resultQueue.Count() == 0 && !_IsRecordProcessRunning)
						{
							ExitHandler(this, new ExitHandlerArgs { Message = "Process Finished" });
						}
					}
				}
				catch (Exception ex)
				{
					// On database errors the output folder is still removed, so a retry does not
					// read old files.
					if (ex is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException || ex is Microsoft.EntityFrameworkCore.DbUpdateException)
					{
						Log.Error("Error update database");
						DeleteDirectory(recordStatus.OutputPath);
					}

					Log.Error(ex.Message);
				}
			}
		}
		/// <summary>
		/// Counts consecutive ReportParameters_N.xml files starting at 1, stopping at the first
		/// gap; if only _1 and _2 exist it returns 2, and if none exist it returns 0, so nothing is
		/// inserted.
		/// </summary>
		public int CountForMultipleNights(string path)
		{
			int fileCount = 1;
			while (true)
			{
				string pathString = Path.Combine(path, $"ReportParameters_{fileCount}.xml");
				if (!File.Exists(pathString))
				{
					fileCount -= 1;
					break;
				}
				fileCount += 1;
			}
			return fileCount;

		}
		public int RecordStatusListCount
		{
			get
			{
				lock (_recordStatusListObj)
				{
					return _RecordStatusList.Count;
				}
			}
		}

		public SyncResult SyncOneFolder(DataSet dataset, EventHandler<FinishHandlerArgs> FinishHandler)
		{

			List<Record> allRecord = GetAllRecords();

			lock (_recordStatusListObj)
			{
				// While the worker loop runs, a new folder scan is refused instead of mixed into
				// the running batch.
				if (_IsRecordProcessRunning)
				{
					return SyncResult.ScanningInProcess;
				}

				//adds to RecordStatus list
				_RecordStatusList.AddRange(_recordManager.AddDataSet(dataset, allRecord, (int)NoxturnalInstanceType.Process));
			}


			Log.Information("Add Range: " + _RecordStatusList.Count.ToString());

			bool isRecordProcessRunning = false;
			lock (_IsRecordProcessRunningObj)
			{
				isRecordProcessRunning = _IsRecordProcessRunning;
			}
			// if there is a Record Process running, don't start a new one, since the process will check the queue before stopping
			if (isRecordProcessRunning == false)
			{
				//Start Process can't wait, because we need the UI to start showing the progress, which is done by a E.Handler from the task
				Task.Factory.StartNew(() => RunRecordProcesses(FinishHandler));// By calling StartNew, the task will execute the method as intended.
			}
			return SyncResult.CompletedWithoutErrors;
		}

		public async Task SyncFolder(SyncProcessModel model)
		{
			try
			{
				//the fist thing to do is to update the status to avoid displaying a wrong datetime for lastupdated information
				DataSet dataset = await GetDatasetAndUpdateLastRunFromDataStoreService(Guid.Parse(model.Id));


				List<Record> allRecord = GetAllRecords();

				lock (_IsCancelledObj)
				{
					_IsCancelled = false;
				}

				//adds dataset records to _recordManager (RecordStatus list), so the manager can currently manage them, like finding unprocessed ones, checking status, etc
				lock (_recordManagerObj)
				{
					_recordManager.AddDataSet(dataset, allRecord, (int)model.Action);
				}
			

				//Checks the RecordStatus list for unprocessed ones and adds them to the backend _RecordStatusList
				foreach (var recStat in _recordManager.GetRecordStatuses(dataset.Id))
				{
					lock (_recordStatusListObj)
					{
						//Check to prevent multithread starve. Case one thread is iterating while the other is trying to delete it
						if (!_RecordStatusList.Any(m => m.RecordPath.Equals(recStat.RecordPath)))
						{
							_RecordStatusList.Add(recStat);
						}
					}
				}

				ReloadAppsettingsAndVariables();

				//send message to frontend indicating dataset progressbar is "in progress"
				var statusModel = _recordManager.GetStatus(Guid.Parse(model.Id));
				statusModel.Status = DatasetProgress.InProgress;
				// If every record has already succeeded, the dataset is reported as finished right
				// away.
				if (statusModel.Success == statusModel.Total)
				{
					statusModel.Status = DatasetProgress.Finished;
				}
				DatasetStatus datasetStatus = new DatasetStatus();
				datasetStatus.AddStatusModel(statusModel);
				// An empty RecordStatus marks this as a status-only entry for ProcessResultQueue.
				_resultQueue.Enqueue(new Tuple<RecordStatus, DatasetStatus>(new RecordStatus(), datasetStatus));

				//Process des Results
				lock (_IsRunningObj)
				{
					// Only one result-queue consumer runs at a time; it keeps looping while
					// _IsRunning stays true.
					if (_IsRunning == false)
					{
						_IsRunning = true;

						Task.Factory.StartNew(() => ProcessResultQueue());
					}
				}

				// Nothing to process: return without starting workers.
				if (AllFinished(model.Id) || RecordStatusListCount == 0)
				{
					return;
				}



				//If there is currently a Record process running, it will just add this new to the queue, so the process started after the first won't concurrently loop over the records
				bool isRecordProcessRunning = false;
				lock (_IsRecordProcessRunningObj)
				{
					isRecordProcessRunning = _IsRecordProcessRunning;
				}

				if (isRecordProcessRunning == false)
				{
					//Start Process Started here after all the Records are in the queue. Can't wait, because we need the UI to start showing the progress, which is done by a E.Handler from the task

					Task.Factory.StartNew(() => RunRecordProcesses(RecordProcessFinish));// By calling StartNew, the task will execute the method as intended.
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "RecordLogic/SyncFolder");
			}
		}

		public bool AllFinished(string id)
		{
			bool result = false;
			lock (_recordStatusListObj)
			{
				// Also true when the list is empty, so an empty list counts as all finished.
				result = _RecordStatusList.Count == _RecordStatusList.Count(m => m.Status == RecordProgress.Finished);
			}

			if (result)
			{
				ProcessHandlerArgs args = new ProcessHandlerArgs { ParentId = id, IsProcess = false };
				SendProcess(this, args);
				FinishDataset(id);
				return true;
			}
			return false;
		}

		public async Task CheckIfAllTasksAreFinishedAndExit()
		{
			Log.Information("_isExitWhenFinished" + this._isExitWhenFinished.ToString());
			Log.Information("_resultQueue.Count()" + this._resultQueue.Count().ToString());
			Log.Information("_IsRecordProcessRunning" + this._IsRecordProcessRunning.ToString());

			// Checked again after a 5 second pause to let any pending work start before exiting.
			if (this._isExitWhenFinished && this._resultQueue.Count() == 0 && !this._IsRecordProcessRunning)
			{
				await Task.Delay(5000);//to allow other processes start in case it reaches zero and IsProcess was not true

				bool isFinish = false;
				lock (_recordStatusListObj)
				{
					isFinish = _RecordStatusList.Count == _RecordStatusList.Count(m => m.Status == RecordProgress.Finished);
				}

				Log.Information("isFinish" + isFinish.ToString());
				Log.Information("_resultQueue.Count()" + this._resultQueue.Count().ToString());
				Log.Information("_IsRecordProcessRunning" + this._IsRecordProcessRunning.ToString());

				if (this._isExitWhenFinished && this._resultQueue.Count() == 0 && !this._IsRecordProcessRunning)
				{
					// Exit requires every listed record finished, or an empty list.
					if (isFinish || this.RecordStatusListCount == 0)
					{
						Log.Information("ExitHandler Invoke");
						ExitHandler(this, new ExitHandlerArgs { Message = "Process Finished" });
					}
				}
			}
		}


		public void RunRecordProcesses(EventHandler<FinishHandlerArgs> RecordProcessHandler)
		{
			List<Task> tasks = new List<Task>();
			int workerCountCheck = _maxTaskWorkers; //how many will run at the same time
			int tasksStarted = 0;
			bool isConfigurationFound = true;

			System.Console.WriteLine("RunRecordProcesses");
			try
			{
				// this only happens once when the process starts, to set the current key variable correctly
				lock (_CurrentKeyObj)
				{
					_CurrentKey = "First";
				}

				while (true)
				{
					List<Task> completed = tasks.FindAll(m => m.IsCompleted);
					// Completed tasks are counted back in, so at most workerCountCheck tasks are
					// unfinished at once; with 10 workers, 3 done and 13 listed, more can still be
					// added.
					while (tasks.Count < workerCountCheck + completed.Count && _RecordStatusList.Count != 0)
					{
						lock (_IsRecordProcessRunningObj)
						{
							_IsRecordProcessRunning = true;
						}

						// The "First" entry seeded in Initialize and reset into _CurrentKey makes
						// the first record start without waiting; each later record starts only
						// once the previous record's configuration load has been reported back
						// through LoadingConfig.
						lock (_RecordsLoadingNoxturnalConfigObj)
						{
							isConfigurationFound = _RecordsLoadingNoxturnalConfig.ContainsKey(_CurrentKey);
						}

						//if the previous Noxturnal Configuration intance is loaded, there is no point in checking the next record, it will just start a new process for it
						if (isConfigurationFound)
						{
							RecordStatus recStatus = null;
							lock (_recordStatusListObj)
							{
								if (_RecordStatusList.Count != 0)
								{
									recStatus = _RecordStatusList[0];
									_RecordStatusList.RemoveAt(0);
								}
							}

							// Already finished records are skipped without using a worker slot.
							if (recStatus == null || recStatus.Status == RecordProgress.Finished)
							{
								continue;
							}

							var task = Task.Factory.StartNew(() => DoProcessRecordWork(recStatus, RecordProcessHandler),
                                CancellationToken.None,
                                TaskCreationOptions.DenyChildAttach,
                                TaskScheduler.Default).Unwrap();

							tasks.Add(task);

							lock (_CurrentKeyObj)
							{
								_CurrentKey = recStatus.RecordUniqueId;
							}

							tasksStarted += 1;
							System.Console.WriteLine("Tasks Completed: " + tasksStarted.ToString() + " processRecordLogic: " + recStatus.RecordUniqueId);

							if (_RecordStatusList.Count == 0)
							{
								break;
							}
						}
						Thread.Sleep(20);//This needs to be as small as possible
					}
					//When it gets out there are 2 conditions. Max # processes reached or the queue is empty
					lock (_recordStatusListObj)
					{
						// The loop only ends when the list is empty and every started task has
						// completed; a retried record added back to the list keeps it running.
						if (_RecordStatusList.Count == 0 && tasks.Count == completed.Count)
						{
							Task.WaitAll(tasks.ToArray());
							tasksStarted = 0;
							break;
						}
					}

					Thread.Sleep(20);//This needs to be as small as possible
				}

				lock (_IsRecordProcessRunningObj)
				{
					_IsRecordProcessRunning = false;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
				lock (_IsRecordProcessRunningObj)
				{
					_IsRecordProcessRunning = false;
				}

				MessageHandlerArgs args = new MessageHandlerArgs
				{
					Exception = ex
				};

				this.MessageHandler(this, args);
				if (_isExitWhenFinished && !_IsCancelled)
				{
					ExitHandler(this, new ExitHandlerArgs { Message = "Process failed to process" });

				}
			}

		}

		public async Task DoProcessRecordWork(RecordStatus recStatus, EventHandler<FinishHandlerArgs> RecordProcessHandler)
		{

			ProcessRecordsLogic processRecordLogic = new ProcessRecordsLogic(recStatus, _pathConstants, _processTimeOut) { LorvitorCmdPath = _applicationLogic.GetNoxturnalApplicationPath() };
			Log.Information("processRecordLogic.LorvitorCmdPath: " + processRecordLogic.LorvitorCmdPath);
			processRecordLogic.FinishHandler += RecordProcessHandler;
			processRecordLogic.LoadingConfigFinish += this.LoadingConfig;

			lock (_processesObj)
			{
				// A second process for the same record is refused, so one record never runs twice
				// at once.
				if (_processes.Any(m => m.RecordStatus.RecordUniqueId == processRecordLogic.RecordStatus.RecordUniqueId))
				{
					Log.Error("Record in progress");
					return;
				}

				_processes.Add(processRecordLogic);
			}

			// Each process gets its own token so StopSync can cancel it on its own.
			var tokenSource = new CancellationTokenSource();
			var token = tokenSource.Token;
			processRecordLogic.TokenSource = tokenSource;
			await processRecordLogic.BuildWorkItem(token);
		}

		public void LoadingConfig(object sender, LoadingConfigFinishArgs args)
		{
			try
			{

				lock (_RecordsLoadingNoxturnalConfigObj)
				{
					System.Console.WriteLine("LoadingConfig: " + args.RecordUniqueId);
					// Keys are record ids and values parent dataset ids;
					// ClearLoadingConfigDictionary removes entries by parent id.
					if (!_RecordsLoadingNoxturnalConfig.ContainsKey(args.RecordUniqueId))
					{
						this._RecordsLoadingNoxturnalConfig.Add(args.RecordUniqueId, args.ParentId);
					}
					else
					{
						Log.Error("Same Key added twice");
					}
				}

				lock (_processesObj)
				{
					if (_processes == null)
					{
						return;
					}

					ProcessRecordsLogic processRecordLogic = _processes.SingleOrDefault(m => m.RecordStatus != null && m.RecordStatus.RecordUniqueId == args.RecordUniqueId);

					if (processRecordLogic != null)
					{
						// The handler is detached after the first report, so each process reports
						// its configuration load only once.
						processRecordLogic.LoadingConfigFinish -= this.LoadingConfig;
					}

				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
			}
		}

		public async Task StopSync(string id)
		{
			lock (_IsCancelledObj)
			{
				_IsCancelled = true;
			}

			DatasetStatus datasetStatus = new DatasetStatus();
			var statusModel = _recordManager.GetStatus(Guid.Parse(id));

			IEnumerable<ProcessRecordsLogic> process = null;

			lock (_processesObj)
			{
				//be carefull with  null records
				process = _processes.Where(m => m.RecordStatus != null && m.RecordStatus.ParentId == id).ToList();
			}

			if (process == null)
			{
				return;
			}

			// Copied to a list because RemoveFromProcess changes _processes while this loop runs.
			var processToKill = process.ToList();
			for (int i = 0; i < processToKill.Count; i++)
			{
				//forces cancel in case task already run, since it won't be cancelled by the task per se, only before it starts.
				processToKill[i].CancelToken();
				RemoveFromProcess(processToKill[i].RecordStatus.RecordUniqueId);
			}

			lock (_recordStatusListObj)
			{
				//removal from Record List
				List<RecordStatus> recStatusToRemove = _RecordStatusList.Where(m => m.ParentId == id).ToList();
				List<string> recordPaths = recStatusToRemove.ConvertAll(m => m.RecordPath);
				for (int i = 0; i < recordPaths.Count; i++)
				{
					// Removed by path, one index at a time, because the list is changed inside the
					// loop.
					var index = _RecordStatusList.FindIndex(m => m != null && m.RecordPath.Equals(recordPaths[i]));
					if (index != -1)
					{
						_RecordStatusList.RemoveAt(index);
					}
				}
			}

			lock (_RecordsLoadingNoxturnalConfigObj)
			{
				ClearLoadingConfigDictionary(id);
			}

			lock (_CurrentKeyObj)
			{
				// Resetting the key lets the next sync start its first record without waiting on a
				// cancelled configuration.
				_CurrentKey = "First";
			}

			//Send Cancel message to front end
			if (statusModel != null)
			{
				datasetStatus.AddStatusModel(statusModel);
				datasetStatus.Status = DatasetProgress.Cancelled;
				_resultQueue.Enqueue(new Tuple<RecordStatus, DatasetStatus>(new RecordStatus(), datasetStatus));
			}
			else
			{
				await StatusUpdate((int)DatasetProgress.Cancelled, id, 0, null, ErrorConstants.StatusUpdateNull);
			}



			lock (_IsRecordProcessRunningObj)
			{
				_IsRecordProcessRunning = false;
			}

		}

		public void FinishDataset(string parentId)
		{
			try
			{
				List<ProcessRecordsLogic> processesCopy = null;

				lock (_processesObj)
				{
					var process = _processes.Where(m => m.RecordStatus.ParentId == parentId);
					if (process == null)
					{
						return;
					}
					// Copied before leaving the lock, because RemoveFromProcess takes the same
					// lock and changes the list.
					processesCopy = process.ToList();

				}

				for (int i = 0; i < processesCopy.Count; i++)
				{
					RemoveFromProcess(processesCopy[i].RecordStatus.RecordUniqueId);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "RecordLogic/FinishDataset");
			}
		}

		public void DeleteFromData(string recPath)
		{
			File.SetAttributes(recPath, FileAttributes.Normal);
		}

		public void RemoveFromProcess(string recordUniqueId)
		{
			try
			{
				lock (_processesObj)
				{
					int i = _processes.FindIndex(m => m.RecordStatus.RecordUniqueId.Equals(recordUniqueId));
					if (i == -1)
					{
						return;
					}
					// Detaching the finish handler before disposing stops a disposed process from
					// raising it.
					_processes[i].FinishHandler -= RecordProcessFinish;
					_processes[i].Dispose();
					_processes[i] = null;
					_processes.RemoveAt(i);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message, "RecordLogic/RemoveFromProcess");
			}
		}

		public void RecordProcessFinish(object sender, FinishHandlerArgs args)
		{

			try
			{
				Console.WriteLine("Finish:" + args.RecordStatus.RecordUniqueId + " Status: " + args.RecordStatus.Status.ToString());
				RecordStatus recordStatus = args.RecordStatus;
				DatasetStatus datasetStatus = new DatasetStatus();
				lock (_CurrentKeyObj)
				{
					// As in StopSync: a finished record's key may be removed below, so the next
					// record no longer waits on its configuration load.
					if (recordStatus.RecordUniqueId == _CurrentKey)
					{
						_CurrentKey = "First";
					}
				}
				lock (_recordManagerObj)
				{
					_recordManager.RecordFinished(recordStatus.RecordPath, args.ResultCode);
				}

				RemoveFromProcess(recordStatus.RecordUniqueId);

				// Read before the status branches; 100 means every record of the dataset is done.
				int progress = _recordManager.GetCurrentProcess(recordStatus.ParentId);

				// A cancelled record clears its dataset's loading state and adds no queue entry.
				if (recordStatus.Status != RecordProgress.Finished)
				{
					if (recordStatus.Status == RecordProgress.Cancelled)
					{
						ClearLoadingConfigDictionary(args.RecordStatus.ParentId);
						FinishDataset(args.RecordStatus.ParentId);
						return;
					}

					if (recordStatus.Status == RecordProgress.Failed)
					{
						string errorMessage = String.Join("|", args.OutputMessage.ToArray());
						Console.WriteLine("errorMessage:" + errorMessage);
						Log.Error("Error Message: ", errorMessage);
						int _recordStatusListCount = 0;
						lock (_recordStatusListObj)
						{
							_recordStatusListCount = _RecordStatusList.Count;
						}
						// A failed record is retried only once, and only while other records are
						// still waiting; otherwise it is recorded as failed straight away.
						if (recordStatus.RetryProcessCount == 0 && _recordStatusListCount > 0)
						{
							lock (_RecordsLoadingNoxturnalConfigObj)
							{
								// The key is dropped so the retried record can report its
								// configuration load again without hitting the duplicate-key
								// branch in LoadingConfig.
								_RecordsLoadingNoxturnalConfig.Remove(args.RecordStatus.RecordUniqueId);
							}
							recordStatus.RetryProcessCount += 1;
							recordStatus.Status = RecordProgress.WaitingForAction;

							lock (_recordStatusListObj)
							{
								_RecordStatusList.Add(recordStatus);
							}

							lock (_IsRecordProcessRunningObj)
							{
								// If the worker loop has already stopped, a new one is started so
								// the re-queued record is picked up.
								if (!_IsRecordProcessRunning)
								{
									Task.Factory.StartNew(() => RunRecordProcesses(RecordProcessFinish));
								}
							}
							return;
						}
						lock (_RecordsLoadingNoxturnalConfigObj)
						{
							_RecordsLoadingNoxturnalConfig.Remove(args.RecordStatus.RecordUniqueId);
						}
						lock (_recordManagerObj)
						{
							_recordManager.RecordFailed(recordStatus.RecordPath, errorMessage);

						}
						Log.Error("Record failed, Record Id " + recordStatus.RecordUniqueId + " - Error output " + String.Join(";", args.OutputMessage));
					}
				}

				//getstatus locks the method, so we won't let it inside the other lock on purpose
				datasetStatus.AddStatusModel(_recordManager.GetStatus(Guid.Parse(recordStatus.ParentId)));
				_resultQueue.Enqueue(new Tuple<RecordStatus, DatasetStatus>(recordStatus, datasetStatus));

				// At 100 the dataset is done, so its configuration keys and remaining processes
				// are released.
				if (progress == 100)
				{
					ClearLoadingConfigDictionary(args.RecordStatus.ParentId);
					FinishDataset(args.RecordStatus.ParentId);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "RecordLogic/RecordProcessFinish");
			}
		}

		public void ClearLoadingConfigDictionary(string parentId)
		{
			List<string> toRemove = new List<string>();

			lock (_RecordsLoadingNoxturnalConfigObj)
			{
				foreach (KeyValuePair<string, string> pair in _RecordsLoadingNoxturnalConfig)
				{
					if (pair.Value.Equals(parentId))
					{
						toRemove.Add(pair.Key);
					}
				}
			}
			for (int i = 0; i < toRemove.Count; i++)
			{
				lock (_RecordsLoadingNoxturnalConfigObj)
				{
					_RecordsLoadingNoxturnalConfig.Remove(toRemove[i]);
				}
			}
		}

		private async Task StatusUpdate(int status, string id, int success, int? failed, string? errorMsg = null)
		{
			using (var scope = _services.CreateScope())
			{
				try
				{
					using (var dataStoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>())
					{

						// The StatusUpdateNull marker selects the update that writes the status
						// code only.
						if (errorMsg == ErrorConstants.StatusUpdateNull) { await dataStoreService.UpdateStatusById(Guid.Parse(id), status); return; }

						await dataStoreService.UpdateStatus(Guid.Parse(id), status, success, failed, errorMsg);
						return;
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex.Message);
					return;
				}
			}
		}
		private async Task<int> InsertOrUpdateRecordToDatabase(RecordStatus recordStatus)
		{
			using (var scope = _services.CreateScope())
			{
				if (recordStatus == null)
				{
					throw new ArgumentNullException("entity");
				}

				var recordUniqueName = Path.GetFileName(recordStatus.RecordPath);

				// Additional reports get a suffix, e.g. "rec_2", so every night has a unique name;
				// the first keeps the plain file name.
				if (recordStatus.XMLReportNumber > 1)
				{
					recordUniqueName = $"{Path.GetFileName(recordStatus.RecordPath)}_{recordStatus.XMLReportNumber}";
				}

				using (var recService = scope.ServiceProvider.GetRequiredService<IRecordService>())
				{
					Record newRecord = new Record
					{
						RecordUniqueName = recordUniqueName,
						DatasetId = Guid.Parse(recordStatus.ParentId),
						FullPath = recordStatus.RecordPath,
						LastUpdated = DateTime.Now,
						IsSynced = true,
						ErrorStatus = recordStatus.ErrorStatus,
					};

					// A known RecordId (the first night's row) makes this an update of the existing
					// row instead of an insert; a later night updates the row stored under its name.
					if (recordStatus.XMLReportNumber > 1)
					{
						newRecord.Id = recService.GetRecordsByDatasetId(newRecord.DatasetId).FirstOrDefault(m => m.FullPath == newRecord.FullPath && m.RecordUniqueName == recordUniqueName)?.Id ?? 0;
					}
					else if (recordStatus.RecordId.HasValue)
					{
						newRecord.Id = recordStatus.RecordId.Value;
					}

					return await recService.UpdateOrCreateRecord(newRecord);
				}
			}
		}

		private async Task InsertOrUpdateParametersToDatabase(string outputPath, int recordId, int reportIdx)
		{

			try
			{
				using (var scope = _services.CreateScope())
				{

					List<ParameterViewModel> allParamViewModelsNotInDb = new List<ParameterViewModel>();
					var paramServiceForReading = scope.ServiceProvider.GetRequiredService<IParameterService>();
					XMLParameters xmlParams = paramServiceForReading.ReadParameters(outputPath, reportIdx);
					paramServiceForReading.XMLParametersToParameterViewModel(allParamViewModelsNotInDb, xmlParams);
					//adds the new parameter to db
					await paramServiceForReading.CreateParameter(allParamViewModelsNotInDb);

					//we need the parameters to actually being saved to the db, so we need to wait.Otherwisse & we can't gettheparameter bellow
					List<ParametersValue> allParamValues = paramServiceForReading.GetParameterValues(xmlParams, recordId);
					//adds the new values to db
					await paramServiceForReading.UpdateParameterValues(allParamValues);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
			}
		}

		private async Task<DataSet> GetDatasetAndUpdateLastRunFromDataStoreService(Guid id)
		{
			using (var scope = _services.CreateScope())
			{
				var dataStoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
				//it needs to be updated before the sync starts, because it will be wrongly get since the records are locked while it is syncing.
				var dataset = await dataStoreService.UpdateLastRun(id);
				if (dataset == null)
				{
					throw new KeyNotFoundException(); // Cannot update last run, dataset not found
				}
				return dataset;
			}
		}

		private List<Record> GetAllRecords()
		{

			using (var scope = _services.CreateScope())
			{
				var recordService = scope.ServiceProvider.GetRequiredService<IRecordService>();
				return recordService.GetAllRecords();
			}
		}

		public void DeleteDirectory(string targetDir)
		{
			if (!Directory.Exists(targetDir))
			{
				return;
			}
			// Attributes are reset so read-only files and folders can be deleted; subfolders are
			// emptied recursively before the folder itself is deleted.
			File.SetAttributes(targetDir, FileAttributes.Normal);
			string[] files = Directory.GetFiles(targetDir);
			string[] dirs = Directory.GetDirectories(targetDir);

			foreach (string file in files)
			{
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}

			foreach (string dir in dirs)
			{
				DeleteDirectory(dir);
			}

			Directory.Delete(targetDir, false);
		}

		public void ExitWhenFinished()
		{
			this._isExitWhenFinished = true;
		}

		public void Dispose()
		{
			lock (_RecordsLoadingNoxturnalConfigObj)
			{
				foreach (KeyValuePair<string, string> pair in _RecordsLoadingNoxturnalConfig)
				{
					string parentId = pair.Value;
					ClearLoadingConfigDictionary(parentId);
					FinishDataset(parentId);
				}
			}

			_recordManager.RemoveAllKeys();
			_IsRecordProcessRunning = false;
		}

		private void ReloadAppsettingsAndVariables()
		{
			using (var scope = this._services.CreateScope())
			{
				// The configuration is reloaded so timeout and worker-count changes apply to the
				// next batch without a restart.
				this._configuration.Reload();
				this._processTimeOut = this.ProcessTimeOut;
				this._maxTaskWorkers = this.MaxTaskWorkers;
			}
		}
	}
}
