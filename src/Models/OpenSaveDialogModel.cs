using ElectronNET.API.Entities;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Save File Model is used for the electron save file functionality
    /// </summary>
    public class OpenSaveDialogModel : ISaveFileModel
    {
     
        /// <summary>
        /// The Dialog title
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The Dialog export type
        /// </summary>
        public string Ext { get; set; }
        /// <summary>
        /// The default export path
        /// </summary>
        public string DefaultPath { get; set; }
        /// <summary>
        /// The buffer data to the export files
        /// </summary>
        public string Buffer { get; set; }




    }
}
