using Microsoft.Data.SqlClient;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture _app;

        public StartTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async Task Start_MigratesTheDatabaseOnceAndClearsTheFlag()
        {
            Assert.Equal("false", _app.Setting<string>("UpdateDatabase"));
            using var connection = new SqlConnection(_app.ConnectionString("BelroNia", "sa", AppFixture.AdminPassword));
            await connection.OpenAsync();
            using var command = new SqlCommand("SELECT COUNT(*) FROM __EFMigrationsHistory", connection);
            Assert.Equal(2, (int)await command.ExecuteScalarAsync());
        }
    }
}
