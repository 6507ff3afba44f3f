/*
 * Runs the desktop shell around the web front end. It creates the main window and a process-check
 * window, builds the application menu, and connects IPC channels from the front end to native
 * dialogs, data-set creation, preset import and the parameter sync. RunElectron creates the
 * windows when Electron is active and then reads the command line. Events must be called
 * separately to register the IPC handlers and subscribe to the record-logic events. Each database
 * or service call runs in its own DI scope, while instance fields hold window ids, dialog-open
 * flags, version strings reported by the front end and a count of finished records. Closing the
 * main window, the record logic's exit event and a failed command-line sync all end in Dispose,
 * which exits the Electron app.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Serilog;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Lorvitor.Datastore.Services;

/// <summary>
/// State lives on the instance: window ids, dialog flags, cached version strings and the
/// finished-record counter. The same instance must therefore create the windows and handle their
/// IPC messages. Disposing it does not release members; it exits the whole Electron application.
/// </summary>
public sealed class ElectronService : IElectronService, IDisposable
{
    /// <summary>
    /// Used to open a fresh scope for each database or service call, so scoped services such as the
    /// EF context exist only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;

    private readonly IRecordLogic _RecordLogic;
    private readonly IApplicationLogic _applicationLogic;
    private readonly IPathConstants _pathConstants;
    private bool _isBrowseWindowOpen;
    /// <summary>
    /// True while a file-open dialog is showing. A select-file request that arrives during that
    /// time returns without sending any reply.
    /// </summary>
    private bool _isSelectFileWindowOpen;
    /// <summary>
    /// True while the directory dialog is showing. A select-directory request that arrives during
    /// that time is dropped without a reply.
    /// </summary>
    private bool _isSelectDirectoryOpen;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// These three stay null until the front end sends updateBrowserVersion. GetDateAndVersion and
    /// the About box report them as they are, so until then they show as empty.
    /// </summary>
    private string? _chromeVersion;
    private string? _v8Engine;
    private string? _electronVersion;

    /// <summary>
    /// Set to true when the main window first becomes ready to show, and read through
    /// GetWindowOpen.
    /// </summary>
    private bool _isBelroNiaWindowOpen;
    /// <summary>
    /// Recorded only once the process-check window is ready to show. CloseProcessCheckWindow does
    /// nothing before that point.
    /// </summary>
    private int? processCheckWindowId = null;
    private int? documentationWindowId = null;
    /// <summary>
    /// Counts records that reached RecordProgress.Finished during this process's lifetime. It is
    /// never reset. The exit handler writes it into the LastAutomaticScanning setting.
    /// </summary>
    private int _automaticCounter = 0;

    /// <summary>
    /// Set when the main window becomes ready to show. The Reload menu item uses it to find that
    /// window.
    /// </summary>
    private int? _mainWindowId = null;


    /// <summary>
    /// Initializes a new instance of the <see cref="ElectronService"/> class.
    /// </summary>
    /// <param name="recordLogic">The record logic.</param>
    public ElectronService(IServiceScopeFactory scopeFactory, IRecordLogic recordLogic, IConfiguration configuration
        , IApplicationLogic applicationLogic, IPathConstants pathConstants)
    {
        this.scopeFactory = scopeFactory;
        _RecordLogic = recordLogic;
        _applicationLogic = applicationLogic;
        _isBrowseWindowOpen = false;
        _isSelectDirectoryOpen = false;
        _isSelectFileWindowOpen = false;
        _configuration = configuration;
        _isBelroNiaWindowOpen = false;
        _pathConstants = pathConstants;
    }

    /// <summary>
    /// Create a new data set from the files.
    /// </summary>
    /// <param name="files">The files.</param>
    /// <returns>false when the data sets could not be created; the error has been shown.</returns>
    public async Task<bool> CreateDataSet(string[] files)
    {
        // Any exception is logged, passed to HandlingError (which may show an error box) and
        // turned into false. The select-directory handler forwards that false as its reply.
        try
        {
            // Both the scope and the resolved datastore service are disposed when the method
            // returns, including when it throws.
            using var scope = scopeFactory.CreateScope();
            using var service = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
            await service.CreateDataSet(files);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ElectronService CreateDataSet");
            HandlingError(ex);
            return false;
        }
    }

    /// <summary>
    /// Adds the data set to the database.
    /// </summary>
    /// <param name="data">The data set.</param>
    public async void AddToDataSets(DataSet data)
    {
        // The method is async void, so callers cannot await it or observe its exceptions. Failures
        // are only logged here and never reach HandlingError.
        try
        {
            using var scope = scopeFactory.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<Entities.Context>();
            db.DataSets.Add(data);
            // The data set is added and saved in a context that lives only for this call, so the
            // entity is not tracked afterwards.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ElectronService AddToDataSets");
        }
    }

    /// <summary>
    /// Imports a preset from the file.
    /// </summary>
    /// <param name="file">The file.</param>
    public async Task<int> ImportPreset(string file)
    {
        // On failure this returns -1 instead of a preset id. The select-file handler sends that
        // value as the result to the front end, for example {"result":-1}.
        try
        {
            using var scope = scopeFactory.CreateScope();
            using var presetService = scope.ServiceProvider.GetRequiredService<IPresetService>();
            return await presetService.Import(file);

        }
        catch (Exception ex)
        {
            Log.Error(ex, "ElectronService ImportReport");
            HandlingError(ex);
            return -1;
        }
    }

    /// <summary>
    /// Handles an error reported by the record logic.
    /// </summary>
    public void HandlingError(Exception ex)
    {
        // EF update failures are treated as a lost database connection and shown in an error box
        // with the exception text.
        if (ex is DbUpdateConcurrencyException
            || ex is DbUpdateException)
        {
            Console.WriteLine("No connection to sql server");
            ErrorBox("Error occur", ex.Message);
        }
        else if (ex is ArgumentException)
        {
            Console.WriteLine("Connectionstring not set");
            Log.Error("Connection String is Missing", "Configure the connection to the database");
        }
        else
        {
            // Every other exception type shows its message in an error box.
            ErrorBox("Error occur", ex.Message);
        }
    }

    /// <summary>
    /// Get the data set
    /// </summary>
    /// <returns></returns>
    public List<DataSet> GetFromDataSets()
    {
        // ToList runs the query before the scope and context are disposed at the end of the
        // method. Returning the query itself would fail once the context is gone.
        using var scope = scopeFactory.CreateScope();
        using var db = scope.ServiceProvider.GetRequiredService<Entities.Context>();
        return db.DataSets.ToList();
    }
    public async Task RunElectron()
    {
        // The window is created only under Electron, but the command-line check below runs in both
        // cases.
        if (HybridSupport.IsElectronActive)
        {
            await CreateElectronWindow();
        }
        //check for cmd args
        await checkForArgs();
    }
    /// <summary>
    /// Re-reads the setting on every access. A missing or empty FirstRun counts as a first run.
    /// Only the exact text "true" also counts, so "false" or "True" both mean not a first run.
    /// </summary>
    private bool _IsFirstTimeRunning
    {
        get
        {
            string appsettingsValue = _applicationLogic.ReadFromAppSettings("FirstRun");
            return string.IsNullOrEmpty(appsettingsValue) || appsettingsValue == "true";
        }
    }
    /// <summary>
    /// The first window in the window manager's list is taken as the main window, here and in the
    /// IPC handlers. First throws if no window exists.
    /// </summary>
    private void ShowWindow()
    {
        // Get the first BrowserWindow instance
        BrowserWindow window = Electron.WindowManager.BrowserWindows.First();
        window.Show();
        window.Maximize();
    }

    /// <summary>
    /// A notification appears only when IsAutomaticScanning is exactly "true" and a last-scan text
    /// is stored. That text comes from the exit handler, for example "&lt;timestamp&gt; with 3 new
    /// studies".
    /// </summary>
    private void _AutomaticScanLastScanNotify()
    {
        string value = _applicationLogic.ReadFromAppSettings("IsAutomaticScanning");
        if (!string.IsNullOrEmpty(value) && value == "true")
        {
            string lastAutomaticScanningValue = _applicationLogic.ReadFromAppSettings("LastAutomaticScanning");
            if (!string.IsNullOrEmpty(lastAutomaticScanningValue))
            {
                // Get the first BrowserWindow instance
                BrowserWindow window = Electron.WindowManager.BrowserWindows.First();

                var title = "Automated Scan Complete";
                var body = $"The most recent automated scan was successful, occurring on {lastAutomaticScanningValue}";

                var notificationOptions = new NotificationOptions(title, body);
                Electron.Notification.Show(notificationOptions);
            }
        }
    }
    /// <summary>
    /// The main window is created hidden. On a first run it stays hidden until a successful
    /// parameter sync calls ShowWindow; otherwise it is shown and maximised once ready.
    /// </summary>
    private async Task CreateElectronWindow()
    {

        string currentDirectory = Directory.GetCurrentDirectory();
        string iconPath = Path.Combine(currentDirectory, "wwwroot", "datastore_logo.ico");
        var browserWindowOptions = new BrowserWindowOptions
        {
            Show = false,
            Icon = iconPath,
            Closable = true,
            Title = "",
            MinWidth = 800
        };
        Log.Information("Open Electron window");
        var window = await Electron.WindowManager.CreateWindowAsync(browserWindowOptions);

        // Clears the session's HTTP cache before the page is shown, so front-end files from an
        // earlier run are not served from cache.
        await window.WebContents.Session.ClearCacheAsync();
        // The open flag and the window id are set even on a first run, while the window is still
        // hidden. This lets the Reload menu item find it.
        window.OnReadyToShow += () =>
        {
            if (!_IsFirstTimeRunning)
            {
                window.Show();
                window.Maximize();
            }
            _isBelroNiaWindowOpen = true;
            _mainWindowId = window.Id;
        };
        window.SetTitle("BelroNia");
        // Awaited before the notification, so the process-check window is created each time the
        // main window is built.
        await ProcessCheck();

        _AutomaticScanLastScanNotify();


        // Closing the main window calls Dispose, which exits the whole application.
        window.OnClose += Window_OnClosed;

        // The response is the index of the pressed button: 0 is "Reload". Any other index closes
        // the window, which raises OnClose and so exits the application.
        window.WebContents.OnCrashed += async (killed) =>
       {
           var options = new MessageBoxOptions("This process has crashed.");
           options.Type = MessageBoxType.info;
           options.Title = "Renderer Process Crashed";
           options.Buttons = new string[] { "Reload", "Close" };

           var result = await Electron.Dialog.ShowMessageBoxAsync(options);
           if (result.Response == 0) // Reload
           {
               window.Reload();
           }
           else
           {
               window.Close();
           }
       };


        // Same choice as for a crash: 0 reloads the hung page and any other answer closes the
        // window and ends the app.
        window.OnUnresponsive += async () =>
        {
            var options = new MessageBoxOptions("This process is hanging.");
            options.Type = MessageBoxType.info;
            options.Title = "Renderer Process Hanging";
            options.Buttons = new string[] { "Reload", "Close" };

            var result = await Electron.Dialog.ShowMessageBoxAsync(options);
            if (result.Response == 0) // Reload
            {
                window.Reload();
            }
            else
            {
                window.Close();
            }
        };

        // Replaces the application menu only after the window and its event handlers are set up.
        CreateMenu();
    }
    /// <summary>
    /// Gets a value indicating whether the main window is open.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the main window is open; otherwise, <c>false</c>.
    /// </value>
    public bool GetWindowOpen { get { return _isBelroNiaWindowOpen; } }
    /// <summary>
    /// Events this instance.
    /// Handles in electron
    /// </summary>
    public void Events()
    {
        // The try only covers registering the handlers. Exceptions raised later inside the async
        // handlers, when messages arrive, are not caught here. Each call subscribes to the
        // record-logic events again, so calling this method twice makes those handlers run twice.
        try
        {
            Log.Information("Electron events Events");
            Electron.IpcMain.On("export", async (model) =>
            {
                //deserilized
                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                // The export payload's EXT sets the dialog filter and the default folder is
                // Documents. Unlike save-file, no extension is appended to the chosen path.
                ExportSaveDialog exportModel = JsonSerializer.Deserialize<ExportSaveDialog>(model.ToString());
                string outputPath = await SaveDialog(new OpenSaveDialogModel
                {
                    Title = "Save To File",
                    Ext = exportModel.EXT,
                    DefaultPath = _pathConstants.DocumentsPath,
                }, mainWindow);
                exportModel.OutputPath = outputPath;
                // save to path already returned.
                string result = JsonSerializer.Serialize(exportModel);
                _isBrowseWindowOpen = false;

                // The reply echoes the whole export model back, with OutputPath set to the chosen
                // path.
                Electron.IpcMain.Send(mainWindow, "export-reply", result);
            });

            // Get the chrome version send from frontend to electron
            Electron.IpcMain.On("updateBrowserVersion", (model) =>
            {
                // Get the chrome version send from frontend to electron
                BrowserVersionModel browserVersion = JsonSerializer.Deserialize<BrowserVersionModel>(model.ToString());
                // Deserialize returns null for a JSON null payload. In that case the cached
                // versions are left unchanged.
                if (browserVersion != null)
                {
                    _chromeVersion = browserVersion.ChromeVersion;
                    _v8Engine = browserVersion.V8EngineVersion;
                    _electronVersion = browserVersion.ElectronVersion;
                }
            });

            // Select a directory
            Electron.IpcMain.On("select-directory", async (args) =>
            {
                // A second request while a directory dialog is open gets no select-directory-reply
                // at all.
                if (_isSelectDirectoryOpen)
                {
                    return;
                }
                Log.Information("Open select directory dialog");
                string currDir = Directory.GetCurrentDirectory();
                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                // Several folders can be picked at once, and all of them are passed together to
                // one CreateDataSet call.
                var options = new OpenDialogOptions
                {
                    Properties = new OpenDialogProperty[] {
                        OpenDialogProperty.multiSelections,
                        OpenDialogProperty.openDirectory
                    }
                };
                _isSelectDirectoryOpen = true;
                string[] files = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
                _isSelectDirectoryOpen = false;
                // A cancelled dialog returns an empty array, so no data set is created. The reply
                // is still sent, with false when the chosen folders could not be added.
                bool created = true;
                if (files.Length > 0)
                {
                    created = await CreateDataSet(files);
                }

                Electron.IpcMain.Send(mainWindow, "select-directory-reply", created ? "{result:true}" : "{result:false}");

            });
            // Send select-file
            Electron.IpcMain.On("select-file", async (args) =>
            {

                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                var options = new OpenDialogOptions
                {
                    Properties = new OpenDialogProperty[] {
                        OpenDialogProperty.openFile
                    },
                    Filters = new FileFilter[]
                                {
                                        new FileFilter { Name = "BelroNia", Extensions = new string[] { "belronia" } },
                                }
                };
                // The options are built first, but the request is dropped here, with no reply, if
                // a file dialog is already open.
                if (_isSelectFileWindowOpen)
                {
                    return;
                }
                _isSelectFileWindowOpen = true;
                string[] files = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
                _isSelectFileWindowOpen = false;
                // A cancelled dialog sends an empty string. Otherwise the reply carries the
                // imported preset id, or -1 when the import failed. Only the first path is used,
                // because the dialog allows a single file.
                string response = "";
                if (files.Length > 0)
                {
                    var presetId = await ImportPreset(files[0]);
                    var messageContext = new { result = presetId };
                    response = JsonSerializer.Serialize(messageContext);
                }

                Electron.IpcMain.Send(mainWindow, "select-file-reply", response);

            });

            Electron.IpcMain.On("save-file", async (args) =>
            {
                // deserilized
                var dialog = JsonSerializer.Deserialize<SaveFileModel>(args.ToString());

                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();


                string filePath = await SaveDialog(dialog, mainWindow);
                // The extension test ignores case. With Ext "csv", "report" becomes "report.csv",
                // while "report.CSV" is left unchanged. A cancelled dialog's empty path stays empty.
                if (!string.IsNullOrEmpty(filePath) && !filePath.ToUpper().EndsWith($".{dialog.Ext}".ToUpper()))
                {
                    filePath = $"{filePath}.{dialog.Ext}";
                }
                _isBrowseWindowOpen = false;

                dialog.FilePath = filePath;

                string result = JsonSerializer.Serialize(dialog);

                // The reply echoes the request model back, with FilePath set to the final path.
                Electron.IpcMain.Send(mainWindow, "save-file-reply", result);
            });

            Electron.IpcMain.On("save-dialog", async (args) =>
            {
                // deserilized
                var dialog = JsonSerializer.Deserialize<OpenSaveDialogModel>(args.ToString());

                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();


                string filePath = await SaveDialog(dialog, mainWindow);
                if (!string.IsNullOrEmpty(filePath))
                {
                    // The extension is compared ignoring case. With Ext "pdf", "out" becomes
                    // "out.pdf" while "out.PDF" is kept as it is.
                    if (!filePath.ToUpper().EndsWith(("." + dialog.Ext).ToUpper()))
                    {
                        filePath = $"{filePath}.{dialog.Ext}";
                    }
                    // File.Create overwrites an existing file of the same name. Every 4 base64
                    // characters decode to up to 3 bytes.
                    using (var fs = System.IO.File.Create(filePath))
                    {
                        byte[] arr = System.Convert.FromBase64String(dialog.Buffer);
                        fs.Write(arr, 0, arr.Length);
                    }
                }

                _isBrowseWindowOpen = false;
                // The reply has no payload and is sent whether or not a file was written.
                Electron.IpcMain.Send(mainWindow, "save-dialog-reply");
            });
            Electron.IpcMain.On("error-box", (data) =>
            {
                // Shows a native error box and sends no reply to the front end.
                ErrorBoxModel errorBox = JsonSerializer.Deserialize<ErrorBoxModel>(data.ToString());
                ErrorBox(errorBox.Title, errorBox.Message);
            });
            Electron.IpcMain.On("warning-box", async (data) =>
            {
                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                var msgBox = JsonSerializer.Deserialize<MessageBoxModel>(data.ToString());
                // The buttons are fixed. Result is the index of the choice: 0 for Cancel, which
                // Escape also returns, and 1 for Continue.
                msgBox.Result = await WarningBox(msgBox.Title, msgBox.Message, new[] { "Cancel", "Continue" }, mainWindow);
                var msgBoxStringify = JsonSerializer.Serialize(msgBox);

                Electron.IpcMain.Send(mainWindow, "warning-reply", msgBoxStringify);
            });
            Electron.IpcMain.On("question-box", async (data) =>
            {
                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                var msgBox = JsonSerializer.Deserialize<QuestionBoxModel>(data.ToString());
                // The buttons come from the front end. The first button is both the default and
                // the cancel choice, so Enter or Escape yields 0.
                msgBox.Result = await QuestionBox(msgBox.Title, msgBox.Message, msgBox.Buttons, mainWindow);
                var msgBoxStringify = JsonSerializer.Serialize(msgBox);
                Electron.IpcMain.Send(mainWindow, "question-box-reply", msgBoxStringify);
            });
            Electron.IpcMain.On("warning", async (data) =>
            {
                BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                var messageData = JsonSerializer.Deserialize<MessageBoxModel>(data.ToString());
                // Awaits until the user presses Ok, and sends no reply.
                await Warning(messageData.Title, messageData.Message, messageData.MessageType, mainWindow);
            });


            Electron.IpcMain.On("update-parameters-from-noxturnal", async (data) =>
            {
                NoxturnalUpdateModel updateModel = null;
                try
                {
                    updateModel = JsonSerializer.Deserialize<NoxturnalUpdateModel>(data.ToString());
                    Log.Information("update-parameters-from-noxturnal");
                    // Success starts false. The sync runs only for Command "force", or for "first"
                    // while FirstRun is still set. For example, "first" after a successful earlier
                    // sync skips the sync and replies Success false with no error. The comparison
                    // is case-sensitive.
                    updateModel.Success = false;
                    if ((updateModel.Command.Equals("first") && _IsFirstTimeRunning) || updateModel.Command.Equals("force"))
                    {
                        await GetDefaultParameters();
                        updateModel.Success = true;
                        Log.Information("update parameter Finished GetDefaultParameters");
                        // After a successful sync, this reveals the main window that stayed hidden
                        // on the first run.
                        ShowWindow();
                    }

                    BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                    var jsonResult = JsonSerializer.Serialize(updateModel);


                    Electron.IpcMain.Send(mainWindow, "update-parameters-from-noxturnal-reply", jsonResult);
                    Log.Information("update parameter Finished");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Update parameter from noxturnal");
                    BrowserWindow mainWindow = Electron.WindowManager.BrowserWindows.First();
                    if (updateModel != null)
                    {
                        updateModel.Success = false;
                    }


                    // GetDefaultParameters throws TypeAccessException while a scan is in progress,
                    // so that case gets its own title. Any other failure, including a null
                    // Command, falls through to the generic "Parameters" warning.
                    if (ex is FileNotFoundException)
                    {
                        await WarningBox("File not found", ex.Message, new[] { "Ok" }, mainWindow);
                    }
                    else if (ex is TypeAccessException)
                    {
                        await WarningBox("Failed to get noxturnal parameters", ex.Message, new[] { "Ok" }, mainWindow);
                    }
                    else
                    {
                        await WarningBox("Parameters", "Cannot get parameters from Noxturnal", new[] { "Ok" }, mainWindow);
                    }

                    // If deserialization failed, updateModel is null and the reply body is the JSON
                    // literal null.
                    var jsonResult = JsonSerializer.Serialize(updateModel);
                    Electron.IpcMain.Send(mainWindow, "update-parameters-from-noxturnal-reply", jsonResult);
                }
            });

            // Each progress event is counted before it is forwarded to the first window on the
            // process-change channel as serialized JSON.
            _RecordLogic.SendProcess += (object? sender, ProcessHandlerArgs args) =>
            {
                var messageContext = new
                {
                    paranetId = args.ParentId,
                    isProcess = args.IsProcess,
                    recordId = args.RecordId,
                    process = args.Process,
                };
                // track automatic scan complete successfully records
                _AutomaticScanCountSuccessRecords(args.RecordProgress);

                string result = JsonSerializer.Serialize(messageContext);
                Electron.IpcMain.Send(Electron.WindowManager.BrowserWindows.First(), "process-change", result);
            };

            _RecordLogic.ExitHandler += (object? sender, ExitHandlerArgs args) =>
            {
                // In this format "/" is the current culture's date separator and "hh ... tt" gives
                // a 12-hour clock with AM/PM. With 3 finished records the stored text ends "with 3
                // new studies".
                string lastAutomaticScanningValue = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
                string lastAutomaticScanningValueAndStudyCount = $"{lastAutomaticScanningValue} with {_automaticCounter} new studies";
                _applicationLogic.WriteToAppsettings<string>("LastAutomaticScanning", lastAutomaticScanningValueAndStudyCount);


                // Writes the setting first and then exits the application.
                ExitApplication();
            };
            _RecordLogic.MessageHandler += (object? sender, MessageHandlerArgs args) =>
            {
                // Errors reported by the record logic go through the same dialog-or-log handling
                // as the local calls.
                HandlingError(args.Exception);
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
    /// <summary>
    /// Track new files after automatic scan
    /// </summary>
    /// <param name="progress"></param>
    public void _AutomaticScanCountSuccessRecords(RecordProgress progress)
    {
        // Only the Finished state adds to the counter; every other progress value is ignored.
        if (progress == RecordProgress.Finished)
        {
            _automaticCounter++;
        }
    }
    /// <summary>
    /// Called when the window is closed.
    /// </summary>
    private void Window_OnClosed()
    {
        // Disposing exits the whole application, so closing the main window ends the program.
        Dispose();
    }
    public void ErrorBox(string title, string message)
    {
        Electron.Dialog.ShowErrorBox(title, message);
    }
    public async Task<string> SaveDialog(ISaveFileModel dialog, BrowserWindow mainWindow)
    {

        // A single filter is named after the extension itself. For example, Ext "csv" gives a
        // filter labelled "csv" that matches *.csv files.
        var options = new SaveDialogOptions
        {
            Title = dialog.Title,
            Filters = new FileFilter[]{
                        new FileFilter {
                            Name = dialog.Ext,
                            Extensions = new string[] { dialog.Ext }
                        }},
            DefaultPath = dialog.DefaultPath
        };
        return await Electron.Dialog.ShowSaveDialogAsync(mainWindow, options);
    }
    /// <summary>
    /// Successfull/unsuccesfull or an error on backend
    /// </summary>
    /// <param name="title"></param>
    /// <param name="message"></param>
    /// <param name="type"></param>
    /// <param name="mainWindow"></param>
    /// <returns></returns>
    public async Task Warning(string title, string message, MessageBoxType type, BrowserWindow mainWindow)
    {
        // The box type comes from the caller, and there is a single Ok button.
        var options = new MessageBoxOptions(message);
        options.Title = title;
        options.Type = type;
        options.Buttons = new string[] { "Ok" };
        await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
    }
    /// <summary>
    /// Generic warning box for quesitons where it allows a cancel button.
    /// </summary>
    /// <param name="title"></param>
    /// <param name="message"></param>
    /// <param name="buttons"></param>
    /// <param name="mainWindow"></param>
    /// <returns></returns>
    public async Task<int> WarningBox(string title, string message, string[] buttons, BrowserWindow mainWindow)
    {
        var options = new MessageBoxOptions(message);
        options.Title = title;
        options.Type = MessageBoxType.warning;
        // Escape and closing the box both report index 0. With the buttons "Cancel" and
        // "Continue", that is "Cancel".
        options.CancelId = 0;
        // NoLink keeps Windows from showing the buttons as command links. DefaultId 1 makes the
        // second button the one Enter picks.
        options.NoLink = true;
        options.DefaultId = 1;
        options.Buttons = buttons;
        var result = await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
        return result.Response;
    }
    /// <summary>
    /// Generic question box with the given buttons.
    /// </summary>
    /// <param name="title"></param>
    /// <param name="message"></param>
    /// <param name="buttons"></param>
    /// <param name="mainWindow"></param>
    /// <returns></returns>
    public async Task<int> QuestionBox(string title, string message, string[] buttons, BrowserWindow mainWindow)
    {
        // Unlike WarningBox, both Enter and Escape choose the first button here.
        var options = new MessageBoxOptions(message);
        options.Type = MessageBoxType.question;
        options.Title = title;
        options.Buttons = buttons;
        options.DefaultId = 0;
        options.CancelId = 0;
        var result = await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
        return result.Response;
    }

    /// <summary>
    /// Blocking on Result does not wait here, because GetDateAndVersion builds its result
    /// synchronously with Task.FromResult.
    /// </summary>
    ReleasedModel IElectronService.GetDateAndVersion()
    {
        return GetDateAndVersion().Result;
    }

    /// <summary>
    /// Gets the date version.
    /// </summary>
    /// <returns></returns>
    public Task<ReleasedModel> GetDateAndVersion()
    {

        var currentOS = RuntimeInformation.OSDescription;
        //send to the client
        var version = _configuration.GetValue<string>("Released:version");
        var date = _configuration.GetValue<string>("Released:date");
        return Task.FromResult(new ReleasedModel()
        {
            Version = version,
            Date = date,
            ElectronVersion = _electronVersion,
            CurrentOS = currentOS,
            ChromeVersion = _chromeVersion,
            V8 = _v8Engine
        });
    }
    /// <summary>
    /// Opens a frameless window on the local bridge web port. Every call, including from the menu,
    /// opens another window and overwrites the stored id with the newest one.
    /// </summary>
    public async Task ProcessCheck()
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        string iconPath = Path.Combine(currentDirectory, "wwwroot", "datastore_logo_green.ico");

        string route = "http://localhost:" + BridgeSettings.WebPort + "/window/processcheck";
        Console.WriteLine(route);
        var browserWindowOptions = new BrowserWindowOptions
        {
            Frame = false,
            Icon = iconPath
        };

        var processCheckWindow = await Electron.WindowManager.CreateWindowAsync(browserWindowOptions, route);
        processCheckWindow.OnReadyToShow += () =>
        {
            // Kept above other windows. The id is stored only once the window is ready, which is
            // the earliest point CloseProcessCheckWindow can close it.
            processCheckWindow.SetAlwaysOnTop(true);
            this.processCheckWindowId = processCheckWindow.Id;
        };
    }

    /// <summary>
    /// Opens a framed 1280x720 window on the documentation route of the bridge web port. Its menu
    /// bar is removed.
    /// </summary>
    public async Task Documentation()
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        string iconPath = Path.Combine(currentDirectory, "wwwroot", "datastore_logo_indigo.ico");

        string route = "http://localhost:" + BridgeSettings.WebPort + "/window/documentation";
        var browserWindowOptions = new BrowserWindowOptions
        {
            Frame = true,
            Icon = iconPath,
            Title = "Documentation",
            Width = 1280,
            Height = 720
        };

        var documentationWindow = await Electron.WindowManager.CreateWindowAsync(browserWindowOptions, route);
        documentationWindow.RemoveMenu();
        documentationWindow.OnReadyToShow += () =>
        {
            this.documentationWindowId = documentationWindow.Id;
        };
    }

    public void CloseProcessCheckWindow()
    {
        if (processCheckWindowId.HasValue)
        {
            // Looks up the window by the stored id. SingleOrDefault requires at most one window
            // with that id.
            var window = Electron.WindowManager.BrowserWindows
                .SingleOrDefault(m => m.Id == processCheckWindowId.Value);
            window.Close();
        }
    }
    /// <summary>
    ///  Reads the default parameters from Noxturnal and imports them into the database.
    /// </summary>
    public async Task GetDefaultParameters()
    {
        using var scope = scopeFactory.CreateScope();
        IParameterService parameterService = scope.ServiceProvider.GetRequiredService<IParameterService>();
        // Only CompletedWithoutErrors leads to an import. The exceptions thrown below are turned
        // into warning boxes by the update-parameters handler.
        SyncResult result = await parameterService.GetDefaultParametersFromNoxturnal(false);
        // Only a clean sync is imported into the database. A scan in progress throws, and so
        // does any other result, so the first-run flag stays set.
        switch (result)
        {
            case SyncResult.CompletedWithoutErrors:
                await parameterService.ImportDefaultParametersToDatabase();
                break;
            case SyncResult.ScanningInProcess:
                throw new TypeAccessException("Can not get parameters during scanning process");
            default:
                throw new Exception("Could not get parameters");
        }
        //update first time running flag
        _applicationLogic.WriteToAppsettings<string>("FirstRun", "false");
    }




    public void CreateMenu()
    {
        // Replaces the whole application menu with File and Help entries.
        MenuItem[] menu = new MenuItem[] {
            new MenuItem {
                Label = "File",
                Submenu = new MenuItem[] {
                    new MenuItem { Label = "Reload", Accelerator = "CmdOrCtrl+R", Click = () => {
                        // Does nothing until the main window has been ready to show and recorded
                        // its id.
                        if (this._mainWindowId.HasValue)
                        {
                            var window = Electron.WindowManager.BrowserWindows
                                .SingleOrDefault(m => m.Id == this._mainWindowId.Value);
                            window.Reload();
                        }
                    } },
                    new MenuItem { Label = "Process Check", Click = () => ProcessCheck() },
                    new MenuItem { Label = "Quit", Click = () => Electron.App.Exit(0) }
                }
            },
            new MenuItem {
                Label = "Help",
                Submenu = new MenuItem[] {
                    new MenuItem { Label = "About", Click = async () => {
                       // The About text uses the cached version strings. They show as empty until
                       // the front end has sent updateBrowserVersion.
                       var releaseInfo = await GetDateAndVersion();
                        var options = new MessageBoxOptions($"\nLorvitor Medical \nLorvitor DB \nVersion {releaseInfo.Version} \nDate: {releaseInfo.Date}  \nElectron Net API {releaseInfo.ElectronVersion} \nChromium {releaseInfo.ChromeVersion}\nv8:{releaseInfo.V8}  \nOS: {releaseInfo.CurrentOS}");
                        options.Title = "About";
                        await Electron.Dialog.ShowMessageBoxAsync(Electron.WindowManager.BrowserWindows.First(), options);
                    } },
                    new MenuItem { Label = "Documentation", Click = () => Documentation() }
                }
            }
        };
        Electron.Menu.SetApplicationMenu(menu);
    }

    public async Task ElectronBootstrap()
    {
        BrowserWindowOptions browserWindowOptions = new BrowserWindowOptions { Show = false };
        // Loads the plain localhost URL directly, unlike ProcessCheck and Documentation, which add
        // the bridge web port and a route.
        BrowserWindow mainWindow = await Electron.WindowManager.CreateWindowAsync("http://localhost");
        mainWindow.OnReadyToShow += () => mainWindow.Show();
        mainWindow.SetTitle("App Name here");
        MenuItem[] menu = new MenuItem[] {
            new MenuItem {
                Label = "File",
                Submenu = new MenuItem[] {
                    new MenuItem { Label = "Exit", Click = () => Electron.App.Exit(0) }
                }
            },
        new MenuItem { Label = "Info", Click = async () => { Electron.IpcMain.Send(mainWindow, "select-directory-reply", "welcome"); await Electron.Dialog.ShowMessageBoxAsync("Welcome to App"); } }
        };
    }

    /// <summary>
    /// Exits the Electron process with code 0 instead of releasing resources, so anything that
    /// disposes this instance ends the application.
    /// </summary>
    public void Dispose()
    {
        //shut down the Electron application
        Electron.App.Exit(0);
    }
    public async Task checkForArgs()
    {
        Log.Information("checkForArgs");

        // Only the arg1 switch is checked, for example a launch with --arg1=sync. Any other value
        // is logged and ignored.
        bool hasSwitch = await Electron.App.CommandLine.HasSwitchAsync("arg1");

        if (hasSwitch)
        {
            string arg1value = await Electron.App.CommandLine.GetSwitchValueAsync("arg1");
            Log.Information("Args: " + arg1value);
            Console.WriteLine("IElectronService");
            if (arg1value == "sync")
            {
                try
                {
                    using var scope = scopeFactory.CreateScope();
                    // The scan service is resolved in its own scope, and both the scan service and
                    // the scope are disposed when the block ends.
                    using var service = scope.ServiceProvider.GetRequiredService<IAutomaticScanService>();
                    Log.Information("SyncAllDatastoreAndExit: ");
                    await service.SyncAllDatastoreAndExit();
                    // Successfully exit app after scan completion
                }
                catch (Exception ex)
                {
                    // A failed scan is logged and the program exits instead of staying open.
                    Log.Error(ex, "checkForArgs SyncAllDatastoreAndExit");
                    ExitApplication();
                }
            }
        }
    }

    /// <summary>
    /// Exits through Dispose, so both the exit handler and a failed sync end the app the same way
    /// as closing the main window.
    /// </summary>
    public void ExitApplication()
    {
        Dispose();
    }
}
