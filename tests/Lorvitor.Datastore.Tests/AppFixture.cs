/*
 * Builds one running copy of the program for the tests, step by step in the constructor: a
 * temporary working folder with a settings file, a registry file and default data, a local SQL
 * server, the node shell process, and then the program's host. The order matters because later
 * steps use earlier results: the settings need the SQL port, and the host needs the shell's bridge
 * port. Tests call the host through Client and read shell output through WaitForShell and
 * ShellPrinted. Those two share a list of lines that the shell's output thread fills. Dispose
 * stops the parts again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Serilog;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    /// <summary>
    /// The program as the desktop shell starts it: a working folder laid out as the installer
    /// would (the Shared settings, the registry file, c:\, the default data), the SQL Server
    /// stand-in, the shell stand-in, and the program's own host joined to that shell.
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
            // Walks up from the build output folder until it finds the solution file. If no parent
            // holds it, Root becomes null and Path.Combine throws.
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "Lorvitor.Datastore.sln")))
            {
                Root = Path.GetDirectoryName(Root);
            }
            // Each run gets its own folder. Making it the current directory means relative paths
            // the program uses resolve inside it.
            Work = Directory.CreateTempSubdirectory("lorvitor-").FullName;
            Directory.SetCurrentDirectory(Work);
            // On Linux, .NET takes the application data folder from XDG_CONFIG_HOME, so per-user
            // data lands in Work/config; the default data copied below sits there too.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Work, "config"));
            // Putting stubs/cmd first in PATH means commands the program runs by name are found
            // there before anywhere else.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "cmd") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Takes the first LorvitorCmd.exe under any build folder; First throws if none has
            // been built.
            var tool = Directory.GetFiles(Path.Combine(Root, "stubs", "lorvitorcmd", "bin"), "LorvitorCmd.exe", SearchOption.AllDirectories).First();
            // A .reg-format file whose InstallLocation is the folder of that tool; the program is
            // pointed at this file through LORVITOR_REGISTRY_FILE.
            File.WriteAllText(Path.Combine(Work, "registry.reg"),
                "[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Noxturnal_is1]\n"
                + $"\"DisplayVersion\"=\"6.3.1.34323\"\n\"InstallLocation\"=\"{Path.GetDirectoryName(tool)}\"\n");
            Environment.SetEnvironmentVariable("LORVITOR_REGISTRY_FILE", Path.Combine(Work, "registry.reg"));
            // Where c:\ is not a rooted path, this makes a folder literally named so inside Work,
            // the current directory.
            Directory.CreateDirectory(Path.Combine(Work, "c:\\"));
            var defaultData = Path.Combine(Work, "config", "Lorvitor Medical", "BelroNia", "default_data", "parameter-list");
            Directory.CreateDirectory(defaultData);
            // ParameterTests later append to this copy and put it back.
            File.Copy(Path.Combine(Root, "stubs", "lorvitorcmd", "parameter-list", "night1.txt"), Path.Combine(defaultData, "night1.txt"));

            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(Work, "app.log")).CreateLogger();
            // Port 0 is passed here; ServerName reads Sql.Port afterwards, so it must not be used
            // before this line.
            Sql = new SqlServerStandIn.SqlServer(0, Path.Combine(Work, "sql"), AdminPassword);
            Sql.Start();

            // Starts from the appsettings.json in the build output and overrides the connection
            // string and scan flags, then writes the result to the Shared location the program
            // reads.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            settings["ConnectionStrings"]["productionDB"] = ConnectionString("BelroNia", "sa", AdminPassword);
            settings["FirstRun"] = "false";
            settings["IsAutomaticScanning"] = "true";
            settings["LastAutomaticScanning"] = "12/01/2026 01:00:00 AM with 2 new studies";
            Directory.CreateDirectory(Path.GetDirectoryName(SharedSettings));
            File.WriteAllText(SharedSettings, settings.ToString());

            // UseShellExecute must be false for stdin and stdout to be redirected; --attach is
            // passed to main.js as is.
            Shell = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(Root, "stubs", "electron", "main.js")}\" --attach")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // The handler runs on a thread-pool thread while tests read the list, hence the lock;
            // a null Data at end of stream is stored as an empty line.
            Shell.OutputDataReceived += (sender, args) =>
            {
                lock (_shellLines)
                {
                    _shellLines.Add(args.Data ?? "");
                }
            };
            Shell.BeginOutputReadLine();
            // The port is the last space-separated word of the matched line, e.g. "...listening on
            // port 5123" gives "5123".
            var bridgePort = WaitForShell("bridge listening on port").Split(' ').Last();
            // Binding to port 0 lets the OS choose a free loopback port, which is released at once
            // so the host can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var webPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Host = Program.CreateHostBuilder(new[] { $"/electronPort={bridgePort}", $"/electronWebPort={webPort}" }).Build();
            Host.Start();
            // Requests may take up to two minutes before HttpClient gives up.
            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{webPort}"), Timeout = TimeSpan.FromMinutes(2) };
            // Tests start once the start has made its windows and menu, as a user at the window would:
            // a sync's progress goes to the main window, and windows made at once mix up their ids.
            ShellPrinted("menu set:");
        }

        public Process Shell { get; }
        /// <summary>
        /// Every line the shell has printed, in order; only added to, never cleared.
        /// </summary>
        private readonly List<string> _shellLines = new List<string>();
        /// <summary>
        /// Index just past the line WaitForShell last returned; ShellPrinted neither reads nor
        /// moves it.
        /// </summary>
        private int _shellSeen;

        /// <summary>
        /// Sends a line to the shell stand-in, as the user at the window would.
        /// </summary>
        public void SendToShell(string line)
        {
            Shell.StandardInput.WriteLine(line);
            Shell.StandardInput.Flush();
        }

        /// <summary>
        /// The next line the shell prints, after the last one waited for, that holds the text.
        /// </summary>
        public string WaitForShell(string text)
        {
            // 600 tries 100 ms apart allow about a minute. Lines before _shellSeen are skipped
            // even if they match, so waiting twice for the same text needs two printed lines: with
            // "a x" and "b x" printed, two calls for "x" return "a x" then "b x".
            for (var i = 0; i < 600; i++)
            {
                lock (_shellLines)
                {
                    var index = _shellLines.FindIndex(_shellSeen, m => m.Contains(text));
                    if (index != -1)
                    {
                        _shellSeen = index + 1;
                        return _shellLines[index];
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(text);
        }

        /// <summary>
        /// The first line the shell printed since it started that holds the text, whatever was
        /// waited for before; waits for it like WaitForShell.
        /// </summary>
        public string ShellPrinted(string text)
        {
            for (var i = 0; i < 600; i++)
            {
                lock (_shellLines)
                {
                    // Searches from the first line, so a line already consumed by WaitForShell can
                    // still be found here.
                    var line = _shellLines.Find(m => m.Contains(text));
                    if (line != null)
                    {
                        return line;
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(text);
        }

        /// <summary>
        /// The builder quotes values that hold ';' or '=', which the tests rely on for passwords
        /// such as one with '='.
        /// </summary>
        public string ConnectionString(string database, string user, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = ServerName, InitialCatalog = database, UserID = user, Password = password }.ConnectionString;
        }

        /// <summary>
        /// Rereads the file on each call, so it shows what the program has written since. The key
        /// uses JSON path dots, e.g. "ConnectionStrings.productionDB".
        /// </summary>
        public T Setting<T>(string key) => JObject.Parse(File.ReadAllText(SharedSettings)).SelectToken(key).Value<T>();

        /// <summary>
        /// A new dataset folder with the given recordings copied from the samples.
        /// </summary>
        public string Dataset(params string[] recordings)
        {
            // With no recordings the folder stays empty. Only the top-level files of each sample
            // folder are copied, into a subfolder of the same name.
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
            // Reads up to 300 times, 200 ms apart (about a minute plus the reads), and returns the
            // first value done accepts.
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
            // Stops the host before the database it uses. Closing the shell's stdin ends its
            // input, and the fixture then waits up to ten seconds for it to exit.
            Client.Dispose();
            Host.StopAsync().Wait(TimeSpan.FromSeconds(10));
            Sql.Dispose();
            Shell.StandardInput.Close();
            Shell.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Every test class marked [Collection("app")] gets this same AppFixture instance, and xUnit
    /// does not run tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
