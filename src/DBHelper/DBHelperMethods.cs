/*
 * Runs ad-hoc SQL against a SQL Server instance described by a DatabaseViewModel and keeps the
 * Parameters table in line with incoming parameter lists. The query methods build a connection
 * string from the model's server name and either Windows or SQL login, wrap it in a throwaway
 * DbContext just to obtain and open a DbConnection, and read the first column (or first two) of
 * every row. The parameter methods use the caller's Context for reads and updates, while bulk
 * inserts go through BulkLoaderHelper using the productionDB connection string read once from
 * configuration.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.DBHelper
{
    public class DBHelperMethods : IDBHelper
    {
        List<Parameter> _Parameters;
        private readonly object _lockObject = new();
        private readonly object _lockParameterObject = new();
        /// <summary>
        /// Read from the productionDB entry at construction; only the bulk insert in
        /// ModifyOrCreateParameters uses it.
        /// </summary>
        private readonly string _connectionString;
        public DBHelperMethods(IConfiguration config)
        {
            _connectionString = config.GetConnectionString("productionDB");
        }

        public void GetDatabases(DatabaseViewModel databaseViewModel)
        {
            var trustedConnection = "False";
            var connectionString = "";
            // Windows authentication sets Integrated Security to SSPI with no user or password;
            // otherwise Integrated Security is False and the model's UserId and Password are added
            // as a SQL login.
            if (databaseViewModel.IsWindowsAuthentication == true)
            {
                trustedConnection = "SSPI";
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection }.ConnectionString;
            }
            else
            {
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection, ["User ID"] = databaseViewModel.UserId, ["Password"] = databaseViewModel.Password }.ConnectionString;
            }
            try
            {
                // A bare DbContext with no entity model serves only to obtain a connection for
                // these options.
                var context_options = new DbContextOptionsBuilder().UseSqlServer(connectionString);
                var dbList = new List<string>();
                using (DbContext dbContext = new DbContext(context_options.Options))
                {
                    using var command = dbContext.Database.GetDbConnection().CreateCommand();
                    // The SQL carried by the model is executed as given; only column 0 of each row
                    // is kept, converted with ToString.
                    command.CommandText = databaseViewModel.CommandText;
                    dbContext.Database.OpenConnection();
                    using var result = command.ExecuteReader();
                    while (result.Read())
                    {
                        dbList.Add(result[0].ToString());
                    }
                }
                databaseViewModel.Databases = dbList;
                // The four SQL Server system databases are dropped by exact, case-sensitive name;
                // List.Remove removes only the first match and does nothing when a name is absent.
                databaseViewModel.Databases.Remove("master");
                databaseViewModel.Databases.Remove("tempdb");
                databaseViewModel.Databases.Remove("model");
                databaseViewModel.Databases.Remove("msdb");
                databaseViewModel.ConnectionStatus = "Connection Success";
            }
            catch (Exception ex)
            {
                // Errors are not thrown: ConnectionStatus becomes "Connection Failed: " plus the
                // message, and Databases keeps its previous value because it is assigned only
                // after a successful read.
                databaseViewModel.ConnectionStatus = string.Format("Connection Failed: {0}", ex.Message);
            }
        }

        public async Task<List<string>> GetDataFromCustomQuery(DatabaseViewModel databaseViewModel, string[] queries)
        {
            var trustedConnection = "False";
            var connectionString = "";
            if (databaseViewModel.IsWindowsAuthentication == true)
            {
                trustedConnection = "SSPI";
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection }.ConnectionString;
            }
            else
            {
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection, ["User ID"] = databaseViewModel.UserId, ["Password"] = databaseViewModel.Password }.ConnectionString;
            }
            try
            {
                var context_options = new DbContextOptionsBuilder().UseSqlServer(connectionString);
                var dbList = new List<string>();
                using (DbContext dbContext = new DbContext(context_options.Options))
                {
                    using var command = dbContext.Database.GetDbConnection().CreateCommand();
                    dbContext.Database.OpenConnection();

                    // All queries share one open connection and one command; first-column values
                    // of every query are appended to a single list in order, so query boundaries
                    // are not kept.
                    foreach (string query in queries)
                    {
                        command.CommandText = query;
                        // The reader is disposed at the end of each iteration, which must happen
                        // before the next ExecuteReaderAsync, since a connection can have only one
                        // open reader unless multiple active result sets are enabled.
                        using var result = await command.ExecuteReaderAsync();
                        while (result.Read())
                        {
                            dbList.Add(result[0].ToString());
                        }
                    }
                }
                return dbList;
            }
            catch (Exception ex)
            {
                databaseViewModel.ConnectionStatus = string.Format("Connection Failed: {0}", ex.Message);
                // Unlike GetDatabases, failure both sets ConnectionStatus and is rethrown as a
                // DbUpdateException carrying only the original message.
                throw new DbUpdateException(ex.Message);
            }
        }

        /// <summary>
        /// Same steps as GetDatabases except that system databases are not filtered out, so every
        /// first-column value from CommandText lands in Databases.
        /// </summary>
        public void CreateCustomQuery(DatabaseViewModel databaseViewModel)
        {
            var trustedConnection = "False";
            var connectionString = "";
            if (databaseViewModel.IsWindowsAuthentication == true)
            {
                trustedConnection = "SSPI";
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection }.ConnectionString;
            }
            else
            {
                connectionString = new SqlConnectionStringBuilder { ["Server"] = databaseViewModel.ServerName, ["Integrated Security"] = trustedConnection, ["User ID"] = databaseViewModel.UserId, ["Password"] = databaseViewModel.Password }.ConnectionString;
            }
            try
            {
                var context_options = new DbContextOptionsBuilder().UseSqlServer(connectionString);
                var dbList = new List<string>();
                using (DbContext dbContext = new DbContext(context_options.Options))
                {
                    using var command = dbContext.Database.GetDbConnection().CreateCommand();
                    command.CommandText = databaseViewModel.CommandText;
                    dbContext.Database.OpenConnection();
                    using var result = command.ExecuteReader();
                    while (result.Read())
                    {
                        dbList.Add(result[0].ToString());
                    }
                }
                databaseViewModel.Databases = dbList;
                databaseViewModel.ConnectionStatus = "Connection Success";
            }
            catch (Exception ex)
            {
                databaseViewModel.ConnectionStatus = string.Format("Connection Failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// No exception handling here: connection or query errors propagate to the caller. Each row
        /// must have at least two columns; the first two become Item1 and Item2 via ToString.
        /// </summary>
        public List<Tuple<string, string>> GetTableRowsFromConnectionString(string connectionString, string query)
        {
            var context_options = new DbContextOptionsBuilder().UseSqlServer(connectionString);
            var tuples = new List<Tuple<string, string>>();
            using (DbContext dbContext = new DbContext(context_options.Options))
            {
                using var command = dbContext.Database.GetDbConnection().CreateCommand();
                command.CommandText = query;
                dbContext.Database.OpenConnection();
                using var result = command.ExecuteReader();
                while (result.Read())
                {
                    tuples.Add(new Tuple<string, string>(result[0].ToString(), result[1].ToString()));
                }
            }
            return tuples;
        }

        public async Task ModifyOrCreateParameters(List<Parameter> parameters, Context context)
        {
            try
            {

                bool hasModification = false;
                var updateInDatabase = new Dictionary<string, Parameter>();
                var addToDatabase = new Dictionary<string, Parameter>();

                var savedParams = context.Parameters.ToList();
                foreach (var newParam in parameters)
                {
                    if (!string.IsNullOrEmpty(newParam.Name))
                    {
                        // Names are matched case-insensitively by upper-casing both sides;
                        // SingleOrDefault throws if two saved parameters share a name in that
                        // form.
                        var existingParam = savedParams.SingleOrDefault(m => m.Name.ToUpper().Equals(newParam.Name.ToUpper(), StringComparison.CurrentCulture));

                        // An existing parameter is retyped only when its stored Type is STRING and
                        // the new Type differs; a parameter already of another type is left alone.
                        // Example: saved 'Temp' as STRING and incoming 'TEMP' with another type
                        // queues an update, while incoming 'Temp' as STRING changes nothing.
                        if (existingParam != null && existingParam.Type == (int)Types.UnitType.STRING && existingParam.Type != newParam.Type)
                        {
                            hasModification = true;
                            existingParam.Type = newParam.Type;
                            // Keys are upper-cased names, so for repeated incoming names only the
                            // first is queued; a repeat here is ignored without logging.
                            updateInDatabase.TryAdd(newParam.Name.ToUpper(), newParam);
                        }
                        else
                        if (existingParam == null)
                        {
                            hasModification = true;
                            // Unknown names are queued for insert; a later incoming parameter with
                            // the same upper-cased name is dropped and logged, so 'Flow' and
                            // 'FLOW' give one insert.
                            var success = addToDatabase.TryAdd(newParam.Name.ToUpper(), newParam);
                            if (success == false)
                            {
                                Log.Information("Can not add the duplicate key value for " + newParam.Name);
                            }
                        }
                    }
                }

                // With nothing new and nothing retyped, no database work is done at all.
                if (!hasModification)
                    return;

                if (updateInDatabase.Count > 0)
                {
                    var dbParamList = context.Parameters;
                    var paramsObj = updateInDatabase.Values.ToList();

                    foreach (Parameter param in paramsObj)
                    {
                        // Each queued parameter is fetched again from context.Parameters by its
                        // incoming name before its Type is set, and all updates are saved before
                        // any insert happens.
                        var updParam = dbParamList.SingleOrDefault(m => m.Name.Equals(param.Name));
                        updParam.Type = param.Type;
                    }

                    await context.SaveChangesAsync();
                }

                if (addToDatabase.Count > 0)
                {
                    // Inserts bypass the context and go through BulkLoaderHelper into the
                    // Parameters table on the productionDB connection, passing the count of queued
                    // rows.
                    var bulkLoader = new BulkLoaderHelper("Parameters", addToDatabase.Count, _connectionString);
                    var list = addToDatabase.Values.ToList();
                    await bulkLoader.Flush(list);
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                // The error is logged and rethrown unchanged, so callers still see the failure.
                throw;
            }
        }

        public async Task AddRangeOfParameters(List<Parameter> parameters, Context context)
        {
            try
            {
                var savedParams = context.Parameters.ToList();
                foreach (var newParam in parameters)
                {
                    // Only parameters whose Id is not already in the table are added; matching is
                    // by Id, not by name. SaveChangesAsync runs even when nothing was added.
                    if (!savedParams.Any(m => m.Id == newParam.Id))
                    {
                        context.Add(newParam);
                    }
                }

                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw;
            }
        }

        public Task<List<string>> GetDataFromCustomQuery(DatabaseViewModel databaseViewModel, string query)
        {
            throw new NotSupportedException();
        }
    }
}
