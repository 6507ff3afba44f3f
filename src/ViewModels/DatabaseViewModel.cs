/*
 * Carries a database server's connection settings, permission flags and query results, and turns
 * the settings into a SQL Server connection string.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Lorvitor.Datastore.ViewModels
{
    public class DatabaseViewModel 
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public string UserId { get; set; }
        public int PasswordLength { get; set; }
        public string Password { get; set; }
        public string ConnectionStatus { get; set; }
        public bool? IsConnection { get; set; }
        public bool IsNewDatabase { get; set; }
        public List<string> Databases { get; set; }
        public string CommandText { get; set; }
        public List<string> DatabaseResult { get; set; }
        public bool MigrationNeeded { get; set; }
        public bool? IsAdmin { get; set; }
        public bool? HasWritePermission { get; set; }
        public bool? HasReadPermission { get; set; }
        public bool? IsOwner { get; set; }
        public DatabaseUserViewModel DatabaseUser { get; set; }


        /// <summary>
        /// With Windows authentication the string uses integrated security and ignores UserId and
        /// Password; otherwise it embeds them as a SQL login. For server "srv", database "db" and
        /// Windows authentication it yields "Data Source=srv;Initial Catalog=db;Integrated
        /// Security=True". PasswordLength plays no part.
        /// </summary>
        public string CreateConnectionString()
        {
            var builder = new SqlConnectionStringBuilder()
            {
                DataSource = ServerName,
                InitialCatalog = DatabaseName,
            };

            if (IsWindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = UserId;
                builder.Password = Password;
            }
            return builder.ConnectionString;
        }
    }

}
