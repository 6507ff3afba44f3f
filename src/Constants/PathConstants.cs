using System;

namespace Lorvitor.Datastore.Constants
{
    public class PathConstants : IPathConstants
    {
        public PathConstants() { }

        /// <summary>
        /// Gives the same path as CommonApplicationBelroNia; both must change together.
        /// </summary>
        public string ProgramDataBelroNia => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvitor Medical", "BelroNia");
        
        /// <summary>
        /// The path where the config.json is stored. This file holds the path to all important file and folders.
        /// </summary>
        public string ConfigFile => System.IO.Path.Combine(this.ProgramDataBelroNia, "config.json");
        /// <summary>
        /// Lives under the machine-wide folder, not the per-user roaming folder.
        /// </summary>
        public string DefaultParameterDir => System.IO.Path.Combine(this.ProgramDataBelroNia, "Data", "I-01");

        /// <summary>
        /// C:\ProgramData\Lorvitor Medical\BelroNia
        /// </summary>
        public string CommonApplicationBelroNia => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvitor Medical", "BelroNia");
        /// <summary>
        /// This is where the parameter-list folder is stored. (Default.cache)
        /// Should be under C:\Users\UserName\AppData\Roaming\Lorvitor Medical\BelroNia\Data
        /// </summary>
        public string ParameterListDir => System.IO.Path.Combine(this.AppDataRoamingPath, "Data", "parameter-list");

        /// <summary>
        /// The parameter files or cache files are stored here. 
        /// </summary>
        public string DefaultData => System.IO.Path.Combine(this.AppDataRoamingPath, "default_data");

        /// <summary>
        /// C:\Users\UserName\Documents
        /// </summary>
        public string DocumentsPath => System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// C:\Users\UserName\AppData\Roaming\Lorvitor Medical\BelroNia
        /// </summary>
        public string AppDataRoamingPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorvitor Medical", "BelroNia");
        /// <summary>
        /// Uses the 32-bit Program Files folder.
        /// </summary>
        public string BELRONIAInstallationPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Lorvitor Medical", "BelroNia");
        /// <summary>
        /// Depends on BELRONIAInstallationPath, so moving the install path also moves the Shared
        /// folder.
        /// </summary>
        public string SharedFolder => System.IO.Path.Combine(this.BELRONIAInstallationPath, "Shared");
       

    }
}
