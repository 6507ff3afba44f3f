using ElectronNET.API.Entities;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Save File Model is used for the electron save file functionality
    /// </summary>
    public class SaveFileModel : ISaveFileModel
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
        /// The file path of the export file
        /// </summary>
        public string FilePath { get; set; }



        /// <summary>
        /// Record Id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// The export Method
        /// <para>0: HDF5</para>
        /// <para>1: CSV</para>
        /// <para>2: TABULAR</para>
        /// </summary>
        public int Method { get; set; }

    }
}
