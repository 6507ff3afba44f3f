/*
 * Tests the api/Database routes over HTTP against the shared running program, and reads results
 * back from the settings file or straight from SQL Server as sa. A PUT or a Restore rewrites the
 * connection string the whole program uses. Tests that change it therefore set _original back in a
 * finally block so later tests still reach BelroNia. Databases with a hand-made migration history
 * stand for databases made by an older or a newer client.
 */
using System.Net.Http.Json;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class DatabaseTests
    {
        /// <summary>
        /// Gives a database a migration history holding only the first migration. The program then
        /// finds it behind its own migrations.
        /// </summary>
        private const string History = "CREATE TABLE __EFMigrationsHistory (MigrationId nvarchar(150) NOT NULL PRIMARY KEY, ProductVersion nvarchar(32) NOT NULL);"
            + "INSERT INTO __EFMigrationsHistory VALUES ('20230102130359_Initial', '6.0.8');";
        private readonly AppFixture _app;
        /// <summary>
        /// xUnit makes a new instance for each test, so this is the stored connection string as it
        /// is when each test starts.
        /// </summary>
        private readonly string _original;

        public DatabaseTests(AppFixture app)
        {
            _app = app;
            _original = app.Setting<string>("ConnectionStrings.productionDB");
        }

        private DatabaseViewModel Model(string database, string user = "sa", string password = AppFixture.AdminPassword)
            => new DatabaseViewModel { ServerName = _app.ServerName, DatabaseName = database, UserId = user, Password = password };

        /// <summary>
        /// Any method with a JSON body; the answer is read as T without checking the status code.
        /// </summary>
        private async Task<T> Send<T>(HttpMethod method, DatabaseViewModel model, string route = "api/Database")
            => await (await _app.Client.SendAsync(new HttpRequestMessage(method, route) { Content = JsonContent.Create(model) })).Content.ReadFromJsonAsync<T>();

        private Task<DatabaseViewModel> Get() => _app.Client.GetFromJsonAsync<DatabaseViewModel>("api/Database");

        /// <summary>
        /// Runs as sa in the given database and returns the first column of the first row, or null
        /// when there is none.
        /// </summary>
        private async Task<object> Sql(string database, string sql)
        {
            using var connection = new SqlConnection(_app.ConnectionString(database, "sa", AppFixture.AdminPassword));
            await connection.OpenAsync();
            return await new SqlCommand(sql, connection).ExecuteScalarAsync();
        }

        // PUT changes the connection string of the whole program: put it back (or set another).
        private void Restore(string connectionString = null)
            => _app.Host.Services.GetRequiredService<IApplicationLogic>().WriteToAppsettings("ConnectionStrings:productionDB", connectionString ?? _original);

        [Fact]
        public async Task Database_Get_ReadsTheStoredConnectionAndChecksIt()
        {
            var model = await Get();
            // PasswordLength is compared with the password's length, so a GET answers a length for
            // the stored password.
            Assert.Equal((_app.ServerName, "BelroNia", "sa", AppFixture.AdminPassword.Length), (model.ServerName, model.DatabaseName, model.UserId, model.PasswordLength));
            Assert.Equal(("Connection Success", true, true, true), (model.ConnectionStatus, model.IsAdmin, model.HasReadPermission, model.HasWritePermission));
            Assert.Contains("BelroNia", model.Databases);

            // A SQL login that says Integrated Security=False, with an '=' in its password.
            await Sql("master", "CREATE LOGIN wta_equals WITH PASSWORD = 'Equals=Pass1'");
            await Sql("BelroNia", "CREATE USER wta_equals FOR LOGIN wta_equals");
            Restore(new SqlConnectionStringBuilder(_original) { UserID = "wta_equals", Password = "Equals=Pass1", IntegratedSecurity = false }.ConnectionString);
            try
            {
                model = await Get();
                Assert.Equal((false, "wta_equals", "Equals=Pass1", "Connection Success"), (model.IsWindowsAuthentication, model.UserId, model.Password, model.ConnectionStatus));
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public async Task Database_Post_ConnectsAndListsTheDatabases()
        {
            var model = await Send<DatabaseViewModel>(HttpMethod.Post, Model("BelroNia"));
            Assert.Equal(("Connection Success", true), (model.ConnectionStatus, model.IsAdmin));
            Assert.Contains("BelroNia", model.Databases);
            // The list holds BelroNia but not the system database master, though sa can see both.
            Assert.DoesNotContain("master", model.Databases);
        }

        [Fact]
        public async Task Database_PostUser_CreatesALoginWithReadWriteRights()
        {
            var model = Model("BelroNia");
            // The password holds ';', a connection-string separator. Success is shown with an
            // empty Password in the answer.
            model.DatabaseUser = new DatabaseUserViewModel { User = "wta_reader", Password = "Reader;Pass1" };
            var user = await Send<DatabaseUserViewModel>(HttpMethod.Post, model, "api/Database/user/");
            Assert.True(user.Success, user.Message);
            Assert.Equal("", user.Password);

            var asUser = await Send<DatabaseViewModel>(HttpMethod.Post, Model("BelroNia", "wta_reader", "Reader;Pass1"));
            // The new login connects without admin rights but with read and write.
            Assert.Equal(("Connection Success", false, true, true), (asUser.ConnectionStatus, asUser.IsAdmin, asUser.HasReadPermission, asUser.HasWritePermission));

            // A user without those roles has no read or write right, though wta_reader holds them.
            await Sql("master", "CREATE LOGIN wta_plain WITH PASSWORD = 'Plain-Pass1'");
            await Sql("BelroNia", "CREATE USER wta_plain FOR LOGIN wta_plain");
            var plain = await Send<DatabaseViewModel>(HttpMethod.Post, Model("BelroNia", "wta_plain", "Plain-Pass1"));
            Assert.Equal(("Connection Success", false, false), (plain.ConnectionStatus, plain.HasReadPermission, plain.HasWritePermission));
        }

        [Fact]
        public async Task Database_Put_StoresTheConnectionStringAndSaysWhetherToMigrate()
        {
            await Sql("master", "CREATE DATABASE WtaOld");
            await Sql("WtaOld", History);
            try
            {
                // WtaOld lacks the later migrations, so PUT asks for a migration and still stores
                // a connection string for WtaOld.
                Assert.True((await Send<DatabaseViewModel>(HttpMethod.Put, Model("WtaOld"))).MigrationNeeded);
                Assert.Contains("Initial Catalog=WtaOld;", _app.Setting<string>("ConnectionStrings.productionDB"));
                Assert.Equal("WtaOld", (await Get()).DatabaseName);

                Assert.False((await Send<DatabaseViewModel>(HttpMethod.Put, Model("BelroNia"))).MigrationNeeded);
                // Putting BelroNia back gives exactly the original string, so the program builds
                // it in the same form as SqlConnectionStringBuilder here.
                Assert.Equal(_original, _app.Setting<string>("ConnectionStrings.productionDB"));
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public async Task Database_Migrate_AppliesTheMigrationsToTheConfiguredDatabase()
        {
            // WtaFresh is not created by the test; IsNewDatabase is set on the model for it.
            var model = Model("WtaFresh");
            model.IsNewDatabase = true;
            try
            {
                Assert.True((await Send<DatabaseViewModel>(HttpMethod.Put, model)).MigrationNeeded);
                (await _app.Client.GetAsync("api/Database/migrate/")).EnsureSuccessStatusCode();
            }
            finally
            {
                // Restored before the checks so a failed assertion below cannot leave the program
                // on WtaFresh.
                Restore();
            }
            // Two history rows after the migrate call, and the first row of Presets is named
            // "default".
            Assert.Equal(2, await Sql("WtaFresh", "SELECT COUNT(*) FROM __EFMigrationsHistory"));
            Assert.Equal("default", await Sql("WtaFresh", "SELECT Name FROM Presets"));
        }

        [Fact]
        public async Task Database_RefusesAWrongPasswordANewerDatabaseAndAnswersAFreshInstall()
        {
            // No database name is given, and a failed login answers no database list at all.
            var wrong = await Send<DatabaseViewModel>(HttpMethod.Post, Model(null, "sa", "Wrong-Pass1"));
            Assert.StartsWith("Connection Failed: Login failed", wrong.ConnectionStatus);
            Assert.Equal((false, null), (wrong.IsConnection, wrong.Databases));

            await Sql("master", "CREATE DATABASE WtaNewer");
            // Adds the program's later migration and one it cannot know, sorted after the rest.
            // PUT then asks for no migration, shows an error box and keeps the old connection
            // string.
            await Sql("WtaNewer", History + "INSERT INTO __EFMigrationsHistory VALUES ('20240326122938_Preset_parameter_added_to_Default_USSubjectName', '6.0.8'), ('29990101000000_ByANewerClient', '9.0.0');");
            try
            {
                Assert.False((await Send<DatabaseViewModel>(HttpMethod.Put, Model("WtaNewer"))).MigrationNeeded);
                Assert.Contains("error box", _app.WaitForShell("Please Update your BelroNia Client"));
                Assert.Equal(_original, _app.Setting<string>("ConnectionStrings.productionDB"));

                // A regular string, so "{{" stays two braces: the stored value is the literal
                // placeholder text, which GET answers as an unchecked connection string.
                Restore("{{ConnectionStringProduction}}");
                Assert.Equal("Check Connection string", (await Get()).ConnectionStatus);
            }
            finally
            {
                Restore();
            }
        }
    }
}
