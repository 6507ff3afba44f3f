using ElectronNET.API;
using Lorvitor.Datastore.Constants;
using Serilog;

namespace Lorvitor.Datastore
{
    /// <summary>
    /// Starts the web host that the desktop shell shows; the settings the program writes live in
    /// the Shared folder's appsettings.json.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureAppConfiguration(config => config.AddJsonFile(Path.Combine(new PathConstants().SharedFolder, "appsettings.json"), optional: true, reloadOnChange: true))
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseElectron(args);
                    webBuilder.UseStartup<Startup>();
                });
    }
}
