/*
 * Describes a database context as an interface: the underlying EF Core DbContext through Instance,
 * one DbSet per stored entity type, and Remove, SaveChangesAsync and Dispose. Services can depend
 * on the interface, and another implementation can stand in for the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Entities
{
    public interface IContext
    {
        DbContext Instance { get; }

        DbSet<Record> Records { get; set; }
        DbSet<DataSet> DataSets { get; set; }
        DbSet<Parameter> Parameters { get; set; }
        DbSet<SelectedParameter> SelectedParameters { get; set; }
        DbSet<ParametersValue> ParametersValues { get; set; }
        DbSet<RecordView> RecordViews { get; set; }
        DbSet<Report> Reports { get; set; }
        DbSet<Preset> Presets { get; set; }


        EntityEntry Remove(object entity);
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        void Dispose();
    }
}
