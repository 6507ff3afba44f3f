/*
 * One data set row, keyed by a Guid and identified by a unique FolderPath; it carries run counts,
 * status, last run time and error text.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Lorvitor.Datastore.Entities
{

    public class DataSet
    {
        public Guid Id { get; set; }
        public string FolderPath { get; set; }

        [Column(TypeName = "nvarchar(50)")]
        public string Name { get; set; }
        public bool Active { get; set; }
        public int Count { get; set; }
        public DateTime? LastRun { get; set; }
        public int? Status { get; set; }
        public string ErrorMessage { get; set; }
        public bool? NewParameter { get; set; }
        public int Success { get; set; }
        public int? Failed { get; set; }
    }
}
