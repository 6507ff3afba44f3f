/*
 * Turns a record query description into text fragments passed as parameters to a SQL procedure
 * built by BuildSqlProcedureHelper: column lists, paging clauses, ORDER BY and WHERE clause.
 * Column ids appear bracketed as column names, and filter values are embedded as literals, numeric
 * ones bare and others single-quoted with inner quotes doubled. AddProcedureParameter calls
 * FilterBuilder to write the conditions after "where ".
 */
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lorvitor.Datastore.DBHelper
{
    public class DBParameterHelper : IDBParameterHelper
    {

        public void MINMAXProcedureParameter(BuildSqlProcedureHelper helper, int id)
        {
            helper.AddParameter("@id", id);
        }

        public void AddProcedureParameter(BuildSqlProcedureHelper helper, RecordModel model, List<ParameterViewModel> paramViewModel)
        {
            var idString = new StringBuilder();

            var listString = new StringBuilder();
            var convertListString = new StringBuilder();

            // Three lists are built in step: bracketed ids, bare ids, and a select list in which
            // Number-typed columns are cast. Example: ids 3 (Number) and 7 give "[3],[7]", "3,7"
            // and "TRY_CAST([3] as decimal(9,1)) as [3],[7]".
            for (int i = 0; i < paramViewModel.Count; i++)
            {
                idString.AppendFormat("[{0}]", paramViewModel[i].Id);
                listString.AppendFormat("{0}", paramViewModel[i].Id);

                if (paramViewModel[i].Type == (int)Types.DataType.Number)
                {
                    convertListString.AppendFormat("TRY_CAST([{0}] as decimal(9,1)) as [{0}]", paramViewModel[i].Id);
                }
                else
                {
                    convertListString.AppendFormat("[{0}]", paramViewModel[i].Id);
                }

                // A comma follows every element except the last, so an empty parameter list yields
                // three empty strings.
                if (paramViewModel.Count - 1 != i)
                {
                    idString.Append(",");
                    listString.Append(",");
                    convertListString.AppendFormat(",");
                }
            }

            // A sort column not among the requested parameters is appended to @ParameterIds only,
            // so it can be ordered on; sort id 9 turns "[3],[7]" into "[3],[7],[9]".
            if (model.SortColumn != null && model.SortColumn.Id != 0 && !paramViewModel.Any(m => m.Id == model.SortColumn.Id))
            {
                idString.Append(",");
                idString.AppendFormat("[{0}]", model.SortColumn.Id);
            }

            helper.AddParameter("@ParameterIds", idString.ToString());
            helper.AddParameter("@List", listString.ToString());
            helper.AddParameter("@ParameterWithConvertion", convertListString.ToString());

            // Paging is off when Rows is 0: both @Offset and @Limit become empty strings whatever
            // Offset holds. Rows 50 and Offset 100 give "OFFSET 100 ROWS" and "FETCH NEXT 50 ROWS
            // ONLY".
            var offsetStr = "";
            if (model.Rows != 0)
                offsetStr = string.Format("OFFSET {0} ROWS", model.Offset.ToString());

            helper.AddParameter("@Offset", offsetStr);

            var rowStr = "";
            if (model.Rows != 0)
                rowStr = string.Format("FETCH NEXT {0} ROWS ONLY", model.Rows.ToString());

            helper.AddParameter("@Limit", rowStr);

            // A missing SortColumn or a sort id of 0 falls back to ordering by the Id column;
            // otherwise Desc chooses descending or ascending order.
            if (model.SortColumn != null && model.SortColumn.Id != 0 && model.SortColumn.Desc == true)
            {
                helper.AddParameter("@OrderCol", string.Format("ORDER BY [{0}] DESC", model.SortColumn.Id));
            }
            else if (model.SortColumn != null && model.SortColumn.Id != 0 && model.SortColumn.Desc == false)
            {
                helper.AddParameter("@OrderCol", string.Format("ORDER BY [{0}]", model.SortColumn.Id));
            }
            else
            {
                helper.AddParameter("@OrderCol", "ORDER BY [Id]");
            }

            var filterString = new StringBuilder();
            Console.WriteLine("model.IsAllRecords: " + model.IsAllRecords.ToString() + " Filter Count: " + model.Filters?.Count.ToString());
            // IsAllRecords overrides any filters. Otherwise filters are written only when at least
            // one filter id matches a requested parameter; with no filters, or none matching, the
            // clause is "where Id=-1".
            if (model.IsAllRecords == true)
            {
                filterString.Append("where 1=1");
            }
            else
            {
                if (model.Filters?.Count > 0)
                {
                    var knownFilterIds = model.Filters.Select(m => m.Id).Intersect(paramViewModel.Select(m => m.Id));
                    if (knownFilterIds.Any())
                    {
                        filterString.Append("where ");
                        FilterBuilder(filterString, model.Filters, paramViewModel);
                    }
                    else
                    {
                        filterString.Append("where Id=-1");
                    }
                }
                else
                {
                    filterString.Append("where Id=-1");
                }
            }
                

            helper.AddParameter("@FilterConstrain", filterString.ToString());
        }

        public void FilterBuilder(StringBuilder builder, List<FilterModel> Filters, List<ParameterViewModel> paramViewModels)
        {
            // Filters whose Id is not among the parameters are skipped and the rest are joined
            // with AND; hasCondition keeps the first written condition free of a leading AND even
            // when earlier filters were skipped.
            var hasCondition = false;
            for (int i = 0; i < Filters.Count; i++)
            {
                if (paramViewModels.Any(m => m.Id == Filters[i].Id))
                {
                    if (hasCondition)
                        builder.Append(" AND ");
                    hasCondition = true;

                    switch (Filters[i].UnitOptionType)
                    {
                        case Types.UnitOptionType.LessThanOrEqual:
                            // Numeric comparisons cast both sides to decimal(9,1); a column value
                            // that cannot be cast becomes NULL and so does not satisfy the
                            // condition.
                            builder.AppendFormat("TRY_CAST([{0}] as decimal(9,1))<=TRY_CAST({1} as decimal(9,1))", Filters[i].Id, SqlValueLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.GreaterThanOrEqual:
                            builder.AppendFormat("TRY_CAST([{0}] as decimal(9,1))>=TRY_CAST({1} as decimal(9,1))", Filters[i].Id, SqlValueLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.RangeXY:
                            // Range values are "low,high"; only the first two comma parts are
                            // used, and a value without a comma throws IndexOutOfRangeException.
                            // Example: "5,10" gives BETWEEN 5 AND 10.
                            var generalValues = Filters[i].Value.Split(',');
                            builder.AppendFormat("TRY_CAST([{0}] as decimal(9,1)) BETWEEN {1} AND {2}", Filters[i].Id, SqlValueLiteral(generalValues[0]), SqlValueLiteral(generalValues[1]));
                            break;
                        case Types.UnitOptionType.TimespanBefore:
                        case Types.UnitOptionType.DateBefore:
                            // Date and timespan comparisons use the column uncast, so the result
                            // follows SQL Server's comparison of the column's own type with the
                            // literal.
                            builder.AppendFormat("[{0}]<{1}", Filters[i].Id, SqlValueLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.TimeSpanAfter:
                        case Types.UnitOptionType.DateAfter:
                            builder.AppendFormat("[{0}]>{1}", Filters[i].Id, SqlValueLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.TimespanRange:
                        case Types.UnitOptionType.DateRange:
                            var sqlValues = Filters[i].Value.Split(',');
                            builder.AppendFormat("[{0}] BETWEEN {1} AND {2}", Filters[i].Id, SqlValueLiteral(sqlValues[0]), SqlValueLiteral(sqlValues[1]));
                            break;
                        case Types.UnitOptionType.Contains:
                            // Text matches only double single quotes; a % or _ in the value keeps
                            // its LIKE meaning.
                            builder.AppendFormat("[{0}] like '%{1}%'", Filters[i].Id, EscapeSqlLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.DoesNotContain:
                            builder.AppendFormat("[{0}] not like '%{1}%'", Filters[i].Id, EscapeSqlLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.Equals:
                            builder.AppendFormat("[{0}]= '{1}'", Filters[i].Id, EscapeSqlLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.StartsWith:
                            builder.AppendFormat("[{0}] like '{1}%'", Filters[i].Id, EscapeSqlLiteral(Filters[i].Value));
                            break;
                        case Types.UnitOptionType.EndsWith:
                            builder.AppendFormat("[{0}] like '%{1}'", Filters[i].Id, EscapeSqlLiteral(Filters[i].Value));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted literal, e.g. it's becomes
        /// it''s; null passes through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Values that parse as an invariant-culture decimal are emitted bare in invariant form,
        /// e.g. "12.50" gives 12.50 and "1e3" gives 1000; anything else, including null (treated as
        /// empty), becomes a quoted, escaped string such as 'abc'.
        /// </summary>
        private static string SqlValueLiteral(string value)
        {
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return number.ToString(CultureInfo.InvariantCulture);
            return "'" + EscapeSqlLiteral(value ?? string.Empty) + "'";
        }
    }
}
