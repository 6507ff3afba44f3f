namespace Lorvitor.Datastore.Models
{
    public enum ExportReportType
    {
        /// <summary>
        /// None is the default and means no format was picked.
        /// </summary>
        None = 0,
        /// <summary>
        /// The user exports to spreadsheet
        /// </summary>
        Excel = 1,
        /// <summary>
        /// User exports report to CSV
        /// </summary>
        CSV = 2,
    }
}
