/*
 * EF Core model snapshot of the SQL Server schema for the Datastore context: tables, keys, column
 * types, indexes, one view, one seeded row and the relationships between them. The migrations
 * tooling compares this model with the current entity configuration to decide what the next
 * migration must change. It is rewritten by that tooling whenever a migration is added or removed.
 * Editing it by hand makes the next migration's diff wrong.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Lorvitor.Datastore.Migrations
{
    [DbContext(typeof(Entities.Context))]
    partial class ContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entity types are named by string rather than by CLR type, so the snapshot still builds
        /// if entity classes are renamed or moved.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.28")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets SQL Server IDENTITY as the default value-generation strategy for the integer
            // keys below.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // DataSets has a Guid key generated on add; with SQL Server, EF Core creates these
            // values on the client before inserting, not in the database.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.DataSet", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("Active")
                        .HasColumnType("bit");

                    b.Property<int>("Count")
                        .HasColumnType("int");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("Failed")
                        .HasColumnType("int");

                    // nvarchar(450) takes 900 bytes, which keeps the column within SQL Server's
                    // 900-byte key size for the unique index on it below, unlike nvarchar(max).
                    b.Property<string>("FolderPath")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTime?>("LastRun")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(50)");

                    b.Property<bool?>("NewParameter")
                        .HasColumnType("bit");

                    b.Property<int?>("Status")
                        .HasColumnType("int");

                    b.Property<int>("Success")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // The filter makes uniqueness apply only to non-null folder paths, so any
                    // number of data sets may have no FolderPath while two data sets can never
                    // share one.
                    b.HasIndex("FolderPath")
                        .IsUnique()
                        .HasFilter("[FolderPath] IS NOT NULL");

                    b.ToTable("DataSets");
                });

            // Parameters is the catalogue of parameter names, each with an int Type. Values for a
            // record live in ParametersValues, and at most one selection per parameter lives in
            // SelectedParameters.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Parameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    // Marks Id as an IDENTITY column, so the database assigns it on insert.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(500)");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    // The same filtered unique index pattern as DataSets: parameter names are
                    // unique except for nulls.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Parameters");
                });

            // ParametersValues is the join between Parameters and Records and carries the value as
            // unbounded text.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.ParametersValue", b =>
                {
                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.Property<int>("RecordId")
                        .HasColumnType("int");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)");

                    // The composite key allows one value per parameter per record; inserting a
                    // second value for the same pair violates the primary key.
                    b.HasKey("ParameterId", "RecordId");

                    // The key leads with ParameterId, so this separate index serves lookups and
                    // cascade deletes by RecordId alone.
                    b.HasIndex("RecordId");

                    b.HasIndex("ParameterId", "RecordId");

                    b.ToTable("ParametersValues");
                });

            // Presets stores named filter setups as JSON text in Data, with Name unique among
            // non-null names.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Preset", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Data")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Presets");

                    // Seeds one preset with Id 1 named "default", whose Data is a JSON array
                    // giving each parameter a name, a numeric FilterType, an IsIdentifier flag and
                    // an empty FilterModels list. Because the seed is part of the model, changing
                    // any of its values produces an update of that row in the next migration.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Data = "[{\"ParameterName\":\"SubjectNameUS\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]",
                            LastUpdated = new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127),
                            Name = "default"
                        });
                });

            // Records identifies each recording file by FullPath and RecordUniqueName. DatasetId
            // holds a DataSet's Guid as a plain column, with no relationship declared for it in
            // this model.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Record", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<Guid>("DatasetId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ErrorStatus")
                        .HasColumnType("int");

                    // varchar, not nvarchar, so paths are stored without Unicode; the limit here
                    // is 200 characters.
                    b.Property<string>("FullPath")
                        .HasColumnType("varchar(200)");

                    b.Property<bool?>("IsSynced")
                        .HasColumnType("bit");

                    b.Property<DateTime?>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("RecordUniqueName")
                        .HasColumnType("varchar(100)");

                    b.HasKey("Id");

                    b.ToTable("Records");
                });

            // RecordView has no key and is mapped with ToView, so EF Core only queries it.
            // Migrations neither create nor alter the view.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.RecordView", b =>
                {
                    b.Property<string>("FullPath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.Property<string>("RecordId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)");

                    b.ToView("RecordView");
                });

            // Reports mirrors the Presets layout, with JSON text in Data and a unique Name among
            // non-null names, plus a nullable IsActivated flag and no seed row.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Report", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Data")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool?>("IsActivated")
                        .HasColumnType("bit");

                    b.Property<DateTime>("LastUpdated")
                        .HasColumnType("datetime2");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Reports");
                });

            // SelectedParameters records which parameters are chosen, their Order and whether they
            // act as identifiers.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.SelectedParameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<bool?>("IsIdentifier")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int?>("Order")
                        .HasColumnType("int");

                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    // A unique index on ParameterId allows at most one selection row per
                    // parameter, which is what makes the relationship below one-to-one.
                    b.HasIndex("ParameterId")
                        .IsUnique();

                    b.ToTable("SelectedParameters");
                });

            // Both foreign keys are required and cascade, so deleting a Parameter or a Record also
            // deletes all of its ParametersValues rows.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.ParametersValue", b =>
                {
                    b.HasOne("Lorvitor.Datastore.Entities.Parameter", "Parameter")
                        .WithMany("ParametersValues")
                        .HasForeignKey("ParameterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Lorvitor.Datastore.Entities.Record", "Record")
                        .WithMany("ParametersValues")
                        .HasForeignKey("RecordId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parameter");

                    b.Navigation("Record");
                });

            // One-to-one from SelectedParameter to Parameter, with the foreign key on the
            // SelectedParameter side; deleting the Parameter deletes its selection.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.SelectedParameter", b =>
                {
                    b.HasOne("Lorvitor.Datastore.Entities.Parameter", "Parameter")
                        .WithOne("SelectedParameter")
                        .HasForeignKey("Lorvitor.Datastore.Entities.SelectedParameter", "ParameterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parameter");
                });

            // Declares the inverse navigations, so a Parameter exposes its values collection and
            // its single selection.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Parameter", b =>
                {
                    b.Navigation("ParametersValues");

                    b.Navigation("SelectedParameter");
                });

            // Declares the inverse collection, so a Record can load all of its ParametersValues.
            modelBuilder.Entity("Lorvitor.Datastore.Entities.Record", b =>
                {
                    b.Navigation("ParametersValues");
                });
#pragma warning restore 612, 618
        }
    }
}
