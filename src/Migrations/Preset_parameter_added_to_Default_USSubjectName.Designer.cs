using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lorvitor.Datastore.Entities;

#nullable disable

namespace Lorvitor.Datastore.Migrations
{
    [DbContext(typeof(Context))]
    [Migration("20240326122938_Preset_parameter_added_to_Default_USSubjectName")]
    partial class Preset_parameter_added_to_Default_USSubjectName
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.28")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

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

                    b.HasIndex("FolderPath")
                        .IsUnique()
                        .HasFilter("[FolderPath] IS NOT NULL");

                    b.ToTable("DataSets");
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Parameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(500)");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("[Name] IS NOT NULL");

                    b.ToTable("Parameters");
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.ParametersValue", b =>
                {
                    b.Property<int>("ParameterId")
                        .HasColumnType("int");

                    b.Property<int>("RecordId")
                        .HasColumnType("int");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("ParameterId", "RecordId");

                    b.HasIndex("RecordId");

                    b.HasIndex("ParameterId", "RecordId");

                    b.ToTable("ParametersValues");
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Preset", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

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

                    b.HasData(
                        new
                        {
                            Id = 1,
                            Data = "[{\"ParameterName\":\"SubjectNameUS\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]",
                            LastUpdated = new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127),
                            Name = "default"
                        });
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Record", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<Guid>("DatasetId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ErrorStatus")
                        .HasColumnType("int");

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

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Report", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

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

            modelBuilder.Entity("Lorvitor.Datastore.Entities.SelectedParameter", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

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

                    b.HasIndex("ParameterId")
                        .IsUnique();

                    b.ToTable("SelectedParameters");
                });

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

            modelBuilder.Entity("Lorvitor.Datastore.Entities.SelectedParameter", b =>
                {
                    b.HasOne("Lorvitor.Datastore.Entities.Parameter", "Parameter")
                        .WithOne("SelectedParameter")
                        .HasForeignKey("Lorvitor.Datastore.Entities.SelectedParameter", "ParameterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parameter");
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Parameter", b =>
                {
                    b.Navigation("ParametersValues");

                    b.Navigation("SelectedParameter");
                });

            modelBuilder.Entity("Lorvitor.Datastore.Entities.Record", b =>
                {
                    b.Navigation("ParametersValues");
                });
#pragma warning restore 612, 618
        }
    }
}
