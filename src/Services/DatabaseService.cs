using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lorvitor.Datastore.DBHelper;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.ViewModels;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Lorvitor.Datastore.Types;
using Lorvitor.Datastore.Constants;
using System;
using System.Reflection;

namespace Lorvitor.Datastore.Services
{
    /// <summary>
    /// IDatabase service implementation
    /// </summary>
    public class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Configuration Dependency
        /// </summary>
        private IConfiguration _configuration;

        /// <summary>
        /// DBHelper dependency
        /// </summary>
        private IDBHelper _dbHelper;
        private IConfigurationRoot _configRoot { get; set; }
        /// <summary>
        /// Context dependency
        /// </summary>
        private Context _context;

        /// <summary>
        /// Path constants dependency
        /// </summary>
        private readonly IPathConstants _pathConstants;

        /// <summary>
        /// Content root path of the application
        /// </summary>
        private readonly string _rootPath;

        private readonly string _appDataRoamingPath;
        private IRecordLogic _RecordLogic;

        /// <summary>
        /// application logic
        /// </summary>
        private IApplicationLogic _applicationLogic { get; set; }

        private readonly string _DataSource = "Data Source";
        private readonly string _InitialCatalog = "Initial Catalog";
        private readonly string _UserId = "User Id";
        private readonly string _Password = "Password";

        private readonly string _IntegratedSecurity = "Integrated Security";




        /// <summary>
        /// Constructor to assign variables to their dependencies.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="env"></param>
        /// <param name="dbHelper"></param>
        /// <param name="context"></param>
        /// <param name="recordLogic"></param>
        /// <param name="applicationLogic"></param>
        /// <param name="pathConstants"></param>
        public DatabaseService(IConfiguration configuration, IWebHostEnvironment env, IDBHelper dbHelper, Context context, IRecordLogic recordLogic, IApplicationLogic applicationLogic, IPathConstants pathConstants)
        {
            _rootPath = env.ContentRootPath;
            _configuration = configuration;
            _dbHelper = dbHelper;
            _context = context;
            _RecordLogic = recordLogic;
            _configRoot = (IConfigurationRoot)configuration;
            _applicationLogic = applicationLogic;
            _pathConstants = pathConstants;


        }
       



        /// <summary>
        /// Method to get all databases, and check connection info for each database
        /// </summary>
        /// <param name="databaseViewModel"></param>
        /// <returns></returns>
        public async Task GetConfigForDatabase(DatabaseViewModel databaseViewModel)
        {
            //check if it is fresh install and database is not initialized
            if (CheckIfConnectionStringIsNew())
            {

                databaseViewModel.ConnectionStatus = "Check Connection string";

            }
            else
            {
                string connectionUnParsed = _configuration.GetConnectionString("productionDB");
                ParseConnectionStringToDatabaseViewModel(connectionUnParsed, databaseViewModel);
                await AdminPrivileges(databaseViewModel);
                // A null IsConnection counts as connected; only an explicit false, set when the
                // admin query throws, aborts here.
                if (!(databaseViewModel.IsConnection ?? true))
                {
                    throw new DbUpdateException("Failed to Connect to Database");
                }
                // This runs only after the connection is confirmed, so GetDatabases is not reached
                // for an unreachable server.
                await UserWriteReadPermission(databaseViewModel);
                _dbHelper.GetDatabases(databaseViewModel);
            }
        }

        /// <summary>
        /// Gets all the databases that are avaiable in server/local
        /// checks if it is accessible
        /// checks if the user is admin
        /// checks if the user has write/read permissions.
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>

        public async Task Connect(DatabaseViewModel viewModel)
        {
            // Connect always lists databases from the server's master catalog, whatever
            // CommandText the caller set.
            viewModel.CommandText = "SELECT name FROM master.sys.databases";
            _dbHelper.GetDatabases(viewModel);
            // AdminPrivileges must run before UserWriteReadPermission, because the permission
            // check falls back to IsAdmin when no role row matches.
            await AdminPrivileges(viewModel);
            await UserWriteReadPermission(viewModel);
        }
        /// <summary>
        /// Create New User with the given password
        /// </summary>
        /// <param name="dbViewModel"></param>
        /// <returns></returns>
        public async Task CreateUserWithPermission(DatabaseViewModel dbViewModel)
        {
            try
            {
                DatabaseUserViewModel dbUser = dbViewModel.DatabaseUser;
                List<string> info = new List<string>();
                // Names go inside square brackets, so a closing bracket is doubled. For example,
                // a]b becomes a]]b.
                string databaseName = QuoteName(dbViewModel.DatabaseName);
                if (dbUser.IsWindowsAuthentication)
                {
                    string parsedUser = QuoteName(dbUser.ParsedUser);
                    string parsedUserLiteral = EscapeLiteral(dbUser.ParsedUser);
                    string user = $"[{QuoteName(dbUser.Domain)}\\{parsedUser}]";
                    // The login is created in master, then the user is created in the target
                    // database and mapped to that login. A later statement fails if the earlier
                    // one did not run.
                    info.Add("USE [master];");
                    info.Add("CREATE LOGIN " + user + " FROM WINDOWS;");
                    info.Add("USE [" + databaseName + "];");
                    info.Add($"CREATE USER [{parsedUser}] FOR LOGIN {user};");
                    info.Add("GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::dbo TO [" + parsedUser + "];");
                    // sp_addrolemember takes the name as a string literal, so single quotes are
                    // escaped here instead of brackets.
                    info.Add("EXEC sp_addrolemember 'db_datareader', '" + parsedUserLiteral + "';");
                    info.Add("EXEC sp_addrolemember 'db_datawriter','" + parsedUserLiteral + "';");
                    info.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_records_with_filter_and_selected_params] TO [" + parsedUser + "];");
                    info.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_min_max_values_for_parameter] TO [" + parsedUser + "];");

                }
                else
                {
                    string user = QuoteName(dbUser.User);
                    string userLiteral = EscapeLiteral(dbUser.User);
                    info.Add("USE [master]");
                    // The password is embedded as a literal, so any single quotes in it are
                    // doubled.
                    info.Add($"CREATE LOGIN [{user}] WITH PASSWORD = '{EscapeLiteral(dbUser.Password)}';");
                    info.Add("USE [" + databaseName + "];");
                    info.Add($"CREATE USER [{user}] FOR LOGIN [{user}];");
                    info.Add("GRANT SELECT, INSERT, UPDATE, DELETE ON SCHEMA::dbo TO [" + user + "];");
                    info.Add("EXEC sp_addrolemember 'db_datareader', '" + userLiteral + "';");
                    info.Add("EXEC sp_addrolemember 'db_datawriter','" + userLiteral + "';");
                    info.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_records_with_filter_and_selected_params] TO [" + user + "];");
                    info.Add("GRANT EXECUTE ON OBJECT::[dbo].[get_min_max_values_for_parameter] TO [" + user + "];");

                }

                // The statements are already built, so after this the password exists only inside
                // them and not on the view model.
                dbViewModel.DatabaseUser.Password = "";
                List<string> result = await _dbHelper.GetDataFromCustomQuery(dbViewModel, info.ToArray());
                // Success is set only if every statement ran without throwing. Any exception
                // stores its message instead.
                dbViewModel.DatabaseUser.Success = true;

            }
            catch (Exception e)
            {

                dbViewModel.DatabaseUser.Success = false;
                dbViewModel.DatabaseUser.Message = e.Message;
            }



        }

        /// <summary>
        /// Escapes a name for use inside square brackets
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string QuoteName(string name)
        {
            // A null name stays null.
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes a value for use inside single quotes
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLiteral(string value)
        {
            // For example, O'Neil becomes O''Neil. A null value stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Checck if connection string is new, means that app is running for th first time
        /// </summary>
        /// <returns></returns>
        public bool CheckIfConnectionStringIsNew()
        {
            // A missing value or the unreplaced template token both mean no connection has been
            // configured yet.
            string value = _configuration.GetConnectionString("productionDB");
            return value == null || value == "{{ConnectionStringProduction}}";
        }
        /// <summary>
        /// check if the user has admin privileges for current database
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>

        public async Task AdminPrivileges(DatabaseViewModel viewModel)
        {
            try
            {

                // Double quotes in the name are doubled so it stays one delimited identifier, for
                // example my"db becomes "my""db".
                string isAdminQuery = "USE \"" + viewModel.DatabaseName?.Replace("\"", "\"\"") + "\";SELECT IS_SRVROLEMEMBER('sysadmin', SUSER_SNAME())";
                var result = await _dbHelper.GetDataFromCustomQuery(viewModel, new string[] { isAdminQuery });
                if (result == null || result.Count == 0)
                {
                    viewModel.IsAdmin = false;
                }
                else
                {
                    // IS_SRVROLEMEMBER returns 1 for a member, and the result arrives as text, so
                    // only the string "1" counts as admin. An empty result means not admin.
                    viewModel.IsAdmin = result.First().Equals("1");

                }


            }
            catch (Exception e)
            {
                // Any failure here is taken to mean the server could not be reached, and the
                // caller treats that as a failed connection.
                viewModel.IsConnection = false;
                viewModel.IsAdmin = false;


            }


        }
        /// <summary>
        /// is used to check if the user has a write and read permission.
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        public async Task UserWriteReadPermission(DatabaseViewModel viewModel)
        {
            try
            {


                // The result is compared row by row against the role names db_datareader and
                // db_datawriter, among the roles the current database user holds.
                string rolesQuery = "USE \"" + viewModel.DatabaseName?.Replace("\"", "\"\"") + "\";SELECT r.name role_principal_name, m.name AS member_principal_name FROM sys.database_role_members rm JOIN sys.database_principals r ON rm.role_principal_id = r.principal_id JOIN sys.database_principals m ON rm.member_principal_id = m.principal_id WHERE m.name = USER_NAME()";
                var result = await _dbHelper.GetDataFromCustomQuery(viewModel, new string[] { rolesQuery });
                // A null result leaves both rights false, even for an admin.
                if (result == null)
                {
                    viewModel.HasReadPermission = false;
                    viewModel.HasWritePermission = false;
                }
                else
                {
                    // Without a db_datareader row, read access is granted only if the user is a
                    // server admin.
                    viewModel.HasReadPermission = result.FindIndex(m => m.Equals("db_datareader")) != -1 ? true : viewModel.IsAdmin;
                    viewModel.HasWritePermission = result.FindIndex(m => m.Equals("db_datawriter")) != -1 ? true : viewModel.IsAdmin;

                }

            }
            catch (Exception e)
            {
                // A failure here clears IsAdmin but leaves both permission flags as they were.
                viewModel.IsAdmin = false;


            }


        }

        /// <summary>
        /// changes the connection string from given view model.
        /// </summary>
        /// <param name="databaseVM"></param>
        public void ModifyConnectionString(DatabaseViewModel databaseVM)
        {
            string path = Path.Combine(_pathConstants.SharedFolder, "appsettings.json");
            string key = "ConnectionStrings:productionDB";
            string connectionString = databaseVM.CreateConnectionString();
            // A new database always needs migration. For an existing one, the applied migration
            // history is compared with this build.
            DatabaseNeedForMigrationType status = databaseVM.IsNewDatabase ? DatabaseNeedForMigrationType.MigrateForNewDatabase : DoesDatabaseVersionSupportCodeBaseVersion(connectionString);
          
            // The check runs before anything is written, so a database from a newer client leaves
            // the stored connection unchanged.
            if(status == DatabaseNeedForMigrationType.YouNeedToUpdateYourBelroNiaClient)
            {
                throw new Exception("The Database you selected is generated with newer client, Please Update your BelroNia Client");
            }
            if (status == DatabaseNeedForMigrationType.MigrateFromOldDatabaseToNew|| status == DatabaseNeedForMigrationType.MigrateForNewDatabase)
            {
                databaseVM.MigrationNeeded = true;
            }
            // The setting is written to appsettings.json in the shared folder, not in the content
            // root.
            _applicationLogic.AddOrUpdateAppSetting<string>(key, connectionString, path);
            // The record logic is disposed before the reload and re-initialized only after it, so
            // it picks up the new connection.
            _RecordLogic.Dispose();
            _configRoot.Reload();
            foreach (var provider in _configRoot.Providers)
            {
                if (provider is ChainedConfigurationProvider)
                {
                    var cp = (ChainedConfigurationProvider)provider;
                    // ChainedConfigurationProvider does not expose its inner configuration. It is
                    // read through the private field _config so nested roots also reload. If that
                    // field is not found, GetValue throws.
                    FieldInfo fi = typeof(ChainedConfigurationProvider).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic);
                    IConfiguration configurationRoot = (IConfiguration)fi.GetValue(cp);
                    if (configurationRoot is IConfigurationRoot)
                    {
                        ((IConfigurationRoot)configurationRoot).Reload();
                    }
                }
            }
            // This must come after every reload, or the old connection string would still be read.
            _RecordLogic.Initialize();

        }

        /// <summary>
        /// It checks if the database version supports current codebase version
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public DatabaseNeedForMigrationType DoesDatabaseVersionSupportCodeBaseVersion(string connectionString)
        {

            string EFMigrationQuery = "Select * from __EFMigrationsHistory";
            // Only Item1 of each history row is used, as the migration id.
            List<Tuple<string,string>> appliedMigrations = _dbHelper.GetTableRowsFromConnectionString(connectionString, EFMigrationQuery);
            var migrations = _context.GetService<IMigrationsAssembly>();
            IReadOnlyDictionary<string, TypeInfo> migrationsDictionary = migrations.Migrations;
            List<string> migrationNames = new List<string>();
            foreach (KeyValuePair<string, TypeInfo> migration in migrationsDictionary)
            {
                migrationNames.Add(migration.Key);
            }
            List<string> appliedMigrationsByName = new List<string>();
            foreach (Tuple<string,string> migration in appliedMigrations)
            {
                appliedMigrationsByName.Add(migration.Item1);
            }
            // Migrations known to this build but missing from the database are checked first. They
            // take precedence even if the database also has unknown migrations.
            List<string> updateDatabaseMigrations = migrationNames.Except(appliedMigrationsByName).ToList();
            if (updateDatabaseMigrations.Any())
            {
                return DatabaseNeedForMigrationType.MigrateFromOldDatabaseToNew;
            }
            // Migrations in the database that this build does not know mean the schema is newer
            // than the code. For example, history {A,B,C} against code {A,B} gives this result.
            List<string> unknownMigrations = appliedMigrationsByName.Except(migrationNames).ToList();
            if (unknownMigrations.Any())
            {
                return DatabaseNeedForMigrationType.YouNeedToUpdateYourBelroNiaClient;
            }
            return DatabaseNeedForMigrationType.NoNeedForMigration;
        }

        /// <summary>
        /// Parses connection string Fields to databaseViewmodel
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseViewModel"></param>
        public void ParseConnectionStringToDatabaseViewModel(string connectionString, DatabaseViewModel databaseViewModel)
        {
            // Fields are split on semicolons, so a value that contains one is cut short.
            List<string> connectionFields = connectionString.Split(';').ToList();
            databaseViewModel.ServerName = ParseSingleField(_DataSource, connectionFields);
            databaseViewModel.DatabaseName = ParseSingleField(_InitialCatalog, connectionFields);
            databaseViewModel.UserId = ParseSingleField(_UserId, connectionFields);
            string Password = ParseSingleField(_Password, connectionFields);
            databaseViewModel.Password = Password;
            // Password is never null here, because ParseSingleField returns an empty string when
            // the field is absent.
            databaseViewModel.PasswordLength = Password.Length;
            // Integrated Security set to True, Yes or SSPI means Windows authentication.
            databaseViewModel.IsWindowsAuthentication = ParseSingleField(_IntegratedSecurity, connectionFields).ToLowerInvariant() is "true" or "yes" or "sspi";
            databaseViewModel.CommandText = "SELECT name FROM master.sys.databases";



        }

        /// <summary>
        /// check if the provided user is admin
        /// </summary>
        public void CheckIfUserIsAdmin()
        {


        }


        /// <summary>
        /// Parses single Field for a given Connectionstring property
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        public string ParseSingleField(string fieldName, List<string> fields)
        {
            // The match is a case-insensitive substring search. SingleOrDefault throws if more
            // than one field contains the name.
            string field = fields.SingleOrDefault(m => m.Contains(fieldName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(field))
            {
                int index = field.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase);
                // The value is everything after the first equals sign following the name, with
                // surrounding spaces and double quotes trimmed. For example, " Data Source = srv1 "
                // becomes "srv1" and Password="a=b" becomes "a=b".
                field = field[(index + fieldName.Length)..];
                return field[(field.IndexOf('=') + 1)..].Trim().Trim('"');
            }
            return "";
        }



        public void Migrate()
        {
            // This applies all pending EF Core migrations using the context's current connection.
            _context.Database.Migrate();
        }

        public void Dispose()
        {
            // This disposes the injected context, so the service must not be used afterwards.
            _context.Dispose();


        }



    }
}
