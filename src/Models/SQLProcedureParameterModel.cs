namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Models to get the selected parameter values
    /// </summary>
    public class SQLProcedureParameterModel
    {
        /// <summary>
        /// The parameter Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The parameter value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Parameter type (double, int, string)
        /// <para>0: All</para>
        /// <para>1: Int</para>
        /// <para>2: Double</para>
        /// <para>3: String</para>
        /// </summary>
        public int ParameterType { get; set; }
    }
}
