using ElectronNET.API.Entities;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Error Box Model is used to send error information to fronted
    /// </summary>
    public class ErrorBoxModel
    {

        /// <summary>
        /// The Title of the message box
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The description of the message box
        /// </summary>
        public string Message { get; set; }



    }
}
