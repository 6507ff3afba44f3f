/*
 * Integration tests drive the running app's datastore endpoints over HTTP and check the results
 * both through the dataset list and directly in the database. Each test builds recording folders
 * from the fixture's samples, registers them through IDatastoreService, and posts a FolderSync
 * action. It then repeatedly reads the list or the records through app.Until until a condition
 * holds. In these tests Status 3 goes with a failed folder and Status 2 with a run where every
 * folder succeeded. Some outcomes reach only the shell window, so tests wait for its messages
 * through WaitForShell.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Record = Lorvitor.Datastore.Entities.Record;

namespace Lorvitor.Datastore.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, and they share one AppFixture, so
    /// registry edits and long syncs here cannot overlap other tests in the collection.
    /// </summary>
    [Collection("app")]
    public class SyncTests
    {
        private readonly AppFixture _app;

        public SyncTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async Task FolderSync_StoresEveryNightAndTheFailedFolder()
        {
            var folder = Folder(_app, "PSG-0001", "PSG-0002", "NoRecording");
            // This matches the suffix that Folder appends to every recording directory, so
            // expected unique names can be built from it.
            var name = "-" + Path.GetFileName(folder);
            // A label that only differs in case from a stored parameter's name: the night's other values are still stored.
            File.AppendAllText(Path.Combine(folder, "PSG-0001" + name, "night1.txt"), "ahi;1,0;\n");

            // Action 1 is posted, and the test waits until the dataset reports Status 3 with an
            // error message because the NoRecording folder fails.
            var dataset = await Sync(_app, await Add(_app, folder), 1, m => m.Status == 3 && m.ErrorMessage != null);

            // PSG-0002 yields two records, so four are expected, and only the three real nights
            // carry values.
            var records = await _app.Until(() => Records(_app, dataset, 0), m => m.Count == 4 && m.Count(r => r.ParametersValues.Count > 0) == 3);
            // The records come ordered by RecordUniqueName, and the second night of a folder gets
            // the "_2" suffix.
            Assert.Equal(new[] { "NoRecording" + name, "PSG-0001" + name, "PSG-0002" + name, "PSG-0002" + name + "_2" }, records.Select(m => m.RecordUniqueName));
            Assert.Equal(600, records[0].ErrorStatus);
            // Times are stored as DateTime tick counts in string form, so the expected dates are
            // converted the same way before comparing.
            Assert.Equal(new[] { new DateTime(2023, 11, 3, 22, 41, 0), new DateTime(2023, 11, 4, 6, 52, 0), new DateTime(2023, 11, 4, 9, 15, 0) }.Select(m => m.Ticks.ToString()),
                new[] { "RecordingStartTime", "RecordingEndTime", "AnalysisTime" }.Select(n => records[1].ParametersValues.Single(v => v.Parameter.Name == n).Value));
            Assert.Contains("Directory does not contain recording files", dataset.ErrorMessage);
        }

        [Fact]
        public async Task Get_ListsCountsErrorsAndFoldersThatAreGone()
        {
            var folder = Folder(_app, "PSG-0002", "NoRecording");
            var gone = Folder(_app, "PSG-0001");
            var dataset = await Add(_app, folder);
            // Before any sync, both folders count as new, so NewCount equals Count and nothing is
            // done or failed.
            Assert.Equal((2, 0, 0, 2, false), (dataset.Count, dataset.Done, dataset.Failed, dataset.NewCount, dataset.IsFolderDeleted));
            await Add(_app, gone);
            // The folder is removed after it was registered, so the list must flag it as deleted
            // rather than drop it.
            Directory.Delete(gone, true);

            // Only the first dataset is synced, so the deleted folder's dataset keeps zero counts.
            dataset = await Sync(_app, dataset, 1, m => m.Status == 3 && m.Done == 2);

            // One of the two folders has no recording, so Done 2 splits into Success 1 and Failed
            // 1.
            Assert.Equal((2, 2, 1, 2, 1), (dataset.Count, dataset.Done, dataset.Failed, dataset.NewCount, dataset.Success));
            Assert.Equal($"NoRecording-{Path.GetFileName(folder)}, Error: Directory does not contain recording files", dataset.ErrorMessage);
            var goneSet = await Find(_app, gone);
            Assert.Equal((true, 0, 0), (goneSet.IsFolderDeleted, goneSet.Count, goneSet.Done));
        }

        [Fact]
        public async Task FolderSync_RunPartOfCollectionRunsOnlyUnsyncedRecords()
        {
            var folder = Folder(_app, "PSG-0001");
            // A first full run (action 1) stores PSG-0001 so that its record can be compared after
            // the partial run.
            var dataset = await Sync(_app, await Add(_app, folder), 1, m => m.Status == 2 && m.Done == 1);
            var first = (await Records(_app, dataset, 1)).Single();
            // A second folder's recording is moved into this dataset after the first sync, so only
            // it is unsynced.
            Directory.Move(Directory.GetDirectories(Folder(_app, "PSG-0002")).Single(), Path.Combine(folder, "PSG-0002-new"));

            await Sync(_app, dataset, 2, m => m.Done == 2);

            var records = await Records(_app, dataset, 3);
            Assert.Equal(new[] { first.RecordUniqueName, "PSG-0002-new", "PSG-0002-new_2" }, records.Select(m => m.RecordUniqueName));
            // Action 2 leaves the already synced record untouched: same Id and same LastUpdated.
            Assert.Equal((first.Id, first.LastUpdated), (records[0].Id, records[0].LastUpdated));
        }

        [Fact]
        public async Task FolderSync_RunAllAgainKeepsEachNightsValues()
        {
            var dataset = await Sync(_app, await Add(_app, Folder(_app, "PSG-0002")), 1, m => m.Status == 2);
            using (var scope = _app.Host.Services.CreateScope())
            {
                await Records(_app, dataset, 2);
                var context = scope.ServiceProvider.GetRequiredService<Context>();
                // Every stored value of the dataset is set to "0", so a rerun that restores them
                // can be told apart from one that skipped them.
                await context.ParametersValues.Where(m => m.Record.DatasetId == Guid.Parse(dataset.Id)).ForEachAsync(m => m.Value = "0");
                await context.SaveChangesAsync();
            }

            await Sync(_app, dataset, 1, m => m.Status == 2);

            // The wait ends only once no AHI value is "0" any more, showing that action 1
            // recomputed both nights.
            var ahi = await _app.Until(async () => (await Records(_app, dataset, 2)).Select(m => m.ParametersValues.Single(v => v.Parameter.Name == "AHI").Value).ToArray(), m => !m.Contains("0"));
            Assert.Equal(new[] { "7.9", "9.3" }, ahi);
        }

        [Fact]
        public async Task FolderSync_AnyOtherActionStopsARunningSync()
        {
            var folder = _app.Dataset();
            // Twenty copies of one night make the sync long enough to be interrupted before it
            // finishes.
            for (var i = 0; i < 20; i++)
            {
                File.Copy(Path.Combine(_app.Samples, "PSG-0001", "night1.txt"), Path.Combine(Directory.CreateDirectory(Path.Combine(folder, $"Stop-{i}")).FullName, "night1.txt"));
            }
            var dataset = await Add(_app, folder);
            await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 1 });
            // The stop request is sent only after the shell reports that processing has started.
            _app.WaitForShell($"process-change to window 1: {{\"paranetId\":\"{dataset.Id}\",\"isProcess\":true");

            var response = await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 0 });

            Assert.Equal("1", await response.Content.ReadAsStringAsync());
            _app.WaitForShell($"process-change to window 1: {{\"paranetId\":\"{dataset.Id}\",\"isProcess\":false,\"recordId\":null,\"process\":4}}");
            // The delay lets work still in flight settle before counting, so the range check sees
            // the final state.
            await Task.Delay(2000);
            // At least one record but fewer than all twenty shows the run stopped partway.
            Assert.InRange((await Records(_app, dataset, 0)).Count, 1, 19);
        }

        [Fact]
        public async Task FolderSync_AToolThatCannotStartOrIsGoneFailsAndTheNextSyncRuns()
        {
            var registry = Path.Combine(_app.Work, "registry.reg");
            var installed = File.ReadAllText(registry);
            var broken = Directory.CreateTempSubdirectory("broken-").FullName;
            // An empty file in place of the tool gives an executable that cannot start.
            File.WriteAllText(Path.Combine(broken, "LorvitorCmd.exe"), "");
            var dataset = await Add(_app, Folder(_app, "PSG-0001"));
            try
            {
                // InstallLocation in the fixture's registry file is pointed at the broken folder
                // for the first failure.
                File.WriteAllText(registry, Regex.Replace(installed, "\"InstallLocation\"=\".*\"", $"\"InstallLocation\"=\"{broken}\""));
                dataset = await Sync(_app, dataset, 1, m => m.Status == 3 && m.Failed == 1);
                Assert.EndsWith(", Error: No information", dataset.ErrorMessage);

                // A location that does not exist produces a registry error in the shell instead of
                // a failed record.
                File.WriteAllText(registry, Regex.Replace(installed, "\"InstallLocation\"=\".*\"", "\"InstallLocation\"=\"/gone\""));
                await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 1 });
                _app.WaitForShell("One or more errors occurred. (Key nout found in registry");
            }
            finally
            {
                // The installed registry text is restored even when an assertion throws, so later
                // syncs find the working tool.
                File.WriteAllText(registry, installed);
            }

            // A sync after both failures succeeds, which shows the earlier errors did not block
            // new runs.
            dataset = await Sync(_app, dataset, 1, m => m.Status == 2 && m.Done == 1);
            Assert.Equal((1, 0), (dataset.Success, dataset.Failed));
        }

        [Fact]
        public async Task Put_RenamesAndDeactivatesADataset()
        {
            var dataset = await Sync(_app, await Add(_app, Folder(_app, "PSG-0001")), 1, m => m.Status == 2 && m.Done == 1);
            dataset.Name = "Renamed by SyncTests";
            dataset.Active = false;

            (await _app.Client.PutAsJsonAsync("api/Datastore", dataset)).EnsureSuccessStatusCode();

            var stored = await Find(_app, dataset.FolderPath);
            Assert.Equal(("Renamed by SyncTests", false, 1, 1, 2), (stored.Name, stored.Active, stored.Success, stored.Done, stored.Status));

            // A dataset removed meanwhile: the user sees the error, the window gets no model.
            dataset.Id = Guid.NewGuid().ToString();
            // An Id that matches no stored dataset still returns 204, and the failure appears only
            // as a shell message.
            Assert.Equal(System.Net.HttpStatusCode.NoContent, (await _app.Client.PutAsJsonAsync("api/Datastore", dataset)).StatusCode);
            _app.WaitForShell("expected to affect 1 row(s), but actually affected 0 row(s)");
        }

        [Fact]
        public async Task Delete_RemovesADatasetAndAnUnknownIdShowsAnError()
        {
            var dataset = await Add(_app, _app.Dataset("PSG-0001"));

            (await _app.Client.DeleteAsync($"api/Datastore/{dataset.Id}")).EnsureSuccessStatusCode();
            Assert.Null(await Find(_app, dataset.FolderPath));

            (await _app.Client.DeleteAsync($"api/Datastore/{Guid.NewGuid()}")).EnsureSuccessStatusCode();
            // Deleting an unknown Id returns a success status, and the error shows in the shell's
            // error box.
            _app.WaitForShell("error box \"Error occur\": \"Parameter not found\"");
        }

        // Recordings renamed after their folder: the dataset list counts records by name across datasets.
        internal static string Folder(AppFixture app, params string[] recordings)
        {
            // The fixture builds a dataset folder containing one directory per named sample
            // recording.
            var folder = app.Dataset(recordings);
            foreach (var recording in Directory.GetDirectories(folder))
            {
                // Appending the dataset folder's name makes each recording name unique across
                // tests that reuse the same samples.
                Directory.Move(recording, $"{recording}-{Path.GetFileName(folder)}");
            }
            return folder;
        }

        internal static async Task<DatastoreViewModel> Add(AppFixture app, string folder)
        {
            using (var scope = app.Host.Services.CreateScope())
            {
                // The service is resolved from its own scope, which is disposed once the dataset
                // is created.
                await scope.ServiceProvider.GetRequiredService<IDatastoreService>().CreateDataSet(new[] { folder });
            }
            return await Find(app, folder);
        }

        internal static async Task<DatastoreViewModel> Find(AppFixture app, string folder)
        {
            // SingleOrDefault gives null when no dataset has this folder path and throws if more
            // than one has it.
            return (await app.Client.GetFromJsonAsync<List<DatastoreViewModel>>("api/Datastore")).SingleOrDefault(m => m.FolderPath == folder);
        }

        internal static async Task<DatastoreViewModel> Sync(AppFixture app, DatastoreViewModel dataset, int action, Func<DatastoreViewModel, bool> done)
        {
            // The body carries the dataset Id and the action code the test passed in.
            var response = await app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action });
            // A body of "1" is the reply every test here expects when a sync request is accepted.
            Assert.Equal("1", await response.Content.ReadAsStringAsync());
            // The dataset list is read again through app.Until, with done as the condition for the
            // returned model.
            return await app.Until(() => Find(app, dataset.FolderPath), done);
        }

        // The dataset's records with their values, once `count` of them have values (0: as they are).
        internal static Task<List<Record>> Records(AppFixture app, DatastoreViewModel dataset, int count)
        {
            return app.Until(async () =>
            {
                // A fresh scope, and with it a fresh Context, on each attempt means values changed
                // by the app are read anew.
                using var scope = app.Host.Services.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<Context>().Records.Include(m => m.ParametersValues).ThenInclude(m => m.Parameter)
                    .Where(m => m.DatasetId == Guid.Parse(dataset.Id)).OrderBy(m => m.RecordUniqueName).ToListAsync();
            }, m => count == 0 || m.Count == count && m.All(r => r.ParametersValues.Count > 0));
        }
    }
}
