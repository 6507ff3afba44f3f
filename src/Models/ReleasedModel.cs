using ElectronNET.API.Entities;
using System;
using System.ComponentModel.DataAnnotations;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Released model is used to send release and version information
    /// </summary>
    public class ReleasedModel
    {
        /// <summary>
        /// The release date
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// The release version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Runtime versions and operating system, shown next to the release information.
        /// </summary>
        public string ElectronVersion { get; set; }
        public string ChromeVersion { get; set; }
        public string V8 { get; set; }
        public string CurrentOS { get; set; }

    }
}
