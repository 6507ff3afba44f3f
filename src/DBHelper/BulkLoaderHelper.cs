/*
 * Copies lists of objects into a SQL Server table in batches. Flush sets up the DataTable columns
 * once from the first item, and PopulateDataTable adds one row per item. WriteToDatabase
 * bulk-copies the buffered rows and empties the buffer whenever commitBatchSize rows are held, and
 * once more at the end. Columns and values are matched by position, so both reflection passes must
 * see the same property order.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Reflection;

namespace Lorvitor.Datastore.DBHelper
{
    public class PropModel {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class BulkLoaderHelper
    {
        protected string tableName;
        protected DataTable dataTable = new DataTable();
        protected int recordCount;
        protected int commitBatchSize;
        private readonly string _connectionString;

        public BulkLoaderHelper(String tableName, int commitBatchSize, string connectionString)
        {
            this.tableName = tableName;
            // Replaces the field's initial table with one named after the destination table.
            this.dataTable = new DataTable(tableName);
            this.recordCount = 0;
            this.commitBatchSize = commitBatchSize;
            _connectionString = connectionString;
        }

        private async Task WriteToDatabase()
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                using SqlBulkCopy bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.UseInternalTransaction, null)
                {
                    DestinationTableName = tableName,
                    BulkCopyTimeout = 300
                };
                // Each write opens a fresh connection. With no column mappings set, DataTable
                // columns map to the table's columns by ordinal.
                connection.Open();
                await bulk.WriteToServerAsync(this.dataTable);
                connection.Close();
            }
            // Clear drops the rows but keeps the columns, so the next batch reuses them.
            dataTable.Clear();
            recordCount = 0;
        }

        private void InitializeStructures<T>(T obj) where T : class
        {
            PropertyInfo[] pinfo = obj.GetType().GetProperties();
            foreach (PropertyInfo p in pinfo)
            {
                var propertyType = p.PropertyType;
                // Only primitive, decimal and string properties become columns; DateTime, Guid,
                // nullable and class properties are skipped. Example: properties int Id, DateTime
                // At, string Name give the columns Id and Name.
                if (propertyType.IsPrimitive || (propertyType == typeof(decimal)) || (propertyType == typeof(string)))
                {
                    this.dataTable.Columns.Add(p.Name, p.PropertyType);
                }
            }
        }

        private void PopulateDataTable<T>(T pmValue) where T : class
        {
            DataRow row = this.dataTable.NewRow();
            int index = 0;

            PropertyInfo[] pinfo = pmValue.GetType().GetProperties();
            foreach (PropertyInfo p in pinfo)
            {
                var propertyType = p.PropertyType;
                if (propertyType.IsPrimitive || (propertyType == typeof(decimal)) || (propertyType == typeof(string)))
                {
                    row[index] = p.GetValue(pmValue);
                    index++;
                }
            }
            this.dataTable.Rows.Add(row);
            this.recordCount = this.recordCount + 1;
        }

        public async Task Flush<T>(List<T> listOfItems) where T : class
        {
            if (listOfItems == null || listOfItems.Count == 0)
                return;
            // Columns come from the first item's runtime type. Every item should share that type.
            // They are added once; a later Flush reuses them.
            if (this.dataTable.Columns.Count == 0)
                this.InitializeStructures(listOfItems[0]);
            foreach (T item in listOfItems)
            {
                PopulateDataTable(item);
                // Example: commitBatchSize 1000 and 2500 items write 1000, 1000, then the last 500
                // after the loop. A size of zero or less writes each row on its own.
                if (this.recordCount >= this.commitBatchSize)
                    await WriteToDatabase();
            }
            if (this.recordCount > 0)
                await WriteToDatabase();
        }
    }
}
