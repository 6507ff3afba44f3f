namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Min Max model is to mark the miniumim and maximum values on a 3 point filter
    /// </summary>
    public class MinMaxModel
    {
        /// <summary>
        /// The minimum value
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// The maximum value
        /// </summary>
        public double Max { get; set; }
    }
}
