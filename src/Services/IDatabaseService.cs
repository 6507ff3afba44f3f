/*
 * Database setup contract: checking and changing the connection string, connecting, creating a
 * user, reading configuration and migrating.
 */
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Services
{
    public interface IDatabaseService
    {
        bool CheckIfConnectionStringIsNew();
        Task Connect(DatabaseViewModel viewModel);
        Task CreateUserWithPermission(DatabaseViewModel dbViewModel);
        Task GetConfigForDatabase(DatabaseViewModel databaseViewModel);
        void Migrate();
        void ModifyConnectionString(DatabaseViewModel databaseVM);
    }
}
