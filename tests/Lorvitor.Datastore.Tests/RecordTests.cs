/*
 * Tests the api/Records and api/Export routes against one dataset of two sample recordings. It is
 * synced once and kept in a static field for all tests of the class. The scorer in each night file
 * is set to RecordTests, and every query filters on that scorer through Mine. Records from other
 * tests' datasets therefore never enter the counts or pages. Parameter ids are looked up by name
 * in the database, and expected values are written as the program formats them in the current
 * culture.
 */
using System.Net.Http.Json;
using ClosedXML.Excel;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Types;
using Lorvitor.Datastore.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static Lorvitor.Datastore.Types.UnitOptionType;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class RecordTests
    {
        /// <summary>
        /// Static because xUnit makes a new instance for each test; tests of one class do not run
        /// in parallel, so the first call fills it once.
        /// </summary>
        private static DatastoreViewModel _dataset;
        private readonly AppFixture _app;

        public RecordTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async Task Post_GivesOnePageOfFilteredSortedRecordsOfTheActiveDatasets()
        {
            var active = new[] { (await Synced()).Id };
            // Ticks of midnight starting the recording day; day - 1 and day + 1 are one tick
            // either side of it.
            var day = new DateTime(2023, 11, 4).Ticks;
            // Each case is a filter with the AHI values of the records it should keep, sorted as
            // text and space-joined. For example, "32.6 7.9" is in text order, and RangeXY takes
            // its two bounds as "low,high".
            var cases = new (string Name, UnitOptionType Type, string Value, string Ahi)[]
            {
                ("AHI", LessThanOrEqual, "9.3", "7.9 9.3"), ("AHI", GreaterThanOrEqual, "9.3", "32.6 9.3"), ("AHI", RangeXY, "8,10", "9.3"),
                ("Wake after Sleep Onset", TimespanBefore, "2000", "9.3"), ("Wake after Sleep Onset", TimeSpanAfter, "2000", "32.6 7.9"), ("Wake after Sleep Onset", TimespanRange, "1800,1900", "9.3"),
                ("RecordingStartDate", DateBefore, $"{day}", "32.6 7.9"), ("RecordingStartDate", DateAfter, $"{day - 1}", "9.3"), ("RecordingStartDate", DateRange, $"{day - 1},{day + 1}", "9.3"),
                ("SubjectNameUS", Contains, "Doe", "7.9 9.3"), ("SubjectNameUS", DoesNotContain, "Doe", "32.6"), ("SubjectNameUS", UnitOptionType.Equals, "John Smith", "32.6"),
                ("SubjectNameUS", StartsWith, "Jan", "7.9 9.3"), ("SubjectNameUS", EndsWith, "Smith", "32.6"),
            };
            foreach (var filter in cases)
            {
                // Headers drops duplicates, so for an AHI filter the columns are AHI and Scorer
                // only.
                var page = await Page(new { RecordHeaders = Headers("AHI", filter.Name, "Scorer"), Filters = new[] { Mine, new { Id = Id(filter.Name), UnitOptionType = filter.Type, filter.Value } }, Active = active, Rows = 10 });
                // Each page item is one record as a JSON object string.
                var ahi = string.Join(" ", page.Items.Select(m => (string)JObject.Parse(m)["AHI"]).Order());
                Assert.True(filter.Ahi == ahi, $"{filter} {ahi}");
            }

            // Sorted by AHI descending, the values are 32.6, 9.3, 7.9; one row from offset 1 gives
            // the 9.3 record.
            var sorted = await Page(new
            {
                RecordHeaders = Headers("SubjectNameUS", "SubjectWeight", "AHI", "Recording Duration", "Sleep Period Time", "Sleep Latency", "Lights Off", "SubjectDOB", "RecordingStartDate", "RecordingEndDate", "AnalysisDate", "Scorer"),
                Filters = new[] { Mine }, Active = active, Rows = 1, Offset = 1, SortColumn = new { Id = Id("AHI"), Desc = true },
            });

            // TotalRows counts all three matches, not just the row on the page.
            Assert.Equal(3, sorted.TotalRows);
            // Values come back in header order, as text; dates use the current culture's short
            // date.
            Assert.Equal(new[] { "Jane Doe", "72.5", "9.3", "08:11", "07:00", "00:14", "22:45", Day(1968, 3, 14), Day(2023, 11, 4), Day(2023, 11, 4), Day(2023, 11, 4), "RecordTests" },
                JObject.Parse(sorted.Items.Single()).Properties().Select(m => (string)m.Value));
            // With no active datasets nothing is returned, though the filter matches.
            Assert.Empty((await Page(new { RecordHeaders = Headers("Scorer"), Filters = new[] { Mine }, Active = Array.Empty<string>() })).Items);
        }

        [Fact]
        public async Task MinMax_GivesTheNumericRangeOfAParameterAndNothingForAnUnknownOne()
        {
            var records = await SyncTests.Records(_app, await Synced(), 3);
            var parameter = new Parameter { Name = "RecordTests Range", Type = 2 };
            using (var scope = _app.Host.Services.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<Context>();
                // Two values of a new number parameter on two of the records; SaveChangesAsync
                // gives the parameter its id.
                context.ParametersValues.AddRange(new ParametersValue { Parameter = parameter, RecordId = records[0].Id, Value = "9.5" }, new ParametersValue { Parameter = parameter, RecordId = records[1].Id, Value = "10" });
                await context.SaveChangesAsync();
            }

            var range = await _app.Client.GetFromJsonAsync<MinMaxViewModel>($"api/Records/minmax/{parameter.Id}");
            // No parameter has the largest int id, so the answer carries null for both bounds.
            var unknown = await _app.Client.GetFromJsonAsync<MinMaxViewModel>($"api/Records/minmax/{int.MaxValue}");

            // Min and max follow numeric order: as text "10" would sort before "9.5".
            Assert.Equal(("9.5", "10", parameter.Id), (range.Min, range.Max, range.Id));
            Assert.Equal((null, null), (unknown.Min, unknown.Max));
        }

        [Fact]
        public async Task Export_WritesSelectedColumnsToCsvAndAllParametersToXlsx()
        {
            var active = new[] { (await Synced()).Id };
            var csv = Path.Combine(_app.Work, $"{Guid.NewGuid()}.csv");
            var xlsx = Path.Combine(_app.Work, $"{Guid.NewGuid()}.xlsx");

            (await _app.Client.PostAsJsonAsync("api/Export", new
            {
                RecordHeaders = Headers("SubjectNameUS", "SubjectWeight", "Sleep Latency", "SubjectDOB", "RecordingTags"),
                Filters = new[] { new { Id = Id("SubjectNameUS"), UnitOptionType = UnitOptionType.Equals, Value = "John Smith" } },
                Active = active, OutputPath = csv, Type = 1, ExportReportType = 2,
            })).EnsureSuccessStatusCode();
            (await _app.Client.PostAsJsonAsync("api/Export", new
            {
                RecordHeaders = Headers("AHI"), Filters = new[] { new { Id = Id("AHI"), UnitOptionType = LessThanOrEqual, Value = "10" } },
                Active = active, OutputPath = xlsx, Type = 2, ExportReportType = 1,
            })).EnsureSuccessStatusCode();

            // ';' separates the columns; the number is formatted in the current culture, Sleep
            // Latency keeps seconds here, and the tag holding ';' is quoted.
            Assert.Equal(new[] { "SubjectNameUS;SubjectWeight;Sleep Latency;SubjectDOB;RecordingTags", $"John Smith;{72.5};00:14:00;{Day(1968, 3, 14)};\"PSG; diagnostic night\"" }, File.ReadAllLines(csv));
            using var workbook = new XLWorkbook(xlsx);
            var sheet = workbook.Worksheet("BelroNia");
            // Maps each header in row 1 to its column number, so the check does not depend on
            // column order.
            var columns = sheet.Row(1).CellsUsed().ToDictionary(m => m.GetString(), m => m.Address.ColumnNumber);
            // Rows 2 and 3 hold the two records with AHI up to 10, both Jane Doe; sorting makes
            // their row order irrelevant.
            Assert.Equal(new[] { ("Jane Doe", 7.9), ("Jane Doe", 9.3) }, new[] { 2, 3 }.Select(row => (sheet.Cell(row, columns["SubjectNameUS"]).GetString(), sheet.Cell(row, columns["AHI"]).GetDouble())).Order());
        }

        private async Task<DatastoreViewModel> Synced()
        {
            if (_dataset == null)
            {
                var folder = _app.Dataset("PSG-0001", "PSG-0002");
                foreach (var night in Directory.GetFiles(folder, "night*.txt", SearchOption.AllDirectories))
                {
                    // Replaces the scorer name in every night file with RecordTests, which Mine
                    // filters on.
                    File.WriteAllText(night, File.ReadAllText(night).Replace("M. Keller", "RecordTests"));
                }
                // Adds the folder as a dataset, syncs it and keeps the result for later tests.
                _dataset = await SyncTests.Sync(_app, await SyncTests.Add(_app, folder), 1, m => m.Status == 2);
                await SyncTests.Records(_app, _dataset, 3);
            }
            return _dataset;
        }

        // Only these recordings' scorer: pages are cut before the active datasets' records are picked.
        private object Mine => new { Id = Id("Scorer"), UnitOptionType = UnitOptionType.Equals, Value = "RecordTests" };

        private int Id(string name)
        {
            using var scope = _app.Host.Services.CreateScope();
            // Single throws if no parameter or more than one has this name.
            return scope.ServiceProvider.GetRequiredService<Context>().Parameters.Single(m => m.Name == name).Id;
        }

        private async Task<RecordViewModel> Page(object model)
        {
            return await (await _app.Client.PostAsJsonAsync("api/Records", model)).Content.ReadFromJsonAsync<RecordViewModel>();
        }

        /// <summary>
        /// Distinct keeps the first of repeated names, e.g. ("AHI", "AHI", "Scorer") gives two
        /// headers.
        /// </summary>
        private static object[] Headers(params string[] names) => names.Distinct().Select(m => new { Name = m }).ToArray();

        /// <summary>
        /// Short date in the current culture, as the program writes dates.
        /// </summary>
        private static string Day(int year, int month, int day) => new DateTime(year, month, day).ToString("d");
    }
}
