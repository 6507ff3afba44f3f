/*
 * Drives the app through its scripted Electron shell. Each test writes shell commands such as IPC
 * messages, dialog and button answers, and menu clicks, then waits for the lines the shell prints.
 * Results are then checked through the HTTP API or the settings file. The Ipc helper keeps the
 * order these exchanges need: the message goes out, the dialog answer follows at once, then the
 * test waits for the window's send and for the reply on the named reply channel.
 */
using System.Net.Http.Json;
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorvitor.Datastore.Tests
{
    /// <summary>
    /// The IPC channels and the menu, driven as the window and the user drive them through the shell.
    /// </summary>
    [Collection("app")]
    public class ShellTests
    {
        private readonly AppFixture _app;

        public ShellTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Sends the channel, answers the dialog or box it opens (if answer is given), returns the reply line.
        /// </summary>
        private string Ipc(string channel, string json, string answer, string reply)
        {
            // The answer is written right after the message, before any waiting, so the dialog the
            // message opens finds it.
            _app.SendToShell($"ipc {channel} {json}");
            if (answer != null)
            {
                _app.SendToShell(answer);
            }
            _app.WaitForShell($"ipc {channel} sent by window");
            // The trailing space stops one reply channel from matching another whose name begins
            // the same way.
            return _app.WaitForShell($"ipc reply {reply} ");
        }

        [Fact]
        public async Task SelectDirectory_CreatesADatasetPerChosenFolder()
        {
            var a = _app.Dataset("PSG-0001");
            var b = _app.Dataset("PSG-0002");
            // Both folders are chosen in a single dialog answer, and the reply reports true once
            // the datasets are created.
            Assert.EndsWith("{result:true}", Ipc("select-directory", "{}", $"dialog \"{a}\" \"{b}\"", "select-directory-reply"));
            var datasets = await _app.Client.GetFromJsonAsync<List<DatastoreViewModel>>("api/Datastore");
            Assert.Equal(1, datasets.Single(m => m.FolderPath == a).Count);
            Assert.Equal(1, datasets.Single(m => m.FolderPath == b).Count);

            // A folder that is a dataset already is not added again: the user sees the error, the window gets false.
            Assert.EndsWith("{result:false}", Ipc("select-directory", "{}", $"dialog \"{a}\"", "select-directory-reply"));
        }

        [Fact]
        public async Task SelectFile_ImportsAnExportedPreset()
        {
            var name = "shell-import-" + Guid.NewGuid();
            // The preset POST answers with the new id as plain text.
            var id = int.Parse(await (await _app.Client.PostAsJsonAsync("api/Preset", new { name, data = Array.Empty<object>() })).Content.ReadAsStringAsync());
            var file = Path.Combine(_app.Work, name + ".belronia");
            (await _app.Client.PostAsJsonAsync("api/Preset/ExportPreset", new { path = file, id })).EnsureSuccessStatusCode();

            // While the name still exists the import fails: the user sees the error, the window gets -1.
            Assert.EndsWith("{\"result\":-1}", Ipc("select-file", "{}", $"dialog \"{file}\"", "select-file-reply"));
            // Deleting the preset frees its name, so the same file then imports.
            await _app.Client.DeleteAsync($"api/Preset/{id}");
            var reply = Ipc("select-file", "{}", $"dialog \"{file}\"", "select-file-reply");
            // The reply ends with the new id just before the closing brace, which Split and
            // TrimEnd pull out.
            var imported = int.Parse(reply.Split(':').Last().TrimEnd('}'));
            Assert.Equal(name, (await _app.Client.GetFromJsonAsync<Preset>($"api/Preset/presetData/{imported}")).Name);

            // Cancelling the dialog replies with an empty string instead of an id.
            Assert.EndsWith(": \"\"", Ipc("select-file", "{}", "cancel", "select-file-reply"));
        }

        [Fact]
        public void Export_RepliesTheChosenPath()
        {
            var file = Path.Combine(_app.Work, "shell-export.xlsx");
            // With these Type and ExportReportType values, the reply echoes the chosen path and
            // gives the extension xlsx.
            var reply = Ipc("export", "{\"Type\":1,\"ExportReportType\":1}", $"dialog \"{file}\"", "export-reply");
            Assert.Contains($"\"OutputPath\":\"{file}\",\"EXT\":\"xlsx\"", reply);
        }

        [Fact]
        public void SaveFileAndSaveDialog_GiveThePathAndWriteTheBuffer()
        {
            var name = Path.Combine(_app.Work, "shell-save");
            var reply = Ipc("save-file", "{\"Title\":\"Save\",\"Ext\":\"csv\",\"Id\":7}", $"dialog \"{name}\"", "save-file-reply");
            // The dialog answer has no extension, and the reply adds the requested csv together
            // with the request's Id.
            Assert.Contains($"\"FilePath\":\"{name}.csv\",\"Id\":7", reply);
            // A cancelled dialog still replies, with an empty path and the request's Id, so the
            // window can match the answer to its request.
            Assert.Contains("\"FilePath\":\"\",\"Id\":8", Ipc("save-file", "{\"Title\":\"Save\",\"Ext\":\"csv\",\"Id\":8}", "cancel", "save-file-reply"));

            // The file is first filled with 500 characters, so the check below shows that the
            // buffer replaced the whole file rather than overwriting its start.
            File.WriteAllText(name + ".csv", new string('x', 500));
            // The buffer travels over IPC as base64 and is written to the chosen file decoded.
            var buffer = Convert.ToBase64String("a;b\n"u8.ToArray());
            Ipc("save-dialog", $"{{\"Title\":\"Save\",\"Ext\":\"csv\",\"Buffer\":\"{buffer}\"}}", $"dialog \"{name}\"", "save-dialog-reply");
            Assert.Equal("a;b\n", File.ReadAllText(name + ".csv"));
        }

        [Fact]
        public void MessageBoxes_ShowAndReplyWithTheButton()
        {
            _app.SendToShell("ipc error-box {\"Title\":\"shell-error\",\"Message\":\"m1\"}");
            // The error box has no reply channel; the shell's line shows its title followed by the
            // message.
            Assert.EndsWith("\"m1\"", _app.WaitForShell("error box \"shell-error\""));

            // The warning reply carries the request's Id and the index of the pressed button.
            Assert.Contains("\"Id\":\"w1\",\"Result\":1", Ipc("warning-box", "{\"Title\":\"shell-warning\",\"Message\":\"m2\",\"Id\":\"w1\"}", "button 1", "warning-reply"));
            // Closing the warning box (Escape) answers with its Cancel button.
            Assert.Contains("\"Id\":\"w2\",\"Result\":0", Ipc("warning-box", "{\"Title\":\"shell-warning\",\"Message\":\"m2\",\"Id\":\"w2\"}", "cancel", "warning-reply"));
            // The question box answers with the index of the pressed button among the given ones:
            // Maybe is at index 2.
            Assert.Contains("\"Result\":2", Ipc("question-box", "{\"Title\":\"shell-question\",\"Message\":\"m3\",\"Buttons\":[\"Yes\",\"No\",\"Maybe\"]}", "button 2", "question-box-reply"));

            // The warning channel with Type 1 shows an info box with a single Ok button, answered
            // by the button 0 line that follows.
            _app.SendToShell("ipc warning {\"Title\":\"shell-warn\",\"Message\":\"m4\",\"Type\":1}");
            _app.SendToShell("button 0");
            Assert.Contains("\"m4\" buttons [0 Ok]", _app.WaitForShell("info \"shell-warn\""));
        }

        [Fact]
        public void UpdateParametersFromNoxturnal_LoadsOnAFirstRunOnly()
        {
            // Without the FirstRun flag set, the command is refused and replies with Success
            // false.
            Assert.EndsWith("\"Success\":false}", Ipc("update-parameters-from-noxturnal", "{\"Command\":\"first\",\"CallbackMethod\":1}", null, "update-parameters-from-noxturnal-reply"));

            using (var scope = _app.Host.Services.CreateScope())
            {
                // Sets FirstRun through the app's own settings logic, so the next command is
                // allowed to run.
                scope.ServiceProvider.GetRequiredService<IApplicationLogic>().WriteToAppsettings("FirstRun", "true");
            }
            _app.SendToShell("ipc update-parameters-from-noxturnal {\"Command\":\"first\",\"CallbackMethod\":2}");
            _app.WaitForShell("ipc update-parameters-from-noxturnal sent by window");
            // On a first run, window 1 is shown before the reply is sent.
            _app.WaitForShell("window 1 shown");
            Assert.EndsWith("{\"CallbackMethod\":2,\"Command\":\"first\",\"Success\":true}", _app.WaitForShell("ipc reply update-parameters-from-noxturnal-reply"));
            // The run clears the flag, so a later call is refused again.
            Assert.Equal("false", _app.Setting<string>("FirstRun"));
        }

        [Fact]
        public async Task UpdateBrowserVersion_StoresTheShellVersions()
        {
            _app.SendToShell("ipc updateBrowserVersion {\"ChromeVersion\":\"91.0.4472\",\"V8EngineVersion\":\"9.1.269\",\"ElectronVersion\":\"13.5.1\"}");
            var released = await _app.Until(() => _app.Client.GetFromJsonAsync<ReleasedModel>("api/Settings"), m => m.ChromeVersion == "91.0.4472");
            // The V8 and Electron versions are stored next to the Chrome version and read back
            // from the settings model.
            Assert.Equal(("9.1.269", "13.5.1"), (released.V8, released.ElectronVersion));
        }

        [Fact]
        public void Menu_ReloadsOpensWindowsShowsAboutAndQuits()
        {
            // Each menu item is clicked through the shell by its path. The click line is printed
            // before the item's effect.
            _app.SendToShell("menu File > Reload");
            _app.WaitForShell("menu \"Reload\" clicked");
            _app.WaitForShell("window 1 reloaded");
            _app.SendToShell("menu File > Process Check");
            _app.WaitForShell("menu \"Process Check\" clicked");
            _app.WaitForShell("/window/processcheck title");
            _app.SendToShell("menu Help > Documentation");
            _app.WaitForShell("/window/documentation title \"Documentation\"");
            _app.SendToShell("menu Help > About");
            // The About box's button answer is queued before the box opens, so the box closes as
            // soon as it shows.
            _app.SendToShell("button 0");
            _app.WaitForShell("menu \"About\" clicked");
            Assert.Contains($"Version {_app.Setting<string>("Released.version")}", _app.WaitForShell("message box"));
            _app.SendToShell("menu File > Quit");
            _app.WaitForShell("menu \"Quit\" clicked");
            // Quit ends the app with exit code 0.
            _app.WaitForShell("app exit 0");
        }
    }
}
