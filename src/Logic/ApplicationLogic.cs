/*
 * Finds an installed application through the Windows uninstall registry key and maintains JSON
 * settings files in a shared folder. The three registry methods open the uninstall key under HKLM
 * and try the non-US subkey before the US one. As a side effect they set IsUsVersion, and they
 * turn every failure into a KeyNotFoundException. WriteToAppsettings edits appsettings.json
 * through AddOrUpdateAppSetting and then reloads the injected configuration root and any roots
 * nested behind chained providers. WriteToConfig and ReadFromConfig treat other files in the same
 * folder as flat string-to-string JSON objects. The JObject helpers load, recursively edit and
 * save arbitrary JSON files.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Logic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Serilog;
using Newtonsoft.Json;
using System.Reflection;

namespace Lorvitor.Datastore.Logic
{
    /// <summary>
    /// Holds the injected configuration as a root so it can be reloaded after settings files are
    /// rewritten, plus the shared-folder path constants that every file path here is built from.
    /// </summary>
    public class ApplicationLogic : IApplicationLogic
    {
        private IConfigurationRoot _configRoot { get; set; }
        private string _rootPath;
        private Constants.IPathConstants _pathConstants;

        public ApplicationLogic(IConfiguration configuration, IWebHostEnvironment env, IPathConstants pathConstants)
        {
            _rootPath = env.ContentRootPath;
            _pathConstants = pathConstants;
            // The cast requires the injected IConfiguration to be an IConfigurationRoot; any other
            // implementation makes construction fail with InvalidCastException.
            _configRoot = (IConfigurationRoot)configuration;
        }

        public string NoxturnalApplicationRegistryPath
        {
            get
            {
                // The path is relative and has no leading backslash, because
                // RegistryKey.OpenSubKey takes a path below the key it is called on, here HKLM.
                return $"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            }
        }

        /// <summary>
        /// Stays null until one of the registry methods has run. It becomes false when the non-US
        /// subkey exists and true when it does not, even if the US subkey then also turns out to be
        /// missing.
        /// </summary>
        public bool? IsUsVersion { get; set; }

        public CultureInfo GetCultureInfo()
        {
            return CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Determine from the registry whether the US version of noxturnal is installed
        /// </summary>
        public void GetNoxturnalCulture()
        {
            using RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);
            // If the uninstall key itself is absent, OpenSubKey returns null, and the next call
            // throws NullReferenceException inside this try, so it ends up in the same catch.
            try
            {
                RegistryKey noxturnalkey = uninstallKey.OpenSubKey("Noxturnal_is1");
                if (noxturnalkey == null)
                {
                    IsUsVersion = true;
                    // Only this method throws when neither subkey exists; the path and version
                    // methods instead fail on the null key a few lines later.
                    noxturnalkey = uninstallKey.OpenSubKey("Noxturnal US_is1") ?? throw new KeyNotFoundException("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;
                }
                // The opened install key is released when the method ends, as the Uninstall key is.
                using RegistryKey installKey = noxturnalkey;

            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal Culture in the registry", ex.Message);
                // The original exception type is replaced, so callers see only
                // KeyNotFoundException. The detail survives only in the logged message.
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }

        /// <summary>
        /// Get noxturnal Applicaiton path from registry
        /// </summary>
        /// <returns></returns>
        public string GetNoxturnalApplicationPath()
        {
            using RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);
            try
            {
                RegistryKey noxturnalkey = uninstallKey.OpenSubKey("Noxturnal_is1");
                if (noxturnalkey == null)
                {
                    IsUsVersion = true;
                    // A missing US subkey leaves noxturnalkey null. The GetValue call below then
                    // throws NullReferenceException, which the catch converts.
                    noxturnalkey = uninstallKey.OpenSubKey("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;
                }
                using RegistryKey installKey = noxturnalkey;
                // A missing InstallLocation value yields null, and ToString throws; that failure
                // is also caught and rethrown as KeyNotFoundException.
                string nxInstallPath = noxturnalkey.GetValue("InstallLocation").ToString();
                Log.Information("InstallPath: " + nxInstallPath);
                // Path.Combine adds the separator as needed, e.g. an install location of C:\Apps\X
                // gives C:\Apps\X\LorvitorCmd.exe.
                string lorvitorCmdPath = Path.Combine(nxInstallPath, @"LorvitorCmd.exe");
                if (!File.Exists(lorvitorCmdPath))
                {
                    // This exception is caught by the catch below as well, so a missing executable
                    // is reported to callers as the same KeyNotFoundException as a missing key.
                    throw new FileNotFoundException("Noxturnal application not found in the registry");
                }
                return lorvitorCmdPath;
            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal installation path in the registry", ex.Message);
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }

        /// <summary>
        /// Get noxturnal Applicaiton version from registry
        /// </summary>
        /// <returns></returns>
        public string GetNoxturnalApplicationVersion()
        {
            using RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(NoxturnalApplicationRegistryPath);
            try
            {
                RegistryKey noxturnalkey = uninstallKey.OpenSubKey("Noxturnal_is1");
                if (noxturnalkey == null)
                {
                    IsUsVersion = true;
                    noxturnalkey = uninstallKey.OpenSubKey("Noxturnal US_is1");
                }
                else
                {
                    IsUsVersion = false;
                }
                using RegistryKey installKey = noxturnalkey;
                string lorvitorVersion = "";

                // Without a DisplayVersion value, the version is cut from DisplayName. The US
                // prefix must be stripped first because the non-US prefix is its leading part.
                // Stripping that one first would leave "US 6.2.1" instead of "6.2.1".
                if (noxturnalkey.GetValue("DisplayVersion") == null)
                {
                    lorvitorVersion = noxturnalkey.GetValue("DisplayName").ToString();
                    lorvitorVersion = lorvitorVersion.Replace("Lorvitor Medical Noxturnal US ", "").Replace("Lorvitor Medical Noxturnal ", "");
                }
                else
                {
                    lorvitorVersion = noxturnalkey.GetValue("DisplayVersion").ToString();
                }

                return lorvitorVersion;
            }
            catch (Exception ex)
            {
                Log.Error("Cannot find noxturnal version path in the registry", ex.Message);
                throw new KeyNotFoundException("Key nout found in registry, Please check if noxturnal is installed on the machine");
            }
        }

        /// <summary>
        /// Writes one setting into the shared appsettings.json and makes the running configuration
        /// pick it up without a restart.
        /// </summary>
        public void WriteToAppsettings<T>(string key, T value)
        {
            string filePath = Path.Combine(_pathConstants.SharedFolder, "appsettings.json");

            // AddOrUpdateAppSetting swallows its own errors, so the reloads below still run when
            // the write failed.
            AddOrUpdateAppSetting(key, value, filePath);
            _configRoot.Reload();

            foreach (var provider in _configRoot.Providers)
            {
                if (provider is ChainedConfigurationProvider chained)
                {
                    // A chained provider wraps another configuration. Its private _config field is
                    // read by reflection so that a wrapped root can be reloaded as well, since
                    // reloading the outer root alone does not reach it.
                    var fi = typeof(ChainedConfigurationProvider).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic);
                    var configuration = (IConfiguration)fi.GetValue(chained);
                    if (configuration is IConfigurationRoot root)
                        root.Reload();
                }
            }
        }

        public void WriteToConfig(string key, string value, string fileName)
        {
            string filePath = Path.Combine(_pathConstants.SharedFolder, fileName);
            // A missing or empty file starts a new dictionary.
            string jsonString = File.Exists(filePath) ? OpenAndRead(filePath) : "";
            Dictionary<string, string> keyValuePairs;
            if (string.IsNullOrEmpty(jsonString))
            {
                keyValuePairs = new Dictionary<string, string>();
            }
            else
            {
                // System.Text.Json converts only string values into this dictionary type. A file
                // holding numbers, booleans or nested objects makes Deserialize throw
                // JsonException, which this method does not catch.
                keyValuePairs = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonString);
            }

            // TryAdd fails on an existing key, and the indexer then overwrites it, so the call
            // acts as an upsert.
            if (!keyValuePairs.TryAdd(key, value))
            {
                keyValuePairs[key] = value;
            }

            string strJson = System.Text.Json.JsonSerializer.Serialize(keyValuePairs);
            // File.Create truncates an existing file, so the whole dictionary is rewritten every
            // time.
            using (FileStream fileStream = File.Create(filePath))
            {
                var encodedText = Encoding.ASCII.GetBytes(strJson);
                fileStream.Write(encodedText, 0, encodedText.Length);
            }
        }

        /// <summary>
        /// Supports keys of at most two levels. "Logging:LogLevel:Default" splits into three
        /// segments, but only "Logging" and "LogLevel" are used, so the whole LogLevel value is
        /// replaced.
        /// </summary>
        public void AddOrUpdateAppSetting<T>(string key, T value, string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var jsonObj = JObject.Parse(json);
                var keySegments = key.Split(':');
                var sectionKey = keySegments[0];
                if (keySegments.Length > 1)
                {
                    var childKey = keySegments[1];
                    // If the section is absent, jsonObj[sectionKey] is null and the assignment
                    // throws. The catch then logs it, and the file is left untouched because it is
                    // only opened after this point.
                    jsonObj[sectionKey][childKey] = JToken.FromObject(value);
                }
                else
                {
                    jsonObj[sectionKey] = JToken.FromObject(value);
                }

                var output = jsonObj.ToString(Formatting.Indented);

                // FileMode.Create truncates the file, and the output is indented JSON.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(output);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Information("Error writing app settings" + ex.Message);
                // Errors are logged and printed but not rethrown, so callers cannot tell whether
                // the setting was saved.
                Console.WriteLine("Error writing app settings");
            }
        }

        public JObject LoadJsonFromFile(string filePath)
        {
            using (StreamReader reader = File.OpenText(filePath))
            using (var jsonReader = new JsonTextReader(reader))
            {
                // The cast throws InvalidCastException when the file's root value is an array or a
                // primitive rather than an object.
                return (JObject)JToken.ReadFrom(jsonReader);
            }
        }

        /// <summary>
        /// Searches depth-first and sets every property named key to newValue as a string token,
        /// whatever its former type. The return only ends the current level, so same-named
        /// properties in other nested objects are still updated. Objects inside arrays are skipped,
        /// because their array elements are not JProperty items.
        /// </summary>
        public void UpdateJsonValue(JToken json, string key, string newValue)
        {
            foreach (var item in json.Children())
            {
                if (item is JProperty property)
                {
                    if (property.Name == key)
                    {
                        property.Value = newValue;
                        return;
                    }
                    else if (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                    {
                        UpdateJsonValue(property.Value, key, newValue);
                    }
                }
            }
        }

        public void SaveJsonToFile(JObject json, string filePath)
        {
            // File.CreateText overwrites the file, and the writer's default formatting saves the
            // JSON without indentation.
            using (StreamWriter fileWriter = File.CreateText(filePath))
            using (var jsonWriter = new JsonTextWriter(fileWriter))
            {
                json.WriteTo(jsonWriter);
            }
        }

        /// <summary>
        /// Returns "" when the file is empty or newly created, and null when the file has content
        /// but lacks the key. A missing file is created empty as a side effect.
        /// </summary>
        public string ReadFromConfig(string key, string fileName)
        {
            string filePath = Path.Combine(_pathConstants.SharedFolder, fileName);
            if (!File.Exists(filePath))
            {
                // The empty using statement disposes the new stream at once, so OpenAndRead can
                // open the file next.
                using (File.Create(filePath)) ;
            }
            string jsonString = OpenAndRead(filePath);

            if (string.IsNullOrEmpty(jsonString))
            {
                return "";
            }

            Dictionary<string, string> keyValuePairs = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonString);
            return keyValuePairs.FirstOrDefault(x => x.Key == key).Value;
        }

        /// <summary>
        /// Reads the whole file in a single call and decodes as many bytes as the read returned as
        /// UTF-8. FileShare.Read lets other readers open the file at the same time but blocks
        /// writers.
        /// </summary>
        public string OpenAndRead(string path)
        {
            string fileContent = "";
            using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An empty file returns "" before a zero-length buffer is allocated.
                if (fileStream.Length == 0) return fileContent;
                byte[] buffer = new byte[fileStream.Length];
                var asyncResult = fileStream.BeginRead(buffer, 0, buffer.Length, null, null);
                int bytesRead = fileStream.EndRead(asyncResult);
                fileContent = Encoding.UTF8.GetString(buffer, 0, bytesRead);
            }
            return fileContent;
        }

        public string ReadFromAppSettings(string key)
        {
            // The key uses colon-separated section paths such as "Section:Child". Value is null
            // both for a missing key and for a section that has children.
            return _configRoot.GetSection(key).Value;
        }
    }
}
