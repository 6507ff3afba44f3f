/*
 * Tests the api/Parameter routes. Each test seeds its own selected parameter straight through the
 * host's Context, under a name no other test uses, so tests see only their own rows. Changes are
 * checked by reading the database in a fresh scope or by waiting for the error text the shell
 * prints. The Noxturnal update test edits the default night file the fixture copied and puts it
 * back. It also starts a sync through SyncTests to show the update is refused while one runs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class ParameterTests
    {
        private readonly AppFixture _app;

        public ParameterTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async Task GetDefaultParameters_ListsTheStoredParameters()
        {
            var selected = await Selected("ParameterTests Listed");

            var listed = (await Parameters()).Single(m => m.Name == "ParameterTests Listed");

            // After SaveChanges, ParameterId holds the id given to the new Parameter, and the
            // listing answers that id with type 2.
            Assert.Equal((selected.ParameterId, 2), (listed.Id, listed.Type));
        }

        [Fact]
        public async Task UpdateDefaultParametersFromNoxturnal_StoresTheReportedParametersWithTheirTypes()
        {
            // The copy the fixture placed under XDG_CONFIG_HOME.
            var night = Path.Combine(_app.Work, "config", "Lorvitor Medical", "BelroNia", "default_data", "parameter-list", "night1.txt");
            var original = File.ReadAllText(night);
            try
            {
                // Four "name;value;" lines whose values read as number, text, duration and date.
                File.AppendAllText(night, "Reported Number;1,5;\nReported Text;abc;\nReported Duration;1h 5m;\nReported Date;01-02-2020;\n");

                (await _app.Client.GetAsync("api/Parameter/UpdateDefaultParametersFromNoxturnal")).EnsureSuccessStatusCode();

                // The GET can return before the values are stored, so this polls until all four
                // appear. Ordered by type they give text 1, number 2, duration 3 and date 4.
                var reported = await _app.Until(async () => (await Parameters()).Where(m => m.Name.StartsWith("Reported ")).OrderBy(m => m.Type).Select(m => (m.Name, m.Type)).ToList(), m => m.Count == 4);
                Assert.Equal(new[] { ("Reported Text", 1), ("Reported Number", 2), ("Reported Duration", 3), ("Reported Date", 4) }, reported);
            }
            finally
            {
                // Put back even when the checks fail, since other tests read the same file.
                File.WriteAllText(night, original);
            }

            // While a sync runs the update cannot start: the user sees why.
            var folder = _app.Dataset();
            // Ten copies of one sample night give the sync ten recordings to work on.
            for (var i = 0; i < 10; i++)
            {
                File.Copy(Path.Combine(_app.Samples, "PSG-0001", "night1.txt"), Path.Combine(Directory.CreateDirectory(Path.Combine(folder, $"Busy-{i}")).FullName, "night1.txt"));
            }
            var dataset = await SyncTests.Add(_app, folder);
            // action 1 starts the sync; the update is asked for only after the shell reports
            // isProcess true for this dataset.
            await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 1 });
            // The expected text must match the shell's JSON exactly, key spelling and order
            // included.
            _app.WaitForShell($"process-change to window 1: {{\"paranetId\":\"{dataset.Id}\",\"isProcess\":true");
            (await _app.Client.GetAsync("api/Parameter/UpdateDefaultParametersFromNoxturnal")).EnsureSuccessStatusCode();
            // The GET itself succeeds; the refusal shows only as this error box.
            _app.WaitForShell("error box \"Error occur\": \"Could not get parameters\"");
            // action 0 is followed by the shell printing isProcess false with a null recordId, so
            // no sync is left running for later tests.
            await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 0 });
            _app.WaitForShell($"process-change to window 1: {{\"paranetId\":\"{dataset.Id}\",\"isProcess\":false,\"recordId\":null,\"process\":4}}");
        }

        [Fact]
        public async Task ExportParameterConfig_GivesAllParametersAsJson()
        {
            var selected = await Selected("ParameterTests Exported");

            // A JSON array with Name, Id and Type on each element.
            var json = JsonDocument.Parse(await _app.Client.GetStringAsync("api/Parameter/exportparameterconfig/"));

            var exported = json.RootElement.EnumerateArray().Single(m => m.GetProperty("Name").GetString() == "ParameterTests Exported");
            Assert.Equal((selected.ParameterId, 2), (exported.GetProperty("Id").GetInt32(), exported.GetProperty("Type").GetInt32()));
        }

        [Fact]
        public async Task Put_UpdatesTheOrderAndIdentifierOfASelectedParameter()
        {
            var selected = await Selected("ParameterTests Put");

            // Sends the same id, name and ParameterId with a new Order and IsIdentifier.
            var response = await _app.Client.PutAsJsonAsync("api/Parameter", new { selected.Id, selected.Name, Order = 7, IsIdentifier = true, selected.ParameterId });

            response.EnsureSuccessStatusCode();
            // A fresh scope and context, so the value comes from the database and not from a
            // tracked entity.
            var stored = await Find(selected.Id);
            Assert.Equal((7, true), (stored.Order, stored.IsIdentifier));
        }

        [Fact]
        public async Task Delete_RemovesASelectedParameterAndAnUnknownIdShowsAnError()
        {
            var selected = await Selected("ParameterTests Deleted");

            (await _app.Client.DeleteAsync($"api/Parameter/{selected.Id}")).EnsureSuccessStatusCode();
            Assert.Null(await Find(selected.Id));

            (await _app.Client.DeleteAsync($"api/Parameter/{selected.Id}")).EnsureSuccessStatusCode();
            _app.WaitForShell("error box \"Error occur\": \"Parameter not found\"");
        }

        // A number parameter chosen as a column (no route of the program stores one).
        private async Task<SelectedParameter> Selected(string name)
        {
            using var scope = _app.Host.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<Context>();
            // Adding the SelectedParameter also inserts its new Parameter; SaveChangesAsync fills
            // both ids.
            var selected = new SelectedParameter { Name = name, Order = 1, IsIdentifier = false, Parameter = new Parameter { Name = name, Type = 2 } };
            context.SelectedParameters.Add(selected);
            await context.SaveChangesAsync();
            return selected;
        }

        private Task<List<ParameterViewModel>> Parameters() => _app.Client.GetFromJsonAsync<List<ParameterViewModel>>("api/Parameter/GetDefaultParameters/");

        private async Task<SelectedParameter> Find(int id)
        {
            using var scope = _app.Host.Services.CreateScope();
            // Null once the row has been deleted.
            return await scope.ServiceProvider.GetRequiredService<Context>().SelectedParameters.SingleOrDefaultAsync(m => m.Id == id);
        }
    }
}
