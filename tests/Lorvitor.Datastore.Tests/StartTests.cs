/*
 * Checks what the app does at start and during its automatic scan. At start that means the
 * database migration with its seeded preset, plus the windows, IPC channels, menu and notification
 * the shell printed. The scan test syncs the active datasets, then exits. It changes shared state,
 * the other datasets' Active flag and a private exit flag on RecordLogic, and restores both in a
 * finally block for the rest of the "app" collection.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture _app;

        public StartTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async Task Start_MigratesTheDatabaseOnceAndClearsTheFlag()
        {
            // UpdateDatabase reads false after start, meaning the migration ran and the flag was
            // cleared.
            Assert.Equal("false", _app.Setting<string>("UpdateDatabase"));
            using var connection = new SqlConnection(_app.ConnectionString("BelroNia", "sa", AppFixture.AdminPassword));
            await connection.OpenAsync();
            using var command = new SqlCommand("SELECT COUNT(*) FROM __EFMigrationsHistory", connection);
            // Two rows in the history table mean both migrations were applied, each once.
            Assert.Equal(2, (int)await command.ExecuteScalarAsync());
            command.CommandText = "SELECT Data FROM Presets WHERE Id = 1";
            // The seeded preset 1 holds 18 parameters, counted by the ParameterName keys in its
            // JSON data.
            Assert.Equal(18, Regex.Matches((string)await command.ExecuteScalarAsync(), "ParameterName").Count);

            // The model, seed data included, is the one the migrations end with: no pending changes.
            using var scope = _app.Host.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<Context>();
            // Turns the migrations' model snapshot into a finalized runtime model, so the differ
            // can compare it with the model the context uses.
            var snapshot = context.GetService<IModelRuntimeInitializer>().Initialize(((IMutableModel)context.GetService<IMigrationsAssembly>().ModelSnapshot.Model).FinalizeModel());
            // HasDifferences false means the current model, seed data included, would need no new
            // migration.
            Assert.False(context.GetService<IMigrationsModelDiffer>().HasDifferences(snapshot.GetRelationalModel(), context.GetService<IDesignTimeModel>().Model.GetRelationalModel()));
        }

        [Fact]
        public void Start_OpensTheMainWindowTheProcessCheckAndTheMenu()
        {
            foreach (var channel in new[] { "export", "select-directory", "save-dialog", "update-parameters-from-noxturnal" })
            {
                // Each channel must appear in the shell's line listing the registered IPC
                // channels.
                Assert.Contains("ipc channels registered:", _app.ShellPrinted(channel));
            }
            _app.ShellPrinted("window 1 title \"BelroNia\"");
            _app.ShellPrinted("window 1 shown");
            _app.ShellPrinted("window 1 maximized");
            // The process-check window opens frameless at start.
            Assert.Contains("frameless", _app.ShellPrinted("/window/processcheck title"));
            Assert.EndsWith("menu set: File [Reload (CmdOrCtrl+R), Process Check, Quit] | Help [About, Documentation]", _app.ShellPrinted("menu set:"));
            // The notification ends with a scan time and a count of new studies, in the same form
            // as the LastAutomaticScanning setting checked below.
            Assert.EndsWith("occurring on 12/01/2026 01:00:00 AM with 2 new studies\"", _app.ShellPrinted("notification \"Automated Scan Complete\""));
        }

        [Fact]
        public async Task AutomaticScan_SyncsTheActiveDatasetsThenExitsAndNotesTheScan()
        {
            // Two datasets, scanned in this order; the failed recording of the first is retried.
            var root = Directory.CreateTempSubdirectory("scan-").FullName;
            // Each dataset folder is moved under one fresh root as 0 and 1, and the list keeps the
            // new paths.
            var folders = new[] { _app.Dataset("NoRecording", "PSG-0001"), _app.Dataset("PSG-0002") }.Select((m, i) => { Directory.Move(m, Path.Combine(root, $"{i}")); return Path.Combine(root, $"{i}"); }).ToList();
            using var scope = _app.Host.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDatastoreService>().CreateDataSet(folders.ToArray());
            var context = scope.ServiceProvider.GetRequiredService<Context>();
            // The ids of this test's datasets, looked up by their folder paths.
            var mine = context.DataSets.Where(m => folders.Contains(m.FolderPath)).Select(m => m.Id).ToList();
            // Only this test's datasets are active in the scan; the others are switched back on after it.
            var others = context.DataSets.Where(m => m.Active && !mine.Contains(m.Id)).ToList();
            // The other active datasets are switched off and saved before the scan starts.
            others.ForEach(m => m.Active = false);
            await context.SaveChangesAsync();
            // The old value lets Until detect when the scan writes a new one.
            var before = _app.Setting<string>("LastAutomaticScanning");
            try
            {
                // The scan runs its sync and exits afterwards, so the test waits for the setting
                // to change and for the exit line.
                await scope.ServiceProvider.GetRequiredService<IAutomaticScanService>().SyncAllDatastoreAndExit();
                var last = await _app.Until(() => Task.FromResult(_app.Setting<string>("LastAutomaticScanning")), m => m != before);
                _app.WaitForShell("app exit 0");
                // The setting records the scan time followed by the number of new studies.
                Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d [AP]M with \d+ new studies$", last);
                // The count has to include at least this test's three recordings that sync without
                // error.
                Assert.True(int.Parse(Regex.Match(last, @"(\d+) new").Groups[1].Value) >= 3, last);
                var records = context.Records.Where(m => mine.Contains(m.DatasetId)).OrderBy(m => m.RecordUniqueName).ToList();
                Assert.Equal(new[] { "NoRecording", "PSG-0001", "PSG-0002", "PSG-0002_2" }, records.Select(m => m.RecordUniqueName));
                // The failed recording keeps error status 600 and is still marked as synced, like
                // every other record.
                Assert.Equal(600, records[0].ErrorStatus);
                Assert.All(records, m => Assert.True(m.IsSynced));
            }
            finally
            {
                // ExitWhenFinished stays set on the singleton; cleared so that later syncs of other tests don't exit.
                typeof(RecordLogic).GetField("_isExitWhenFinished", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_app.Host.Services.GetRequiredService<IRecordLogic>(), false);
                // The other datasets are switched back on, even when an assert fails.
                others.ForEach(m => m.Active = true);
                await context.SaveChangesAsync();
            }
        }
    }
}
