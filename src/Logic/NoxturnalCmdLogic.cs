/*
 * Runs a command-line tool through cmd.exe, using the executable path from IApplicationLogic and
 * the given command text as arguments. It reports whether the run finished or failed, together
 * with the lines the tool printed. GenerateStartInfo builds the cmd.exe launch settings.
 * StartProcess starts the process, collects stdout and stderr lines through event handlers, waits
 * up to 12 seconds and kills the process tree on timeout. A run counts as Finished only when
 * nothing reached stderr and no timeout occurred. In that case the stdout lines are returned;
 * otherwise the stderr lines are.
 */
using Lorvitor.Datastore.Services;
using System.Diagnostics;
using ElectronNET.API;
using Serilog;
using System.Timers;
using System.Collections.Generic;

namespace Lorvitor.Datastore.Logic
{
    public class NoxturnalCmdLogic : INoxturnalCmdLogic
    {
        private Process? _exeProcess;
        private System.Timers.Timer _timer;
        private IApplicationLogic _applicationLogic;
        public string LorvitorCmdPath = "";
        string OutputDir = "";

        public NoxturnalCmdLogic(IApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
        }

        public ProcessStartInfo GenerateStartInfo(string command)
        {
            String noxturnalPath = _applicationLogic.GetNoxturnalApplicationPath();

            var processInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                WindowStyle = ProcessWindowStyle.Normal,
                WorkingDirectory = @"c:\"
            };
            // /K keeps cmd.exe running after the command, and the trailing "& exit" closes it once
            // the tool returns. The tool path is quoted so that spaces in it survive. For example,
            // path C:\App\tool.exe and command "open x" give: /K "C:\App\tool.exe" open x & exit.
            String arguments = @"/K " + $"\"{noxturnalPath}\" {command} & exit";
            System.Console.WriteLine(arguments);
            Log.Information("Noxturnal CLI: "+ arguments);
            processInfo.Arguments = arguments;
            processInfo.UseShellExecute = false;
            // Both streams must be redirected, with shell execution off, because StartProcess
            // starts asynchronous reads on each of them.
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.CreateNoWindow = false;
            return processInfo;
        }

        public async Task<Tuple<RecordProgress, List<String>>> StartProcess(String command)
        {
            ProcessStartInfo processInfo = GenerateStartInfo(command);

            List<String> finishOutput = new();
            List<String> errorOutput = new();

            var taskCompletionSource = new TaskCompletionSource<Tuple<RecordProgress, List<String>>>();


            // The status stays WaitingForAction unless a stderr line or the timeout sets it to
            // Failed. The stream handlers write this captured local from other threads.
            RecordProgress progressStatus = RecordProgress.WaitingForAction;

            // Empty stdout lines and the closing null are skipped, so finishOutput holds only
            // non-empty lines.
            DataReceivedEventHandler outputFunction = (object sender, DataReceivedEventArgs args) =>
            {
                string text = args.Data;

                if (!string.IsNullOrEmpty(text))
                {
                    Log.Information(text);
                    finishOutput.Add(text);
                }
            };
            // Any stderr line marks the run Failed, even an empty one; the null that ends the
            // stream is no line.
            DataReceivedEventHandler errorFunction = (object sender, DataReceivedEventArgs args) =>
            {
                if (args.Data == null) return;
                Log.Error("Record Failed: " + args.Data);
                if (!string.IsNullOrEmpty(args.Data))
                {
                    errorOutput.Add(args.Data);
                }
                progressStatus = RecordProgress.Failed;
            };
           

            Process? exeProcess = new Process
            {
                StartInfo = processInfo
            };

            try
            {
                exeProcess.OutputDataReceived += outputFunction;
                exeProcess.ErrorDataReceived += errorFunction;
                exeProcess.EnableRaisingEvents = true;

                exeProcess.Start();
                // Both streams are read, so a stderr line marks the run Failed and a full stderr
                // pipe does not block the tool.
                exeProcess.BeginOutputReadLine();
                exeProcess.BeginErrorReadLine();

                // The wait is capped at 12000 ms. Because nothing before this point awaits, the
                // caller's thread stays blocked for up to that long.
                bool exit = exeProcess.WaitForExit(12000);
                // Once the process has exited, this wait also lets the output handler take the
                // last lines.
                if (exit) exeProcess.WaitForExit();

                if (!exit && !exeProcess.HasExited)
                {
                    try
                    {
                        // Kill(true) ends the whole process tree, both cmd.exe and the tool it
                        // launched. Any error here, for example when the process has just exited,
                        // is ignored.
                        exeProcess.Kill(true);
                        // The killed tool's last lines are taken before the lists are read.
                        exeProcess.WaitForExit();
                    }
                    catch (Exception)
                    {
                    }

                    Log.Error("Time Out");
                    errorOutput.Add("Time Out");
                    progressStatus = RecordProgress.Failed;
                }

                // Only an untouched status counts as success. Failure returns errorOutput, which
                // may contain the added "Time Out" entry.
                if (progressStatus is RecordProgress.WaitingForAction)
                {
                    progressStatus = RecordProgress.Finished;
                    taskCompletionSource.TrySetResult(new Tuple<RecordProgress, List<String>>(RecordProgress.Finished, finishOutput));
                }
                else
                {
                    taskCompletionSource.TrySetResult(new Tuple<RecordProgress, List<String>>(RecordProgress.Failed, errorOutput));
                }

                // The status, then the collected lines.
                Console.WriteLine("noxturnalOutputMessage: " + taskCompletionSource.Task.Result.Item1.ToString() + " Item 2: " + string.Join(',', taskCompletionSource.Task.Result.Item2));
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                // A failed start, or any other exception, becomes a Failed result holding the
                // exception message rather than an exception for the caller.
                taskCompletionSource.TrySetResult(new Tuple<RecordProgress, List<String>>(RecordProgress.Failed, new List<String> { e.Message }));
            }
            finally
            {
                // This block runs on every path, so the handlers are detached and the process
                // object is released even after an exception.
                exeProcess.OutputDataReceived -= outputFunction;
                exeProcess.ErrorDataReceived -= errorFunction;
                exeProcess.Dispose();
                exeProcess = null;
            }
            // Every path above has already completed the task, so this await returns at once.
            return await taskCompletionSource.Task;
        }
    }
}
