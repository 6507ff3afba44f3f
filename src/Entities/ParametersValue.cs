/*
 * Text value of one parameter for one record, keyed by the (ParameterId, RecordId) pair.
 */
using Microsoft.EntityFrameworkCore;

namespace Lorvitor.Datastore.Entities
{

    public class ParametersValue
    {
        public int ParameterId { get; set; }
        public Parameter Parameter { get; set; }
        public int RecordId { get; set; }
        public Record Record { get; set; }
        public string Value { get; set; }
    }
}
