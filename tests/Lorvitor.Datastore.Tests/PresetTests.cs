/*
 * Tests the api/Preset routes over HTTP. Every test saves its own preset through Save, under a
 * name made unique with a Guid, and checks what the listing, single-preset, stored-data, export
 * and delete routes answer for it. Save needs the AHI parameter in the database, so it loads the
 * default parameters the first time it runs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class PresetTests
    {
        private readonly AppFixture _app;

        /// <summary>
        /// PresetViewModel as the client reads it (the view model itself has no empty constructor).
        /// </summary>
        private record PresetDto(int Id, string Name, DateTime LastUpdated, List<PresetsHeader> Headers, List<FilterModel> Filters);

        public PresetTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Saves a preset through POST api/Preset with a filter on AHI, loading the default
        /// parameters first if no earlier test has; returns the id the program answers.
        /// </summary>
        private async Task<int> Save(string name, string parameter = "AHI")
        {
            using (var scope = _app.Host.Services.CreateScope())
            {
                // A fresh scope only for this check and load; it is disposed before the HTTP call.
                if (!scope.ServiceProvider.GetRequiredService<Context>().Parameters.Any(m => m.Name == "AHI"))
                {
                    // Runs the load on a thread-pool thread and waits for it to finish before
                    // posting.
                    await Task.Run(() => scope.ServiceProvider.GetRequiredService<IParameterService>().ParametersFromNoxturnalToDatabase());
                }
            }
            // One header for the given parameter with a single filter of value "5". Only
            // ParameterName changes between calls, so a second save can be told apart by its
            // header.
            var data = new[] { new { ParameterName = parameter, FilterType = 3, IsIdentifier = true, FilterModels = new[] { new { UnitOptionType = 2, Value = "5", Id = 0 } } } };
            var response = await _app.Client.PostAsJsonAsync("api/Preset", new { name, data });
            // The answer body is the preset id as plain text; int.Parse throws on anything else.
            return int.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Get_ListsPresetsWithHeadersAndFilters()
        {
            var id = await Save("preset-get-" + Guid.NewGuid());
            var presets = await _app.Client.GetFromJsonAsync<List<PresetDto>>("api/Preset");
            // A preset named "default" with headers exists next to the saved ones.
            Assert.Contains(presets, m => m.Name == "default" && m.Headers.Count > 0);
            var mine = presets.Single(m => m.Id == id);
            Assert.Equal("AHI", Assert.Single(mine.Headers).ParameterName);
            Assert.Equal("5", Assert.Single(mine.Filters).Value);
        }

        [Fact]
        public async Task GetById_AndPresetData_GiveOnePreset()
        {
            var id = await Save("preset-one-" + Guid.NewGuid());
            var model = await _app.Client.GetFromJsonAsync<PresetDto>($"api/Preset/{id}");
            // True because Save sends IsIdentifier true for its only header.
            Assert.True(model.Headers.Single().IsIdentifier);
            var stored = await _app.Client.GetFromJsonAsync<Preset>($"api/Preset/presetData/{id}");
            // presetData answers the stored entity, whose Data is the saved JSON text.
            Assert.Contains("\"ParameterName\":\"AHI\"", stored.Data);

            // An unknown id answers with no content and shows the error.
            var missing = await _app.Client.GetAsync("api/Preset/987654");
            Assert.Equal(System.Net.HttpStatusCode.NoContent, missing.StatusCode);
            _app.WaitForShell("No Parameter found for selected Preset");
        }

        [Fact]
        public async Task Post_SavesOrUpdatesByName()
        {
            var name = "preset-post-" + Guid.NewGuid();
            var id = await Save(name);
            // LastUpdated must fall within the last hour of local time.
            Assert.True((await _app.Client.GetFromJsonAsync<PresetDto>($"api/Preset/{id}")).LastUpdated > DateTime.Now.AddHours(-1));
            // Saving under the same name answers the same id.
            Assert.Equal(id, await Save(name, "ODI"));
            var preset = (await _app.Client.GetFromJsonAsync<List<PresetDto>>("api/Preset")).Single(m => m.Name == name);
            // The second save replaced the header instead of adding one.
            Assert.Equal("ODI", preset.Headers.Single().ParameterName);
        }

        [Fact]
        public async Task ExportPreset_WritesThePresetOverALongerFile()
        {
            var name = "preset-export-" + Guid.NewGuid();
            var id = await Save(name);
            var file = Path.Combine(_app.Work, name + ".belronia");
            // 5000 characters, longer than the preset JSON. If the export left any of them at the
            // end, JsonDocument.Parse below would fail on the trailing text.
            File.WriteAllText(file, new string('x', 5000));
            var response = await _app.Client.PostAsJsonAsync("api/Preset/ExportPreset", new { path = file, id });
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            Assert.Equal(name, json.RootElement.GetProperty("Name").GetString());
            Assert.Contains("AHI", json.RootElement.GetProperty("Data").GetString());
        }

        [Fact]
        public async Task Delete_RemovesThePresetOnce()
        {
            var id = await Save("preset-delete-" + Guid.NewGuid());
            var first = await _app.Client.DeleteAsync($"api/Preset/{id}");
            // The body is "true" for the first delete and "false" for the second.
            Assert.Equal("true", await first.Content.ReadAsStringAsync());
            var again = await _app.Client.DeleteAsync($"api/Preset/{id}");
            Assert.Equal("false", await again.Content.ReadAsStringAsync());
            Assert.DoesNotContain(await _app.Client.GetFromJsonAsync<List<PresetDto>>("api/Preset"), m => m.Id == id);
        }
    }
}
