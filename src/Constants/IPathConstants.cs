namespace Lorvitor.Datastore.Constants
{
    public interface IPathConstants
    {
        string ProgramDataBelroNia { get; }
        /// <summary>
        /// The path where the config.json is stored. This file holds the path to all important file and folders.
        /// </summary>
        string ConfigFile { get; }
        string DefaultParameterDir { get; }

        /// <summary>
        /// C:\ProgramData\Lorvitor Medical\BelroNia
        /// </summary>
        string CommonApplicationBelroNia { get; }
        /// <summary>
        /// This is where the parameter-list folder is stored. (Default.cache)
        /// Should be under C:\Users\UserName\AppData\Roaming\Lorvitor Medical\BelroNia\Data
        /// </summary>
        string ParameterListDir { get; }

        /// <summary>
        /// The parameter files or cache files are stored here. 
        /// </summary>
        string DefaultData { get; }

        string DocumentsPath { get; }

        /// <summary>
        /// C:\Users\UserName\AppData\Roaming\Lorvitor Medical\BelroNia
        /// </summary>
        string AppDataRoamingPath { get;}
        /// <summary>
        /// The Shared folder that hold the appsettings.json, exportset.json and the preset.ncf
        /// </summary>
        string SharedFolder { get; }


    }

}
