using Microsoft.Data.SqlClient;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.DBHelper
{
    public interface IDBHelper
    {

        /// <summary>
        /// Updates existing parameters or creates new ones, using the context that is passed in.
        /// </summary>
        Task ModifyOrCreateParameters(List<Parameter> parameters, Context context);

        Task AddRangeOfParameters(List<Parameter> parameters, Context context);


        /// <summary>
        /// Queries the database and returns name and rows found. 
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        List<Tuple<string, string>> GetTableRowsFromConnectionString(string connectionString, string query);

        /// <summary>
        /// Takes the properties of DatabaseViewModel and tries to build a connectionstring, after that it does a query
        /// against that database and returns the found databases.
        /// </summary>
        /// <param name="databaseViewModel"></param>
        void GetDatabases(DatabaseViewModel databaseViewModel);

        /// <summary>
        /// Takes several query strings at once and returns the results as strings.
        /// </summary>
        Task<List<string>>  GetDataFromCustomQuery(DatabaseViewModel databaseViewModel, string[] query);
    }

}
