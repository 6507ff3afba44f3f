using System.Net.Http.Json;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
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
            var folder = _app.Dataset("PSG-0001", "PSG-0002", "NoRecording");
            using (var scope = _app.Host.Services.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IDatastoreService>().CreateDataSet(new[] { folder });
            }
            var dataset = (await _app.Client.GetFromJsonAsync<List<DatastoreViewModel>>("api/Datastore")).Single(m => m.FolderPath == folder);

            var response = await _app.Client.PostAsJsonAsync("api/Datastore/FolderSync/", new { id = dataset.Id, action = 1 });
            Assert.Equal("1", await response.Content.ReadAsStringAsync());

            dataset = await _app.Until(async () => (await _app.Client.GetFromJsonAsync<List<DatastoreViewModel>>("api/Datastore")).Single(m => m.FolderPath == folder), m => m.Status == 3);
            using var check = _app.Host.Services.CreateScope();
            var context = check.ServiceProvider.GetRequiredService<Context>();
            var records = await context.Records.Include(m => m.ParametersValues).Where(m => m.DatasetId == Guid.Parse(dataset.Id)).OrderBy(m => m.RecordUniqueName).ToListAsync();
            Assert.Equal(new[] { "NoRecording", "PSG-0001", "PSG-0002", "PSG-0002_2" }, records.Select(m => m.RecordUniqueName));
            Assert.Equal(600, records[0].ErrorStatus);
            Assert.All(records.Skip(1), m => Assert.NotEmpty(m.ParametersValues));
            Assert.Contains("NoRecording, Error: Directory does not contain recording files", dataset.ErrorMessage);
        }
    }
}
