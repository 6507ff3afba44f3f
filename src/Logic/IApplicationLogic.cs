/*
 * Declares application settings and environment lookups: the Noxturnal registry path, application
 * path, version and culture, and a nullable US-version flag. It also declares reading and writing
 * keyed values in config and appsettings files, and reading a file by its path.
 */
using System.Globalization;

namespace Lorvitor.Datastore.Logic
{
    public interface IApplicationLogic
    {

        string NoxturnalApplicationRegistryPath { get; }

        bool? IsUsVersion { get; set; }

        CultureInfo GetCultureInfo();

        void GetNoxturnalCulture();

        string GetNoxturnalApplicationPath();

        string GetNoxturnalApplicationVersion();

        void WriteToConfig(string key, string value, string fileName);
        void WriteToAppsettings<T>(string key, T value);
        void AddOrUpdateAppSetting<T>(string key, T value, string filePath);

        string ReadFromAppSettings(string key);

        string ReadFromConfig(string key, string fileName);

        string OpenAndRead(string path);

    }


}
