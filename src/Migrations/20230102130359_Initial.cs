/*
 * Builds the database in one step: seven tables, one seeded preset row, indexes on names, paths
 * and keys, and two stored procedures that read ParametersValues. ParametersValues is the shared
 * store, holding one text value per parameter per record, with foreign keys to Parameters and
 * Records. Down reverses Up. It drops the procedures first, then drops each table before any table
 * it references, so ParametersValues and SelectedParameters go before Parameters and Records.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lorvitor.Datastore.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DataSets has a Guid key with no identity annotation, so every row's Id must be
            // supplied on insert. Active, Count and Success are required, while LastRun, Status,
            // NewParameter and Failed may be null.
            migrationBuilder.CreateTable(
                name: "DataSets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FolderPath = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    Count = table.Column<int>(type: "int", nullable: false),
                    LastRun = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: true),
                    ErrorMessage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewParameter = table.Column<bool>(type: "bit", nullable: true),
                    Success = table.Column<int>(type: "int", nullable: false),
                    Failed = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSets", x => x.Id);
                });

            // Parameters uses an identity key that starts at 1 and steps by 1. Type is a required
            // int, and Name is kept unique among non-null values by IX_Parameters_Name below.
            migrationBuilder.CreateTable(
                name: "Parameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(500)", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parameters", x => x.Id);
                });

            // Presets holds one named row per preset, with its content in Data as text of
            // unlimited length. LastUpdated is required.
            migrationBuilder.CreateTable(
                name: "Presets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Data = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Presets", x => x.Id);
                });

            // Records refers to its dataset through DatasetId, but no foreign key to DataSets is
            // declared. The database therefore neither checks that the dataset exists nor removes
            // records along with it. RecordUniqueName and FullPath are non-Unicode varchar columns
            // limited to 100 and 200 characters.
            migrationBuilder.CreateTable(
                name: "Records",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordUniqueName = table.Column<string>(type: "varchar(100)", nullable: true),
                    DatasetId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FullPath = table.Column<string>(type: "varchar(200)", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsSynced = table.Column<bool>(type: "bit", nullable: true),
                    ErrorStatus = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Records", x => x.Id);
                });

            // Reports has the same shape as Presets, plus a nullable IsActivated flag.
            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Data = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActivated = table.Column<bool>(type: "bit", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reports", x => x.Id);
                });

            // SelectedParameters points each entry at one Parameters row. Order and IsIdentifier
            // may be null.
            migrationBuilder.CreateTable(
                name: "SelectedParameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Order = table.Column<int>(type: "int", nullable: true),
                    IsIdentifier = table.Column<bool>(type: "bit", nullable: true),
                    ParameterId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SelectedParameters", x => x.Id);
                    // Cascade: deleting a Parameters row also deletes its SelectedParameters row.
                    table.ForeignKey(
                        name: "FK_SelectedParameters_Parameters_ParameterId",
                        column: x => x.ParameterId,
                        principalTable: "Parameters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every value is stored as nvarchar(max) text whatever the parameter's Type, so
            // numeric use needs a cast, as get_min_max_values_for_parameter does.
            migrationBuilder.CreateTable(
                name: "ParametersValues",
                columns: table => new
                {
                    ParameterId = table.Column<int>(type: "int", nullable: false),
                    RecordId = table.Column<int>(type: "int", nullable: false),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows exactly one value per (parameter, record) pair.
                    // Inserting a second value for the same pair fails instead of adding a row.
                    table.PrimaryKey("PK_ParametersValues", x => new { x.ParameterId, x.RecordId });
                    // Both foreign keys cascade, so removing a parameter or a record also removes
                    // its values.
                    table.ForeignKey(
                        name: "FK_ParametersValues_Parameters_ParameterId",
                        column: x => x.ParameterId,
                        principalTable: "Parameters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ParametersValues_Records_RecordId",
                        column: x => x.RecordId,
                        principalTable: "Records",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds preset Id 1, named "default". Its Data is a JSON array with one entry per
            // parameter name, each carrying a FilterType number, IsIdentifier false and an empty
            // FilterModels list. The line breaks and spaces inside the string sit between array
            // elements, so they are only JSON whitespace. The timestamp is a constant, so the seed
            // is the same on every database.
            migrationBuilder.InsertData(
                table: "Presets",
                columns: new[] { "Id", "Data", "LastUpdated", "Name" },
                values: new object[] { 1, "[{\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]", new DateTime(2023, 1, 2, 13, 3, 59, 982, DateTimeKind.Local).AddTicks(378), "default" });

            // The filter makes uniqueness apply only to non-null values. Without it, SQL Server
            // would let a unique index hold just one NULL; here any number of datasets may lack a
            // FolderPath, while two with the same path are refused. The nvarchar(450) width keeps
            // the key within SQL Server's 900-byte index key limit.
            migrationBuilder.CreateIndex(
                name: "IX_DataSets_FolderPath",
                table: "DataSets",
                column: "FolderPath",
                unique: true,
                filter: "[FolderPath] IS NOT NULL");

            // Same filtered uniqueness for parameter names, so no two parameters share a non-null
            // name.
            migrationBuilder.CreateIndex(
                name: "IX_Parameters_Name",
                table: "Parameters",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ParametersValues_ParameterId_RecordId",
                table: "ParametersValues",
                columns: new[] { "ParameterId", "RecordId" });

            // An index led by RecordId serves lookups and cascade deletes by record, which the
            // primary key, led by ParameterId, cannot.
            migrationBuilder.CreateIndex(
                name: "IX_ParametersValues_RecordId",
                table: "ParametersValues",
                column: "RecordId");

            // Preset, report and selected-parameter names are each unique among non-null values in
            // the same way.
            migrationBuilder.CreateIndex(
                name: "IX_Presets_Name",
                table: "Presets",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Reports_Name",
                table: "Reports",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_SelectedParameters_Name",
                table: "SelectedParameters",
                column: "Name",
                unique: true,
                filter: "[Name] IS NOT NULL");

            // No filter is needed because ParameterId is non-nullable, so each parameter appears
            // in SelectedParameters at most once.
            migrationBuilder.CreateIndex(
                name: "IX_SelectedParameters_ParameterId",
                table: "SelectedParameters",
                column: "ParameterId",
                unique: true);

            // The records page: ParametersValues pivoted into one row per record with one column
            // per parameter id, then filtered, ordered and paged by the fragments the caller
            // built (DBParameterHelper.AddProcedureParameter).
            migrationBuilder.Sql(@"CREATE PROCEDURE [dbo].[get_records_with_filter_and_selected_params]
    @ParameterIds nvarchar(max),
    @List nvarchar(max),
    @ParameterWithConvertion nvarchar(max),
    @Offset nvarchar(100),
    @Limit nvarchar(100),
    @OrderCol nvarchar(200),
    @FilterConstrain nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @sql nvarchar(max);
    SET @sql = N'SELECT Id AS id, ' + @ParameterWithConvertion + N', COUNT(*) OVER () AS RowCnt'
        + N' FROM (SELECT RecordId AS Id, ParameterId, Value FROM ParametersValues) AS src'
        + N' PIVOT (MAX(Value) FOR ParameterId IN (' + @ParameterIds + N')) AS pvt '
        + @FilterConstrain + N' ' + @OrderCol + N' ' + @Offset + N' ' + @Limit;
    EXEC sp_executesql @sql;
END");

            // Returns one row with the smallest and largest value of one parameter read as float.
            // TRY_CAST turns text that is not a number, including decimal-comma text such as
            // "23,4", into NULL, and MIN and MAX skip NULLs. So for the values "3.5", "n/a" and
            // "10" the result is 3.5 and 10. With no numeric value, or an unknown id, both columns
            // are NULL.
            migrationBuilder.Sql(@"CREATE PROCEDURE [dbo].[get_min_max_values_for_parameter]
    @id int
AS
BEGIN
    SET NOCOUNT ON;
    SELECT MIN(TRY_CAST(Value AS float)) AS [min], MAX(TRY_CAST(Value AS float)) AS [max]
    FROM ParametersValues WHERE ParameterId = @id;
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The procedures are dropped before the tables they query.
            migrationBuilder.Sql("DROP PROCEDURE [dbo].[get_min_max_values_for_parameter]");

            migrationBuilder.Sql("DROP PROCEDURE [dbo].[get_records_with_filter_and_selected_params]");

            // Tables are dropped in an order where none goes while another still holds a foreign
            // key to it. Nothing references DataSets, so its place in the order is free.
            migrationBuilder.DropTable(
                name: "DataSets");

            migrationBuilder.DropTable(
                name: "ParametersValues");

            migrationBuilder.DropTable(
                name: "Presets");

            migrationBuilder.DropTable(
                name: "Reports");

            migrationBuilder.DropTable(
                name: "SelectedParameters");

            // Records and Parameters are dropped last, once ParametersValues and
            // SelectedParameters, which refer to them, are gone.
            migrationBuilder.DropTable(
                name: "Records");

            migrationBuilder.DropTable(
                name: "Parameters");
        }
    }
}
