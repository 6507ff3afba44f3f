using System.Collections.Generic;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Model to get the currect selected parameters on a record
    /// </summary>
    public class RecordsWithSelectedParametersModel
    {
        /// <summary>
        /// The list of parameters that have been filtered to a record
        /// </summary>
        public List<SQLProcedureParameterModel> SQLProcedureParameterModels { get; set; }
        /// <summary>
        /// The record ID
        /// </summary>
        public int? RecordId { get; set; }

        /// <summary>
        /// The total rows
        /// </summary>
        public int RowCount { get; set; }
    }
}
