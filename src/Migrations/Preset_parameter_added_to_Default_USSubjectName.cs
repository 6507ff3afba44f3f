/*
 * Rewrites the stored JSON filter list and timestamp of the seeded Presets row with Id 1, the row
 * the paired target model seeds under the name "default". Up and Down each make one UpdateData
 * call on the same row and the same two columns, so they must stay mirror images: Down's values
 * have to equal exactly what Up replaced, or reverting will not bring back the earlier state. The
 * Up values also match the HasData seed in the paired target model. Editing one without the other
 * makes the snapshot and the database disagree, and the next generated migration would try to
 * reseed the row.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lorvitor.Datastore.Migrations
{
    /// <inheritdoc />
    public partial class Preset_parameter_added_to_Default_USSubjectName : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The values array lines up by position with the columns array, so Data gets the JSON
            // string and LastUpdated gets the DateTime. Compared with Down, the JSON gains one
            // leading entry, SubjectNameUS with FilterType 2, so the list grows from 17 entries to
            // 18 and keeps the order of all the others. The embedded \r\n and spaces sit between
            // array elements, so JSON parsing ignores them. The datetime2 column keeps no
            // DateTimeKind, so the Local kind is lost once the value is stored.
            migrationBuilder.UpdateData(
                table: "Presets",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "Data", "LastUpdated" },
                values: new object[]
                {
                    "[{\"ParameterName\":\"SubjectNameUS\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]",
                    new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127)
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down writes back the 17-entry list without SubjectNameUS, beginning at SubjectID,
            // along with the earlier LastUpdated value. Every remaining entry, its FilterType and
            // its position match Up, so reverting changes only the first element and the
            // timestamp.
            migrationBuilder.UpdateData(
                table: "Presets",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "Data", "LastUpdated" },
                values: new object[]
                {
                    "[{\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]",
                    new DateTime(2023, 1, 2, 13, 3, 59, 982, DateTimeKind.Local).AddTicks(378)
                });
        }
    }
}
