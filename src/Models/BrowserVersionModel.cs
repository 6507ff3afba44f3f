namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Browser version model is used to send browser version to frontend
    /// </summary>
    public class BrowserVersionModel
    {
        /// <summary>
        /// Version strings of the Electron runtime, passed to the front end for display.
        /// </summary>
        public string ChromeVersion { get; set; }
        public string V8EngineVersion { get; set; }
        public string ElectronVersion { get; set; }

    }
}
