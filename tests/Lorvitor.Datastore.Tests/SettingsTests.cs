/*
 * Tests the settings API, the process-check page and the error page against the running app and
 * its scripted shell. The fixture drives the shell with text commands and waits for the lines it
 * prints. Some tests change shared state, such as the shell's reported versions and the registry
 * file that gives the analysis tool's install location. The tool-missing test puts the registry
 * file back in a finally block so that later tests find the tool again.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElectronNET.API;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    [Collection("app")]
    public class SettingsTests
    {
        private readonly AppFixture _app;

        public SettingsTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// The version endpoint answers a pair as properties item1 and item2. The first is a state
        /// compared with RecordProgress values, the second a message line.
        /// </summary>
        private async Task<(int, string)> ToolVersion()
        {
            var answer = await _app.Client.GetFromJsonAsync<JsonElement>("api/Settings/GetNoxturnalCMDVersion/");
            return (answer.GetProperty("item1").GetInt32(), answer.GetProperty("item2").GetString());
        }

        // The process-check page's checks: label -> (state, message).
        private async Task<Dictionary<string, (string, string)>> ProcessCheckPage()
        {
            var page = await _app.Client.GetStringAsync("Window/ProcessCheck");
            // The \1 backreference requires each item's class and the word after the label's colon
            // to be the same state. The label runs up to the colon, and the optional span holds
            // the message, so a check without one maps to an empty string.
            return Regex.Matches(page, @"<li class=""(\w+)"">\s*([^:<]+): \1\s*(?:<span> - ([^<]*)</span>)?")
                .ToDictionary(m => m.Groups[2].Value, m => (m.Groups[1].Value, m.Groups[3].Value));
        }

        [Fact]
        public async Task Settings_Get_ReportsVersionDateOsAndTheShellsVersions()
        {
            // The versions arrive as the window would send them over IPC. The wta- prefixes set
            // them apart from values other tests send, so the wait below matches only this test's
            // message.
            _app.SendToShell("ipc updateBrowserVersion {\"ChromeVersion\":\"wta-91\",\"V8EngineVersion\":\"wta-9.1\",\"ElectronVersion\":\"wta-13.5\"}");
            // Until polls the endpoint until the check passes, since the IPC message is handled
            // apart from the HTTP request.
            var model = await _app.Until(() => _app.Client.GetFromJsonAsync<ReleasedModel>("api/Settings"), m => m.ChromeVersion == "wta-91");
            Assert.Equal((_app.Setting<string>("Released.version"), _app.Setting<string>("Released.date"), "wta-9.1", "wta-13.5"), (model.Version, model.Date, model.V8, model.ElectronVersion));
            Assert.NotEmpty(model.CurrentOS);
        }

        [Fact]
        public async Task Settings_BelroNiaWindowLoaded_IsTrueOnceTheMainWindowIsReady()
        {
            // The main window can finish loading after the app starts, so the flag is polled until
            // it turns true.
            Assert.True(await _app.Until(() => _app.Client.GetFromJsonAsync<bool>("api/Settings/BelroNiaWindowLoaded/"), m => m));
        }

        [Fact]
        public async Task Settings_GetNoxturnalCMDVersion_AnswersTheToolsVersionLine()
        {
            // When the tool runs, the state is RecordProgress.Finished and the message is the
            // tool's version line.
            Assert.Equal(((int)RecordProgress.Finished, "LorvitorCmd version 6.3.1.34323"), await ToolVersion());
        }

        [Fact]
        public async Task Settings_CloseProcessCheckWindow_ClosesTheProcessCheckWindow()
        {
            // Opens the process-check window through the service itself, so the highest window id
            // is that window.
            await ((ElectronService)_app.Host.Services.GetRequiredService<IElectronService>()).ProcessCheck();
            var id = Electron.WindowManager.BrowserWindows.Max(m => m.Id);
            // Waiting for the always-on-top line makes sure the window is open before the endpoint
            // closes it.
            _app.WaitForShell($"window {id} always on top: true");
            (await _app.Client.GetAsync("api/Settings/CloaseProcessCheckWindow/")).EnsureSuccessStatusCode();
            // The shell reports a window closed from code as "closed by the program".
            _app.WaitForShell($"window {id} closed by the program");
        }

        [Fact]
        public async Task Window_ProcessCheck_MarksEveryCheck()
        {
            using var scope = _app.Host.Services.CreateScope();
            // Whether the parameters check passes depends on the database holding parameters, so
            // the expectation is read from it first.
            var hasParameters = scope.ServiceProvider.GetRequiredService<Context>().Parameters.Any();
            var checks = await ProcessCheckPage();
            // The page has ten checks, and all except the parameters check must pass.
            Assert.Equal(10, checks.Count);
            Assert.Equal(hasParameters ? ("success", "") : ("error", "Could not get parameters from Noxturnal"), checks["Parameters from the analysis tool"]);
            Assert.All(checks.Where(m => m.Key != "Parameters from the analysis tool"), m => Assert.Equal(("success", ""), m.Value));
        }

        [Fact]
        public async Task Settings_ToolNotInstalled_FailsTheVersionAndTheProcessCheck()
        {
            var registry = Path.Combine(_app.Work, "registry.reg");
            var installed = File.ReadAllText(registry);
            // Only the InstallLocation value is replaced with a path that doesn't exist; the rest
            // of the registry file stays as it was.
            File.WriteAllText(registry, Regex.Replace(installed, "\"InstallLocation\"=\".*\"", "\"InstallLocation\"=\"/gone\""));
            try
            {
                var (state, message) = await ToolVersion();
                Assert.Equal((int)RecordProgress.Failed, state);
                // The failure message is also shown to the user, and the shell's error box line
                // contains it.
                Assert.Contains("error box", _app.WaitForShell(message));
                Assert.Equal(("error", "Noxturnal CLI not working"), (await ProcessCheckPage())["Analysis tool CLI"]);

                // A tool file that can't be run: the shell's error line fails the version.
                var broken = Directory.CreateTempSubdirectory("broken-").FullName;
                // An empty file with the tool's name exists at the location but can't be run.
                File.WriteAllText(Path.Combine(broken, "LorvitorCmd.exe"), "");
                File.WriteAllText(registry, Regex.Replace(installed, "\"InstallLocation\"=\".*\"", $"\"InstallLocation\"=\"{broken}\""));
                (state, message) = await ToolVersion();
                // The state is Failed and the message carries the shell's "is not recognized"
                // error text.
                Assert.Equal(((int)RecordProgress.Failed, true), (state, message.Contains("is not recognized")));
            }
            finally
            {
                // The original registry file is restored even when an assert fails.
                File.WriteAllText(registry, installed);
            }
        }

        [Fact]
        public async Task Window_Documentation_ShowsTheHelpPage()
        {
            var page = await _app.Client.GetStringAsync("Window/Documentation");
            Assert.Contains("<title>Documentation</title>", page);
            Assert.Contains("--arg1=sync", page);
        }

        [Fact]
        public async Task ErrorPage_AnswersAnUnhandledError()
        {
            // An unhandled error here: a page nothing serves, the fixture's content root having no SPA build.
            var response = await _app.Client.GetAsync("no/such/page");
            // The error handler answers with status 500 and an error page showing a request id.
            Assert.Equal(500, (int)response.StatusCode);
            Assert.Matches(@"An error occurred while processing your request\.[\s\S]*Request ID:</strong> <code>\S+</code>", await response.Content.ReadAsStringAsync());
        }
    }
}
