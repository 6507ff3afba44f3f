namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Error Message Model to verify connection
    /// </summary>
    public class ErrorMessageModel
    {
        /// <summary>
        /// Id to address the connect string
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Message to address the connect string
        /// </summary>
        public string Message { get; set; }
    }
}
