using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    /// <summary>
    /// The program as its start runs it: a working folder laid out as the installer would (the
    /// Shared settings, the registry file, c:\, the default data), the SQL Server stand-in, and
    /// the program's own host on a free loopback port.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public const string AdminPassword = "Admin-Pass1";
        public string Root { get; }
        public string Work { get; }
        public string Samples => Path.Combine(Root, "stubs", "lorvitorcmd", "samples");
        public string SharedSettings => Path.Combine(Work, "Lorvitor Medical", "BelroNia", "Shared", "appsettings.json");
        public SqlServerStandIn.SqlServer Sql { get; }
        public IHost Host { get; }
        public HttpClient Client { get; }
        public string ServerName => $"127.0.0.1,{Sql.Port}";

        public AppFixture()
        {
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "Lorvitor.Datastore.sln")))
            {
                Root = Path.GetDirectoryName(Root);
            }
            Work = Directory.CreateTempSubdirectory("lorvitor-").FullName;
            Directory.SetCurrentDirectory(Work);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Work, "config"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "cmd") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var tool = Directory.GetFiles(Path.Combine(Root, "stubs", "lorvitorcmd", "bin"), "LorvitorCmd.exe", SearchOption.AllDirectories).First();
            File.WriteAllText(Path.Combine(Work, "registry.reg"),
                "[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Noxturnal_is1]\n"
                + $"\"DisplayVersion\"=\"6.3.1.34323\"\n\"InstallLocation\"=\"{Path.GetDirectoryName(tool)}\"\n");
            Environment.SetEnvironmentVariable("LORVITOR_REGISTRY_FILE", Path.Combine(Work, "registry.reg"));
            Directory.CreateDirectory(Path.Combine(Work, "c:\\"));
            var defaultData = Path.Combine(Work, "config", "Lorvitor Medical", "BelroNia", "default_data", "parameter-list");
            Directory.CreateDirectory(defaultData);
            File.Copy(Path.Combine(Root, "stubs", "lorvitorcmd", "parameter-list", "night1.txt"), Path.Combine(defaultData, "night1.txt"));

            Sql = new SqlServerStandIn.SqlServer(0, Path.Combine(Work, "sql"), AdminPassword);
            Sql.Start();

            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(Work, "appsettings.json"));
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(Work, "appsettings.json")));
            settings["ConnectionStrings"]["productionDB"] = ConnectionString("BelroNia", "sa", AdminPassword);
            settings["FirstRun"] = "false";
            Directory.CreateDirectory(Path.GetDirectoryName(SharedSettings));
            File.WriteAllText(SharedSettings, settings.ToString());

            Host = Program.CreateHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
            Host.Start();
            var address = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address), Timeout = TimeSpan.FromMinutes(2) };
        }

        public string ConnectionString(string database, string user, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = ServerName, InitialCatalog = database, UserID = user, Password = password }.ConnectionString;
        }

        public T Setting<T>(string key) => JObject.Parse(File.ReadAllText(SharedSettings)).SelectToken(key).Value<T>();

        /// <summary>
        /// A new dataset folder with the given recordings copied from the samples.
        /// </summary>
        public string Dataset(params string[] recordings)
        {
            var folder = Directory.CreateTempSubdirectory("dataset-").FullName;
            foreach (var recording in recordings)
            {
                var target = Directory.CreateDirectory(Path.Combine(folder, recording)).FullName;
                foreach (var file in Directory.GetFiles(Path.Combine(Samples, recording)))
                {
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
                }
            }
            return folder;
        }

        public async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
        {
            for (var i = 0; i < 300; i++)
            {
                var value = await read();
                if (done(value))
                {
                    return value;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException();
        }

        public void Dispose()
        {
            Client.Dispose();
            Host.StopAsync().Wait(TimeSpan.FromSeconds(10));
            Sql.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
