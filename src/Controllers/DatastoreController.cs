/*
 * Exposes api/Datastore endpoints to list, sync, update and delete datastore entries, delegating
 * each to IDatastoreService and, for a full collection sync, also to IRecordService. Each action
 * catches any exception, logs its message, passes it to IElectronService.HandlingError and answers
 * with a neutral value (an empty list, -1, null or nothing) instead of an error status.
 */
using Microsoft.AspNetCore.Mvc;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DatastoreController : ControllerBase
    {
        private readonly IDatastoreService _datastoreService;
        private readonly IElectronService _electronService;
        private readonly IRecordService _recordService;
        public DatastoreController(IDatastoreService datastoreService, IElectronService electronService,IRecordService recordService)
        {
            _electronService = electronService;
            _datastoreService = datastoreService;
            _recordService = recordService;
        }
        // GET: api/Datastore
        [HttpGet]
        public async Task<List<DatastoreViewModel>> Get()
        {
            try
            {
                return await _datastoreService.GetAllDatastoreItems(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new List<DatastoreViewModel>();
            }
        }

        [HttpPost("FolderSync/")]
        public async Task<int> FolderSync([FromBody] SyncProcessModel model)
        {
            try
            {
                // A RunAllCollection request first calls SetAllRecordSync with false for the
                // collection id before FolderSync runs. new Guid throws FormatException for a
                // malformed id, which lands in the catch and yields -1.
                if (model.ProcessAction == Types.ProcessAction.RunAllCollection)
                {
                    await _recordService.SetAllRecordSync(new Guid(model.Id), false);
                }
                await _datastoreService.FolderSync(model);
                // The integer result is the only outcome the client sees: 1 after both service
                // calls complete, -1 if either threw.
                return 1;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return -1;
            }
        }

        [HttpPut]
        public async Task<DatastoreViewModel?> Put(DatastoreViewModel model)
        {
            try
            {
                return await _datastoreService.UpdateDatastore(model);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // Null on failure, which the nullable return type allows; callers must check for
                // it.
                return null;
            }
        }

        [HttpDelete("{id}")]
        public async Task Delete(string id)
        {
            try
            {
                await _datastoreService.Remove(id);
                return;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // Errors are swallowed, so a delete request completes normally whether or not
                // Remove succeeded.
                return;
            }
        }
    }
}
