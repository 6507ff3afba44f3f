/*
 * Exercises the report API end to end through the fixture's HTTP client. Reports are saved with
 * POST, then read back through the listing, export and delete endpoints, and the Index fallback
 * page is checked. Each test adds a fresh Guid to its report names, so tests in the shared "app"
 * collection don't collide on each other's rows.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lorvitor.Datastore.Services;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class ReportTests
    {
        private readonly AppFixture _app;

        public ReportTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Posts the model and returns the report as the server answers it, so the caller gets the
        /// Id the server assigned.
        /// </summary>
        private async Task<ReportViewModel> Save(ReportViewModel model)
        {
            var response = await _app.Client.PostAsJsonAsync("api/Report", model);
            return await response.Content.ReadFromJsonAsync<ReportViewModel>();
        }

        [Fact]
        public async Task Get_ListsAllReports()
        {
            var saved = await Save(new ReportViewModel { Name = "report-get-" + Guid.NewGuid(), Data = "{\"a\":1}", IsActivated = true });
            // Single with the saved Id picks this test's row out of any others in the listing, and
            // fails if the row is missing or appears twice.
            var report = (await _app.Client.GetFromJsonAsync<List<ReportViewModel>>("api/Report")).Single(m => m.Id == saved.Id);
            Assert.Equal((saved.Name, "{\"a\":1}", (bool?)true), (report.Name, report.Data, report.IsActivated));
        }

        [Fact]
        public async Task Post_SavesOrUpdatesById()
        {
            var name = "report-post-" + Guid.NewGuid();
            var saved = await Save(new ReportViewModel { Name = name, Data = "one" });
            Assert.True(saved.Id > 0);
            // Sending an existing Id updates that row rather than adding one, which is why the
            // answer keeps the same Id.
            var updated = await Save(new ReportViewModel { Id = saved.Id, Name = name + "-b", Data = "two" });
            Assert.Equal((saved.Id, name + "-b", "two"), (updated.Id, updated.Name, updated.Data));
        }

        [Fact]
        public async Task ExportReport_GivesTheReportsAsJson()
        {
            var a = await Save(new ReportViewModel { Name = "report-export-a-" + Guid.NewGuid(), Data = "A" });
            var b = await Save(new ReportViewModel { Name = "report-export-b-" + Guid.NewGuid(), Data = "B" });
            // The list holds three ids with 987654 between the two saved ones. Only the two saved
            // Data values come back, in list order, so the id in the middle yields nothing.
            using var json = JsonDocument.Parse(await _app.Client.GetStringAsync($"api/Report/ExportReport/{a.Id},987654,{b.Id}"));
            Assert.Equal(new[] { "A", "B" }, json.RootElement.EnumerateArray().Select(m => m.GetProperty("Data").GetString()));
        }

        [Fact]
        public async Task Delete_RemovesTheReports()
        {
            var a = await Save(new ReportViewModel { Name = "report-delete-a-" + Guid.NewGuid(), Data = "A" });
            var b = await Save(new ReportViewModel { Name = "report-delete-b-" + Guid.NewGuid(), Data = "B" });
            var response = await _app.Client.DeleteAsync($"api/Report/{a.Id},{b.Id}");
            // The body is compared as the raw text "true", the JSON boolean the delete answers
            // with.
            Assert.Equal("true", await response.Content.ReadAsStringAsync());
            Assert.DoesNotContain(await _app.Client.GetFromJsonAsync<List<ReportViewModel>>("api/Report"), m => m.Id == a.Id || m.Id == b.Id);
        }

        [Fact]
        public async Task Index_RendersTheReportView()
        {
            // Index has no HTTP attribute, so under api/Report it answers the methods no other action takes.
            var response = await _app.Client.PutAsync("api/Report", null);
            var html = await response.Content.ReadAsStringAsync();
            // The page must carry its title and the script that fetches the report listing.
            Assert.Contains("<title>Reports</title>", html);
            Assert.Contains("fetch('/api/Report')", html);
        }
    }
}
