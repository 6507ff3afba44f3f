namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Model to update noxturnal
    /// </summary>
    public class NoxturnalUpdateModel
    {
        /// <summary>
        /// Send back method
        /// </summary>
        public int CallbackMethod { get; set; }
        /// <summary>
        /// Send back commands
        /// </summary>
        public string Command { get; set; }
        /// <summary>
        /// Send back if it was succsesfull
        /// </summary>
        public bool Success { get; set; }
    }
}
