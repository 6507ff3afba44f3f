/*
 * Unit tests of the rules beneath sync, filtering and export: converting raw parameter values,
 * mapping the analysis tool's messages to status codes, building SQL filters, comparing versions,
 * tracking record progress in RecordManager and writing CSV. Each test builds its objects
 * directly. Only the record and CSV tests touch the disk, through temporary folders and files.
 */
using System.Data;
using System.Text;
using Lorvitor.Datastore.DBHelper;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Extensions;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.Types;
using Lorvitor.Datastore.ViewModels;
using Xunit;
using DataSet = Lorvitor.Datastore.Entities.DataSet;
using Record = Lorvitor.Datastore.Entities.Record;

namespace Lorvitor.Datastore.Tests
{
    /// <summary>
    /// The rules the sync, filter and export jobs rest on, without a database.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The cases cover a comma decimal with a trailing space becoming a point, and text kept as
        /// it is. Time spans become seconds: 2h is 2 × 3600 = 7200, 2h 30m is 7200 + 1800 = 9000,
        /// and 25:30 is 25 × 3600 + 30 × 60 = 91800 even past a day. Three date spellings give one
        /// tick count, and an empty string gives a null value of type NONE.
        /// </summary>
        [Theory]
        [InlineData("1,5 ", "1.5", UnitType.NUMBER)]
        [InlineData("Patient A", "Patient A", UnitType.STRING)]
        [InlineData("2h", "7200", UnitType.TIMESPAN)]
        [InlineData("45m", "2700", UnitType.TIMESPAN)]
        [InlineData("2h 30m", "9000", UnitType.TIMESPAN)]
        [InlineData("12:30", "45000", UnitType.TIMESPAN)]
        [InlineData("25:30", "91800", UnitType.TIMESPAN)]
        [InlineData("1.2.2020", "637161120000000000", UnitType.DATETIME)]
        [InlineData("02/01/2020", "637161120000000000", UnitType.DATETIME)]
        [InlineData("01-02-2020", "637161120000000000", UnitType.DATETIME)]
        [InlineData("", null, UnitType.NONE)]
        public void ConvertToUnitFromRaw_ConvertsEachKind(string raw, string value, UnitType type)
        {
            // The first constructor argument is passed as null, so these cases run the conversion
            // with only the parser.
            var logic = new ParameterValueLogic(null, new ParameterTypeParser());

            var result = logic.ConvertToUnitFromRaw(raw);

            Assert.Equal(value, result.Value);
            Assert.Equal(type, result.Type);
        }

        /// <summary>
        /// A task name followed by |Fail gives 600 and by |Time Out gives 601. A bare Time Out
        /// gives 6010, the null reference error text gives 602, and anything else falls through to
        /// 603.
        /// </summary>
        [Theory]
        [InlineData("Task: Open Recording (x)|Fail", 600)]
        [InlineData("Task: Open Recording|Time Out", 601)]
        [InlineData("Time Out", 6010)]
        [InlineData("Error: Code=0, Comment=Object reference not set to an instance of an object.,", 602)]
        [InlineData("something else", 603)]
        public void GetErrorCodeFromMessage_MapsToolOutput(string message, int code)
        {
            Assert.Equal(code, new ErrorMessage2StatusCode().GetErrorCodeFromMessage(message));
        }

        [Fact]
        public void ConvertListOfErrorMessage_NamesEachRecord()
        {
            var text = new ErrorMessage2StatusCode().ConvertListOfErrorMessage(new List<ErrorMessageModel>
            {
                new ErrorMessageModel { Id = "rec1", Message = "Task: Open Recording|Fail" },
                new ErrorMessageModel { Id = "rec2", Message = null },
            });

            // Each record gets one line ending in CRLF. A null message is written as "has error
            // null" instead of a status code.
            Assert.Equal("Record: rec1 has Error Status 600\r\nRecord: rec2 has error null\r\n", text);
        }

        [Fact]
        public void FilterBuilder_WritesEachFilterOfSelectedParameters()
        {
            // Parameter Ids 1 to 14 match the filter Ids built next: each UnitOptionType value
            // gets Id i + 1 in declaration order.
            var parameters = Enumerable.Range(1, 14).Select(i => new ParameterViewModel { Id = i }).ToList();
            // Range kinds get "1,2", which the builder splits into BETWEEN bounds. Every other
            // kind gets O'k, whose quote has to come out doubled as O''k in the SQL.
            var filters = Enum.GetValues<UnitOptionType>().Select((t, i) => new FilterModel { Id = i + 1, UnitOptionType = t, Value = t.ToString().Contains("Range") ? "1,2" : "O'k" }).ToList();
            // Id 99 matches no parameter, and the expected string has no term for it.
            filters.Add(new FilterModel { Id = 99, UnitOptionType = UnitOptionType.Equals, Value = "x" });
            var builder = new StringBuilder();

            new DBParameterHelper().FilterBuilder(builder, filters, parameters);

            // The first three kinds compare both sides through TRY_CAST to decimal(9,1). The next
            // six compare the bracketed column directly, and the last five use like, not like or =
            // patterns. Terms are joined with AND in filter order.
            Assert.Equal("TRY_CAST([1] as decimal(9,1))<=TRY_CAST('O''k' as decimal(9,1)) AND TRY_CAST([2] as decimal(9,1))>=TRY_CAST('O''k' as decimal(9,1))"
                + " AND TRY_CAST([3] as decimal(9,1)) BETWEEN 1 AND 2 AND [4]<'O''k' AND [5]>'O''k' AND [6] BETWEEN 1 AND 2 AND [7]<'O''k' AND [8]>'O''k'"
                + " AND [9] BETWEEN 1 AND 2 AND [10] like '%O''k%' AND [11] not like '%O''k%' AND [12]= 'O''k' AND [13] like 'O''k%' AND [14] like '%O''k'", builder.ToString());
        }

        /// <summary>
        /// Versions are compared part by part. 6.4 passes against 6.3.1.34323 though it has fewer
        /// parts, and 6.2.9.99999 fails because its second part is lower, however large the parts
        /// after it.
        /// </summary>
        [Theory]
        [InlineData("6.3.1.34323", "6.3.1.34323", true)]
        [InlineData("6.4", "6.3.1.34323", true)]
        [InlineData("6.2.9.99999", "6.3.1.34323", false)]
        public void CompareVersions_IsTrueFromTheMinimumOn(string version, string minimum, bool expected)
        {
            Assert.Equal(expected, SettingsService.CompareVersions(version, minimum));
        }

        [Fact]
        public void RecordManager_KeepsTheSyncOfEveryFolder()
        {
            // Real folders are needed: the statuses that AddDataSet returns list the dataset
            // folder's subfolders a, b and c as records.
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var name in new[] { "a", "b", "c" })
            {
                Directory.CreateDirectory(Path.Combine(folder, name));
            }
            var dataset = new DataSet { Id = Guid.NewGuid(), FolderPath = folder };
            var records = new List<Record> { new Record { Id = 7, FullPath = Path.Combine(folder, "a"), IsSynced = true } };
            var manager = new RecordManager(new ErrorMessage2StatusCode());

            // With RunPartOfCollection, folder a matches synced record 7 by full path, so it
            // starts Finished while b and c wait.
            var statuses = manager.AddDataSet(dataset, records, (int)ProcessAction.RunPartOfCollection);
            Assert.Equal(new[] { "a", "b", "c" }, statuses.Select(m => m.RecordUniqueId));
            Assert.Equal(new RecordProgress?[] { RecordProgress.Finished, RecordProgress.WaitingForAction, RecordProgress.WaitingForAction }, statuses.Select(m => (RecordProgress?)m.Status));
            Assert.Equal(7, statuses[0].RecordId);
            // One of three records done reads as 33 percent.
            Assert.Equal(33, manager.GetCurrentProcess(dataset.Id.ToString()));

            manager.RecordFinished(Path.Combine(folder, "b"), RecordProgress.Finished);
            // RecordFailed takes the tool's raw message and maps it through
            // ErrorMessage2StatusCode, which gives 600 for |Fail.
            manager.RecordFailed(Path.Combine(folder, "c"), "Task: Open Recording|Fail");
            var status = manager.GetStatus(dataset.Id);

            // A failed record still counts as done, so three of three gives 100, yet the dataset
            // status is Failed because one record failed.
            Assert.Equal(100, manager.GetCurrentProcess(dataset.Id.ToString()));
            Assert.Equal((3, 2, 1, DatasetProgress.Failed), (status.Total, status.Success, status.Failed, status.Status));
            // The list returned by AddDataSet shows the later failure, so it holds the same status
            // objects the manager updates.
            Assert.Equal(600, statuses[2].ErrorStatus);
            Assert.Equal("Record: c has Error Status 600\r\n", status.ErrorMessage);
            // RunAllCollection adds the dataset again with every record waiting, including the
            // already synced a.
            Assert.All(manager.AddDataSet(dataset, records, (int)ProcessAction.RunAllCollection), m => Assert.Equal(RecordProgress.WaitingForAction, m.Status));
        }

        [Fact]
        public void ToCSV_WritesHeaderAndRowsWithSeparator()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Value");
            // DBNull is written as an empty field.
            table.Rows.Add("a,b", DBNull.Value);
            table.Rows.Add("c", "1.5");
            var path = Path.GetTempFileName();

            table.ToCSV(path);

            // The header comes first, fields are separated by a semicolon, a field containing a
            // comma is quoted, and each line ends with Environment.NewLine.
            Assert.Equal($"Name;Value{Environment.NewLine}\"a,b\";{Environment.NewLine}c;1.5{Environment.NewLine}", File.ReadAllText(path));
        }
    }
}
