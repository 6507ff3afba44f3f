using ElectronNET.API.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Message Box Model is used to send message messages to process
    /// </summary>
    public class MessageBoxModel
    {
        /// <summary>
        /// The Message box Title
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The message box message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Run all Process 
        /// </summary>
        public  bool RunAllprocess { get; set; }

        /// <summary>
        /// Record id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Result from process
        /// 4: None
        /// 16: Error
        /// 32: Error
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Status of the process
        /// 0: Progress
        /// 1: Finished
        /// 2: Failed
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Electron JS Type (MessageBoxType)
        /// <para>0: None</para>
        /// <para>1: Info</para>
        /// <para>2: Error</para>
        /// <para>3: Question</para>
        /// <para>4: Waring</para>
        /// </summary>
        public int? Type { get; set; }
        /// <summary>
        /// A missing Type defaults to warning; any other value is cast straight to the Electron
        /// MessageBoxType without a range check.
        /// </summary>
        public MessageBoxType MessageType
        {
            get
            {
                // Without this check, casting a null Type would throw InvalidOperationException.
                if (!Type.HasValue)
                    return MessageBoxType.warning;
                return (MessageBoxType)Type;
            }            
        }
    }
}
