/*
 * One record of a data set, linked by DatasetId, holding its path, sync and error state, and the
 * parameter values stored for it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Lorvitor.Datastore.Entities
{
    public class Record
    {
        public int Id { get; set; }
        [Column(TypeName = "varchar(100)")]
        public string RecordUniqueName { get; set; }
        public Guid DatasetId { get; set; }
        [Column(TypeName = "varchar(200)")]
        public string FullPath { get; set; }
        public DateTime? LastUpdated { get; set; }
        public bool? IsSynced { get; set; }
        public int? ErrorStatus { get; set; }
        public List<ParametersValue> ParametersValues { get; set; } 
    }
}
