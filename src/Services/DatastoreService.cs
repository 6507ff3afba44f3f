/*
 * Builds dataset views by reconciling dataset rows and their records in an Entity Framework
 * context with the folders on disk, and updates dataset status. Listing scans each dataset's
 * folder in parallel and then counts matching, synced and failed records in the database. If the
 * worker flags a folder, the stored record names are used in place of the scan. Other methods
 * create datasets from folder paths, derive a progress value from counts, write status fields and
 * pass sync start or stop to the record logic. Every database call goes through the one injected
 * context, which Dispose releases.
 */
using Microsoft.EntityFrameworkCore;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Services
{
	public class DatastoreService : IDatastoreService, IDisposable
	{
		private readonly Context _context;
		private readonly IRecordLogic _recordsLogic;
		private IDataStoreLogic _datastoreLogic;
		private IErrorMessage2StatusCode _errorMessage2StatusCode;

		public DatastoreService(Context context, IRecordLogic recordsLogic, IDataStoreLogic datastoreLogic, IErrorMessage2StatusCode errorMessage2StatusCode)
		{
			_context = context;
			_recordsLogic = recordsLogic;
			_datastoreLogic = datastoreLogic;
			_errorMessage2StatusCode = errorMessage2StatusCode;
		}

		public Task<List<DatastoreViewModel>> GetAllDatastoreItems(bool? onlyActivatedFolders = false)
		{
			List<DataSet> datasetCollection;
			
			if (onlyActivatedFolders.GetValueOrDefault(false))
			{
				datasetCollection = _context.DataSets.Where(m => m.Active == true).ToList();
            }
            else
            {
				datasetCollection = _context.DataSets.ToList();
            }
			
			List<DatastoreViewModel> dataStores = new List<DatastoreViewModel>();
			try
			{
				List<Tuple<bool, List<string>, string>> results = new List<Tuple<bool, List<string>, string>>();
				// Each folder is scanned on its own thread with a fresh worker that blocks on
				// Result. The shared list is only appended under the lock, because List is not
				// safe for concurrent writes.
				Parallel.ForEach(datasetCollection, (set) =>
	            {
					var worker = new DatastoreLogicWorker();
					var recordResult = worker.GetAllRecordNamesFromPath(set.FolderPath).Result;
					lock (results)
                    {
						results.Add(recordResult);
                    }
				});
				// Parallel completion order varies, so sorting by folder path gives the output a
				// stable order.
				foreach (var recordResult in results.OrderBy(m=>m.Item3))
				{
					List<string> recordNames = recordResult.Item2;
					bool isFolderDeleted = recordResult.Item1;
					// Matches the worker result back to its dataset by folder path; two datasets
					// with the same path would make SingleOrDefault throw, and the error reaches the
					// caller.
					DataSet set = datasetCollection.SingleOrDefault(m => m.FolderPath == recordResult.Item3);
					int folderCount;
					// When the folder could not be listed, the names are replaced by the names stored
					// for this dataset's id, so the counts below reflect the database rather than
					// the folder scan.
					if (isFolderDeleted)
					{
						recordNames = _context.Records.Where(m=>m.DatasetId.Equals(set.Id)).Select(m=>m.RecordUniqueName).ToList();
						folderCount = recordNames.Count;
                    }
                    else
                    {
						// This counts only the immediate subdirectories, so it can differ from the
						// number of record names returned by the worker.
						folderCount = Directory.GetDirectories(set.FolderPath).Length;
					}
					// Records are matched by unique name alone, so a record from another dataset
					// with the same name is counted here too.
					var records = _context.Records.Where(m => recordNames.Contains(m.RecordUniqueName)).ToList();
					var failedCounter = records.Count(m => m.ErrorStatus.HasValue);
					string errors = Errors(records);
					dataStores.Add(new DatastoreViewModel(set, recordNames.Count, records.Count(m => m.IsSynced.GetValueOrDefault()), errors, folderCount, isFolderDeleted, failedCounter));
				}
				return Task.FromResult(dataStores);
			}
			catch (Exception e)
			{
				Log.Error(e.Message);
				throw;
			}
		}

		public async Task<List<int>> GetRecordsFromDatastore(List<string> datastoreIds)
		{
			List<int> recordIds = new List<int>();
			for (var i = 0; i < datastoreIds.Count; i++)
			{
				// The Guid constructor throws on a malformed id string, which ends the whole call.
				var dataset = GetSingleDataset(new Guid(datastoreIds[i]));
				// The short-circuit skips the ping when the dataset does not exist.
				var directoryExists = dataset != null && (await _datastoreLogic.CheckIfDirectoryExistWithPing(dataset.FolderPath));

				IEnumerable <Record> records;
				if (dataset != null && directoryExists)
				{
					var fileCollection = Directory.GetDirectories(dataset.FolderPath).ToList();
					// Records are matched by full path against the current subdirectories, so rows
					// for folders that no longer exist are left out.
					records = _context.Records.Where(m => fileCollection.Contains(m.FullPath)).ToList();
				}
                else
                {
					// This query is deferred, but Any and Select run it within the same iteration,
					// so the captured index still points at the current id.
					records = _context.Records.Where(m => m.DatasetId == new Guid(datastoreIds[i]));
				}

				if (records != null && records.Any())
				{
					recordIds.AddRange(
						records.Select(m => m.Id).ToList()
					);
				}
			}

			return recordIds;
		}

		public DataSet GetSingleDataset(Guid id)
		{
			return _context.DataSets.SingleOrDefault(m => m.Id == id);
		}

		public async Task Remove(string id)
		{
			var guidId = new Guid(id);
			var dataset = _context.DataSets.SingleOrDefault(m => m.Id == guidId);
			if (dataset == null)
			{
				throw new Exception("Parameter not found");
			}
			else
			{
				_context.DataSets.Attach(dataset);
				_context.DataSets.Remove(dataset);
				await _context.SaveChangesAsync();
			}
		}

		/// <summary>
		/// Each path becomes a new active dataset named after its last segment. One save at the end
		/// commits them all together, so an exception partway through saves none of them.
		/// </summary>
		public async Task CreateDataSet(string[] files)
		{
			for (var i = 0; i < files.Length; i++)
			{
				var directoryName = Path.GetFileName(files[i]);

				var result = await _datastoreLogic.GetAllRecordNamesFromPath(files[i]);
				var recordNames = result.Item2;
				var records = _context.Records.Where(m => recordNames.Contains(m.RecordUniqueName)).ToList();
				var syncCount = records.Count(m => m.IsSynced.GetValueOrDefault());
				var failedCount = records.Count(m => m.ErrorStatus.HasValue);
				var newDataset = new DataSet
				{
					FolderPath = files[i],
					Name = directoryName,
					Id = Guid.NewGuid(),
					Count = recordNames.Count,
					Status = Convert.ToInt32(this.DatasetStatus(syncCount, records.Count, failedCount, recordNames.Count)),
					Active = true,
				};
				_context.DataSets.Add(newDataset);
			}
			await _context.SaveChangesAsync();
		}

		/// <summary>
		/// The checks run in order and later ones override earlier ones. For example, sync 3 of 5
		/// records with 1 failure gives Cancelled, then Failed. Sync 5 of 5 with 5 folders gives
		/// Finished even with a failure, and all-zero counts also give Finished.
		/// </summary>
		public DatasetProgress DatasetStatus(int syncCount, int recordCount, int failedCount, int folderCount)
		{
			DatasetProgress retValue = DatasetProgress.WaitingForAction;
			if (syncCount > 0 && syncCount != recordCount)
			{
				retValue = DatasetProgress.Cancelled;
			}

			if (failedCount > 0)
			{
				retValue = DatasetProgress.Failed;
			}

			if (folderCount == recordCount && syncCount == recordCount)
			{
				retValue = DatasetProgress.Finished;
			}

			return retValue;
		}

		public string Errors(List<Record> records)
		{
			// Only records with an error status are listed, each mapped through the status-code
			// lookup. An empty input or no errors gives an empty string.
			var row = records.Where(m => m.ErrorStatus.HasValue)
				.Select(m => $"{m.RecordUniqueName}, Error: {_errorMessage2StatusCode[m.ErrorStatus.GetValueOrDefault(0)]}");
			return string.Join(" \r\n", row);
		}

		public async Task FolderSync(SyncProcessModel model)
		{
			// Any other action goes to StopSync.
			if (model.ProcessAction == Types.ProcessAction.RunPartOfCollection || model.ProcessAction == Types.ProcessAction.RunAllCollection)
			{
				await _recordsLogic.SyncFolder(model);
			}
			else
			{
				await _recordsLogic.StopSync(model.Id);
			}
		}

		public void NewParameter()
		{
			// Raw SQL sets the flag on every row without the change tracker, so entities already
			// tracked by this context keep their old value.
			_context.Database.ExecuteSqlRaw("Update DataSets SET NewParameter=1");
		}

		public async Task<DataSet> UpdateLastRun(Guid id)
		{
			var dataset = _context.DataSets.SingleOrDefault(m => m.Id == id);
			// The id must exist; the result is dereferenced without a check.
			dataset.LastRun = DateTime.Now;
			_context.Entry(dataset).State = EntityState.Modified;
			await _context.SaveChangesAsync();
			return dataset;
		}

		public async Task UpdateStatus(Guid id, int status, int success, int? failed, string errorMessage = null)
		{
			var dataset = _context.DataSets.SingleOrDefault(m => m.Id == id);
			dataset.Status = status;
			dataset.ErrorMessage = errorMessage;
			dataset.NewParameter = false;
			dataset.Success = success;
			dataset.Failed = failed;
			// Count is refreshed from the folder's current subdirectories, so the folder must
			// still be reachable.
			dataset.Count = Directory.GetDirectories(dataset.FolderPath).Length;
			_context.Entry(dataset).State = EntityState.Modified;
			await _context.SaveChangesAsync();
		}

		public async Task UpdateStatusById(Guid id, int status)
		{
			var dataset = _context.DataSets.SingleOrDefault(m => m.Id.Equals(id));
			if (dataset == null)
			{
				// A missing dataset is ignored without an error.
				return;
			}
			dataset.Status = status;
			_context.Entry(dataset).State = EntityState.Modified;
			await _context.SaveChangesAsync();
		}

		public async Task<DatastoreViewModel> UpdateDatastore(DatastoreViewModel model)
		{
			try
			{
				// EF Core refuses to track two instances with the same key, so any tracked copy is
				// detached before the new instance from the model is attached.
				var local = _context.Set<DataSet>()
					.Local
					.FirstOrDefault(entry => entry.Id.Equals(model.Id));

				// check if local is not null 
				if (local != null)
				{
					// detach
					_context.Entry(local).State = EntityState.Detached;
				}

				var dataset = model.ToDataSet();
				// Marking the entity Modified writes every column from the model, including fields
				// the caller did not set.
				_context.Entry(dataset).State = EntityState.Modified;
				await _context.SaveChangesAsync();
			}
			catch (Exception ex)
			{
				Console.WriteLine("ex " + ex.Message);
				throw;
			}
			return model;
		}
		public void Dispose()
		{
			_context.Dispose();
		}
	}
}
