/*
 * Entity Framework context that maps the datastore entities and shapes the schema in
 * OnModelCreating: keys, identity columns, unique name and path indexes, a composite key for
 * parameter values, a keyless view and one seeded preset. Instance exposes the context as a plain
 * DbContext for code written against IContext. The SaveChangesAsync, Remove and Dispose overrides
 * only call the base versions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Lorvitor.Datastore.Constants;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Lorvitor.Datastore.Entities;

public class Context : DbContext, IContext
{
    private readonly IConfiguration _configuration;
    private readonly IDbConstants _dbConstants;
    public DbContext Instance => this;
    public string DbPath { get; }
    public Context(DbContextOptions<Context> options, IConfiguration configuration, IPathConstants pathConstants, IDbConstants dbConstants)
        : base(options)
    {
        _configuration = configuration;
        _dbConstants = dbConstants;
    }
    public DbSet<Record> Records { get; set; }
    public DbSet<DataSet> DataSets { get; set; }
    public DbSet<Parameter> Parameters { get; set; }
    public DbSet<SelectedParameter> SelectedParameters { get; set; }
    public DbSet<ParametersValue> ParametersValues { get; set; }
    public DbSet<RecordView> RecordViews { get; set; }
    public DbSet<Report> Reports { get; set; }
    public DbSet<Preset> Presets { get; set; }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return base.SaveChangesAsync(cancellationToken);
    }

    public override EntityEntry Remove([NotNull] object entity)
    {
        return base.Remove(entity);
    }

    public override void Dispose()
    {
        base.Dispose();
    }
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DataSet>()
            .HasKey(u => u.Id);
        // FolderPath is unique, so two data sets cannot point at the same folder path.
        modelBuilder.Entity<DataSet>()
            .HasIndex(u => u.FolderPath).IsUnique(true);

        modelBuilder.Entity<Parameter>()
             .HasKey(m => m.Id);
        modelBuilder.Entity<Parameter>().HasIndex(u => u.Name).IsUnique(true);
        // ValueGeneratedOnAdd lets the database assign Id when an entity is inserted without one.
        modelBuilder.Entity<Parameter>().Property(f => f.Id).ValueGeneratedOnAdd();

        modelBuilder.Entity<SelectedParameter>()
             .HasKey(m => m.Id);
        modelBuilder.Entity<SelectedParameter>()
            .HasIndex(u => u.Name).IsUnique(true);
        modelBuilder.Entity<SelectedParameter>()
             .Property(f => f.Id).ValueGeneratedOnAdd();

        modelBuilder.Entity<Record>()
             .HasKey(m => m.Id);
        modelBuilder.Entity<Record>().Property(f => f.Id).ValueGeneratedOnAdd();

        // The composite key allows one value per parameter per record; saving a second value for
        // the same pair fails.
        modelBuilder.Entity<ParametersValue>()
            .HasKey(table => new {
                table.ParameterId,
                table.RecordId
            });

        modelBuilder.Entity<ParametersValue>()
            .HasIndex(p => new {p.ParameterId, p.RecordId });

        // RecordView maps to a view named RecordView and has no key, so it can be queried but not
        // tracked or saved.
        modelBuilder.Entity<RecordView>()
            .ToView(nameof(RecordView))
            .HasNoKey();

        modelBuilder.Entity<Report>()
             .HasKey(m => m.Id);
        modelBuilder.Entity<Report>()
             .HasIndex(u => u.Name).IsUnique(true);
        modelBuilder.Entity<Report>()
             .Property(f => f.Id).ValueGeneratedOnAdd();


        modelBuilder.Entity<Preset>()
             .HasKey(m => m.Id);

        // With a unique Name, each preset name, including "default", can exist only once.
        modelBuilder.Entity<Preset>()
             .HasIndex(u => u.Name).IsUnique(true);

        // Generated Ids still let the seed below give Id 1, as HasData needs explicit key values.
        modelBuilder.Entity<Preset>()
             .Property(f => f.Id).ValueGeneratedOnAdd();

        // Seeds the "default" preset with Id 1. LastUpdated is the fixed time the last migration
        // wrote, so the seed matches the migrations.
        modelBuilder.Entity<Preset>()
            .HasData(new Preset()
            {
                Id = 1,
                Name = "default",
                Data = _dbConstants.PresetDefaultData,
                LastUpdated = new DateTime(2024, 3, 26, 12, 29, 38, 39, DateTimeKind.Local).AddTicks(7127)
            });
        
    }
}
