using System;
using System.Linq;
using ElectronNET.API.Entities;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Message Box Model is used to send error information to process
    /// </summary>
    public class QuestionBoxModel
    {
     
        /// <summary>
        /// Record id
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The Title of the message box
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The Message of the message box
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The Button for the message box
        /// ["Ok", "Cancel"]
        /// </summary>
        public String[] Buttons { get; set; }
    
        /// <summary>
        /// Method - which Which client method should be invoked
        /// </summary>
        public int Method { get; set; }

        /// <summary>
        /// Result from process
        /// 0: None
        /// 1: Ok
        /// 9: Cancel
        /// </summary>
        public int Result { get; set; }


      
    }
}
