/*
 * Runs one stored procedure through an Entity Framework context and hands each result row to a
 * callback. Parameters gather in a list through AddParameter and are bound to the command when
 * ExecuteProcedure runs. They stay in the list across calls until RemoveAllParameters clears them.
 * Disposing the helper disposes the context it was given, so the caller must not use that context
 * afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Lorvitor.Datastore.Entities;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Lorvitor.Datastore.DBHelper
{
    public class BuildSqlProcedureHelper : IDisposable
    {
        private readonly string _Procedure;
        private readonly List<SQLParameterModel> _SQLParameters;
        private readonly Context _Context;

        public BuildSqlProcedureHelper(string procedure, Context context)
        {
            _Procedure = procedure;
            _SQLParameters = new List<SQLParameterModel>();
            _Context = context;
        }

        public void AddParameter(string name, object value)
        {
            _SQLParameters.Add(new SQLParameterModel
            {
                ParameterName = name,
                Value = value
            });
        }

        public void RemoveAllParameters()
        {
            _SQLParameters.Clear();
        }

        public void Dispose()
        {
            _Context.Dispose();
        }

        /// <summary>
        /// The callback gets each row with false, then null with true once. A failure is logged
        /// and thrown to the caller, with no (null, true) call.
        /// </summary>
        public void ExecuteProcedure(Action<DbDataReader, bool> readerCallback)
        {
            try
            {
                using (var command = _Context.Database.GetDbConnection().CreateCommand())
                {
                    command.CommandText = _Procedure;
                    // With no parameters the procedure runs without arguments and nothing is
                    // logged.
                    if (_SQLParameters.Count > 0)
                    {
                        // This text only goes to the log; the values reach the database as
                        // DbParameter objects added below.
                        var builder = new StringBuilder();
                        builder.Append("EXEC dbo.get_records_with_filter_and_selected_params ");
                        _SQLParameters.ForEach(item =>
                        {
                            builder.Append(",").Append(item.ParameterName).Append('=').Append("'").Append(item.Value).Append("'");
                            var parameter = command.CreateParameter();
                            parameter.ParameterName = item.ParameterName;
                            parameter.Value = item.Value;
                            command.Parameters.Add(parameter);
                        });
                        Serilog.Log.Information(builder.ToString());
                    }
                    // StoredProcedure makes CommandText a procedure name, not a SQL statement.
                    command.CommandType = CommandType.StoredProcedure;
                    // Opens the context's connection so the command, created from that same
                    // connection, can execute.
                    _Context.Database.OpenConnection();
                    // With SequentialAccess the callback must read each row's columns in column
                    // order, without going back to an earlier column.
                    using (var dataReader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        while (dataReader.Read())
                        {
                            readerCallback.Invoke(dataReader, false);
                        }
                        readerCallback.Invoke(null, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex.Message);
                throw;
            }   
        }
    }

    public class SQLParameterModel
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }
}
