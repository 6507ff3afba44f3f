/*
 * Registers services, migrates the database when a setting asks for it, starts the Electron
 * service and builds the HTTP pipeline for MVC controllers and a single-page client.
 * ConfigureServices runs first. Configure then resolves services from a temporary scope for the
 * migration check and resolves the Electron singleton from the root provider. It adds middleware
 * in this order: error handling, HTTPS redirection, static files, MVC routes, and the SPA fallback
 * last.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.DBHelper;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Services;
using System;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using System.Configuration;
using System.Threading.Tasks;

namespace Lorvitor.Datastore
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            Serilog.Log.Information("Startup");
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMvc(options => {
                // Endpoint routing is turned off because Configure uses the older UseMvc route
                // table, which requires it disabled.
                options.EnableEndpointRouting = false;
                
            });

            //Singleton Class Can Be Instantiated & Used Only One Time. Whole Application Use The Same Instance
            services.AddSingleton<IRecordLogic, RecordLogic>();
            services.AddSingleton<IElectronService, ElectronService>();

            services.AddTransient<IPathConstants, PathConstants>();
            services.AddTransient<IDbConstants, DbConstants>();

            //Database Repository Connection
            services.AddDbContext<Context>(options =>
                options.UseSqlServer(
                    Configuration.GetConnectionString("productionDB")),
                    ServiceLifetime.Transient,
                    ServiceLifetime.Scoped

            );

            services.AddTransient<IParameterTypeParser, ParameterTypeParser>();
            services.AddScoped<IDBHelper, DBHelperMethods>();
            services.AddTransient<IApplicationLogic, ApplicationLogic>();
            services.AddTransient<IDBParameterHelper, DBParameterHelper>();
            services.AddTransient<INoxturnalCmdConstants, NoxturnalCmdConstants>();
            services.AddTransient<IParameterValueLogic, ParameterValueLogic>();
            services.AddTransient<INoxturnalCmdLogic, NoxturnalCmdLogic>();
            services.AddScoped<IDatastoreService, DatastoreService>();
            services.AddScoped<IParameterService, ParameterService>();
            services.AddScoped<IRecordService, RecordService>();
            services.AddScoped<IDatabaseService, DatabaseService>();
            services.AddScoped<IReportService, ReportService>();
            services.AddScoped<IExportService, ExportService>();
            services.AddTransient<IDataStoreLogic, DatastoreLogic>();
            services.AddTransient<IErrorMessage2StatusCode, ErrorMessage2StatusCode>();
            services.AddScoped<ISettingsService, SettingsService>();
            services.AddScoped<IPresetService, PresetService>();
            services.AddScoped<IAutomaticScanService, AutomaticScanService>();
            services.AddTransient<IRecordManager, RecordManager>();

            services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = "ClientApp/dist";
            });
            Console.WriteLine("AddSpaStaticFiles");
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // A temporary scope lets scoped and transient services be resolved outside a request
            // and disposes them when the startup work ends.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                var applicationLogic = scope.ServiceProvider.GetRequiredService<IApplicationLogic>();
                var pathService = scope.ServiceProvider.GetRequiredService<IPathConstants>();

                string updateDatabase = applicationLogic.ReadFromAppSettings("UpdateDatabase");
                // Migration runs when the setting is missing, empty or exactly "true"; the check
                // is case-sensitive, so "True" skips it. After a successful run the setting is
                // written back as "false", so later starts skip migration until it is reset.
                if (string.IsNullOrEmpty(updateDatabase) || updateDatabase == "true")
                {
                    try
                    {
                        UpdateDatabase(app);
                        applicationLogic.WriteToAppsettings("UpdateDatabase", "false");
                        Serilog.Log.Information("update done");
                    }
                    catch (Exception ex)
                    {
                        // A failed migration is logged but does not stop startup, and since the
                        // setting is not rewritten, the next start tries again.
                        Console.WriteLine("Connection to database failed");
                        Serilog.Log.Error("Connection to database failed: " + ex.Message);
                    }
                }

            }

            // Because IElectronService is registered as a singleton, this is the same instance
            // every later consumer receives.
            var electron = app.ApplicationServices.GetRequiredService<IElectronService>();

            electron.Events();
            electron.RunElectron();
            Console.WriteLine("electron.RunElectron");
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside development, unhandled exceptions re-execute the request against the
                // /Error page, and HSTS headers tell browsers to use HTTPS only.
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseHttpsRedirection();
            app.UseStaticFiles();
            // Registered before the SPA middleware so controller routes win. For example,
            // "records/list/5" maps to controller records, action list, id 5, and the action
            // defaults to Index.
            app.UseMvc(routes =>
            {
                routes.MapRoute(
                    name: "default",
                    template: "{controller}/{action=Index}/{id?}");
            });

            app.UseSpaStaticFiles();

            // UseSpa is terminal and must stay last: any request not handled earlier gets the
            // client's index page, so anything added after it is never reached.
            app.UseSpa(spa =>
            {
                // To learn more about options for serving an Angular SPA from ASP.NET Core,
                // see https://go.microsoft.com/fwlink/?linkid=864501

                spa.Options.SourcePath = "ClientApp";

                if (env.IsDevelopment())
                {
                    // In development, requests are forwarded to a separately running client
                    // development server instead of the built files.
                    spa.UseProxyToSpaDevelopmentServer("http://localhost:4200");
                }
            });
            Console.WriteLine("UseProxyToSpaDevelopmentServer");
        }
        /// <summary>
        /// Loads all datastore items and calls ExitWhenFinished on the record logic. Then, for each
        /// datastore in turn, it calls SetAllRecordSync with false and awaits a full folder sync.
        /// Any exception, such as a dataset Id that is not a valid GUID, is logged and skips the
        /// remaining datastores.
        /// </summary>
        private async Task SyncAllDatastoreAndExit(IApplicationBuilder app)
        {
            Serilog.Log.Information("Sync All Active datastores");
            using (var serviceScope = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>().CreateScope())
            {
                try
                {
                    using var datastoreService = serviceScope.ServiceProvider.GetService<IDatastoreService>();
                    var datasets = await datastoreService.GetAllDatastoreItems(true);
                    using (var recordLogic = serviceScope.ServiceProvider.GetService<IRecordLogic>())
                    {
                        recordLogic.ExitWhenFinished();
                    }
                    using (var recordService = serviceScope.ServiceProvider.GetService<IRecordService>())
                    {
                        for (int i = 0; i < datasets.Count; i++)
                        {
                            await recordService.SetAllRecordSync(new Guid(datasets[i].Id), false);
                            var syncProcess = new SyncProcessModel() { Action = Types.ProcessAction.RunAllCollection, Id = datasets[i].Id };
                            await datastoreService.FolderSync(syncProcess);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex.Message);
                }
            }
        }

        private static void UpdateDatabase(IApplicationBuilder app)
        {
            // Uses its own scope so the context and its connection are disposed as soon as
            // migration ends.
            using var serviceScope = app.ApplicationServices
                .GetRequiredService<IServiceScopeFactory>()
                .CreateScope();

            using var context = serviceScope.ServiceProvider.GetService<Context>();
            // Migrate applies any pending EF Core migrations, creating the database if it does not
            // exist; errors propagate to Configure, which logs them.
            context.Database.Migrate();
        }

        /// <summary>
        /// Writes a key into the executable's own .config appSettings, adding it when absent and
        /// overwriting it otherwise. Saving modified entries and then refreshing the section makes
        /// later ConfigurationManager reads see the new value. Only ConfigurationErrorsException is
        /// caught; other exceptions reach the caller.
        /// </summary>
        public static void AddOrUpdateAppSettings(string key, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error writing app settings");
            }
        }
    }
}
