/*
 * Runs an external command-line program on one recording and reports the outcome through two
 * events. The constructor calls Initialize, which picks and creates the output folder.
 * BuildWorkItem then builds the start info, awaits RunProcessAsync and raises FinishHandler.
 * RunProcessAsync collects stdout and stderr lines into NoxturnalOutputMessage and sets a shared
 * status that error lines or a timeout can turn to Failed. _isConfigLoaded is shared by the output
 * handler, RunProcessAsync and BuildWorkItem to decide whether LoadingConfigFinish is still
 * raised. CancelToken can run from another thread to cancel the token source and kill the running
 * process tree.
 */
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
using Serilog;

namespace Lorvitor.Datastore.Logic
{        
    public class ProcessRecordsLogic: IDisposable

    {
        /// <summary>
        /// Set only while RunProcessAsync runs and nulled in its finally block, so CancelToken
        /// kills a process only during an active run.
        /// </summary>
        private Process _exeProcess;
        private Timer _timer;

        private readonly Lorvitor.Datastore.Constants.IPathConstants _pathConstants;
        public bool IsCancelled { get; set; }
       
        /// <summary>
        /// Once true, the finally block of RunProcessAsync and the checks in BuildWorkItem skip
        /// raising LoadingConfigFinish; the output handler raises it regardless.
        /// </summary>
        public bool _isConfigLoaded { get; set; }
     
        /// <summary>
        /// Passed to WaitForExit in RunProcessAsync; a run longer than this is killed and reported
        /// as Failed with a "Time Out" line.
        /// </summary>
        public int _timeOutInMilliSeconds { get; set; }
        public event EventHandler<LoadingConfigFinishArgs> LoadingConfigFinish;
        public event EventHandler<FinishHandlerArgs> FinishHandler;
        public RecordStatus RecordStatus { get; set; }
        public CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// RecordStatus must not be null here, because Initialize reads RecordPath and writes
        /// OutputPath before any run.
        /// </summary>
        public ProcessRecordsLogic(RecordStatus recordStatus, Lorvitor.Datastore.Constants.IPathConstants pathConstants, int timeoutInMilliSeconds)
        {
            _isConfigLoaded = false;
            RecordStatus = recordStatus;
            _pathConstants = pathConstants;
            _timeOutInMilliSeconds = timeoutInMilliSeconds;
            Initialize();

        }
        public void Initialize()
        {
            // Empty delegates let the events be raised with no subscribers; calling Initialize
            // again later also drops every handler added since.
            LoadingConfigFinish = (b, h) => { };
            FinishHandler = (b, h) => { };

            var dir = _pathConstants.AppDataRoamingPath;
            if (Directory.Exists(Path.Combine(dir, "Data")))
            {
                Directory.CreateDirectory(Path.Combine(dir, "Data"));
            }

            // For RecordPath C:\recs\night1, GetFileName gives night1 and OutputDir becomes
            // <roaming>\Data\night1; a RecordPath ending in a separator gives an empty name and
            // OutputDir is the Data folder itself.
            OutputDir = Path.Combine(dir, "Data", Path.GetFileName(RecordStatus.RecordPath));
            RecordStatus.OutputPath = OutputDir;
            // CreateDirectory also creates missing parent folders, so the Data folder is created
            // here when absent.
            if (!Directory.Exists(OutputDir))
            {
                Directory.CreateDirectory(OutputDir);
            }

        }
        /// <summary>
        /// Must be set before BuildWorkItem; left empty, Process.Start throws and the run ends as
        /// Failed through the catch in RunProcessAsync.
        /// </summary>
        public string LorvitorCmdPath = "";
        string OutputDir = "";
        /// <summary>
        /// Lines from every run of this instance accumulate here, and FinishHandlerArgs receives
        /// this same list, not a copy.
        /// </summary>
        public List<String> NoxturnalOutputMessage = new List<String>();

        /// <summary>
        /// Exceptions, such as killing a process object that has not been started, are logged
        /// instead of thrown.
        /// </summary>
        public void CancelToken()
        {
            try
            {
                if (TokenSource != null)
                {
                    TokenSource.Cancel();
                }

                if (_exeProcess != null)
                {
                    _exeProcess.Kill(true);
                }


            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        public ProcessStartInfo GenerateStartInfo()
        {

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = LorvitorCmdPath;
            info.WindowStyle = ProcessWindowStyle.Normal;
            info.WorkingDirectory = @"c:\";
            // This string is only logged; the program gets its arguments from ArgumentList below,
            // which quotes each element itself, so paths with spaces stay single arguments.
            string cmdString = @$"""{LorvitorCmdPath}"" /lorvitor /recording ""{RecordStatus.RecordPath}"" /statistics /culture ""de-de"" /output ""{OutputDir}""";
            Console.WriteLine(cmdString);
            Serilog.Log.Information(@"Noxturnal CLI: " + cmdString);
            info.ArgumentList.Add("/lorvitor");
            info.ArgumentList.Add("/recording");
            info.ArgumentList.Add(RecordStatus.RecordPath);
            info.ArgumentList.Add("/statistics");
            info.ArgumentList.Add("/culture");
            info.ArgumentList.Add("de-de");
            info.ArgumentList.Add("/output");
            info.ArgumentList.Add(OutputDir);
            // Redirecting standard output and error requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            info.CreateNoWindow = false;
           
            return info;
        }



        public async ValueTask BuildWorkItem(CancellationToken token)
        {

            // A token cancelled before the start reports Cancelled without launching the program.
            if (token.IsCancellationRequested)
            {
                RecordStatus.Status = RecordProgress.Cancelled;

                FinishHandlerArgs args = new FinishHandlerArgs() { ResultCode = RecordProgress.Cancelled, RecordStatus = RecordStatus };

                FinishHandler?.Invoke(this, args);

                return;
            }

            RecordStatus.Status = RecordProgress.InProgress;
            if (RecordStatus == null)
            {
                FinishHandlerArgs finishArgs = new FinishHandlerArgs() { ResultCode = RecordProgress.Failed, RecordStatus = RecordStatus };
                FinishHandler?.Invoke(this, finishArgs);

            }
            try
            {
                var startInfo = GenerateStartInfo();


                // The returned int is a RecordProgress value, cast back below.
                var result = await RunProcessAsync(startInfo, token);
                if (!_isConfigLoaded)
                {
                    _isConfigLoaded = true;

                    LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs { Finished = true, RecordUniqueId = RecordStatus.RecordUniqueId, ParentId = RecordStatus.ParentId });
                }
                RecordProgress progressStatus = (RecordProgress)result;

                // A missing report file overrides any result, so a run that exited without error
                // lines but wrote no report is still reported as Failed.
                if (!System.IO.File.Exists(Path.Combine(OutputDir, "ReportParameters_1.xml"))) // output file not generated
                {
                    progressStatus = RecordProgress.Failed;
                }
                RecordStatus.Status = progressStatus;
                FinishHandlerArgs finishArgs = new FinishHandlerArgs() { ResultCode = progressStatus, RecordStatus = RecordStatus, OutputMessage = this.NoxturnalOutputMessage };
                string msg = String.Join("|", finishArgs.OutputMessage.ToArray());
                Console.WriteLine("finishArgsnew OutputMessage:" + msg);
                FinishHandler?.Invoke(this, finishArgs);

            }
            catch (Exception ex)
            {
                if (FinishHandler != null &&RecordStatus != null)   // only if not invoked already
                {
                    RecordStatus.Status = RecordProgress.Failed;
                    FinishHandlerArgs finishArgs = new FinishHandlerArgs() { ResultCode = RecordProgress.Failed, RecordStatus = RecordStatus };
                    FinishHandler?.Invoke(this, finishArgs);
                }
                if (!_isConfigLoaded)
                {
                    _isConfigLoaded = true;

                    LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs { Finished = true, RecordUniqueId = RecordStatus.RecordUniqueId, ParentId = RecordStatus.ParentId });
                }
                Serilog.Log.Error("BuildWorkItem exception: {Message}", ex.Message);


            }


        }

        /// <summary>
        /// No await comes before WaitForExit, so this method blocks the calling thread for up to
        /// the timeout; tcs is completed before the method returns.
        /// </summary>
        public async Task<int> RunProcessAsync(ProcessStartInfo startInfo, CancellationToken token)
        {

            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

           

            // Captured by both handlers; it stays WaitingForAction unless a handler, the timeout
            // or cancellation changes it.
            RecordProgress progressStatus = RecordProgress.WaitingForAction;

            // Any non-null stderr line marks the run Failed and kills the process tree, even an
            // empty line that is not stored.
            DataReceivedEventHandler ErrorHandler = (sender, args) =>
            {
                // The null that ends the stream is no error line.
                if (args.Data == null) return;
                Serilog.Log.Error("Record Failed: " + RecordStatus.RecordUniqueId);

                if (!string.IsNullOrEmpty(args.Data))
                {
                    NoxturnalOutputMessage.Add(args.Data);
                }


                progressStatus = RecordProgress.Failed;

                _exeProcess.Kill(true);

            };
            // Every stdout line is logged, but only non-empty lines are stored in
            // NoxturnalOutputMessage.
            DataReceivedEventHandler handler =
          (sender, args) =>
          {
              var outputStr = args.Data;
              Serilog.Log.Information(outputStr + " " + RecordStatus.RecordUniqueId);
              Console.WriteLine(outputStr + ' ' + RecordStatus.RecordUniqueId);
              if (!string.IsNullOrEmpty(outputStr))
              {
                  NoxturnalOutputMessage.Add(outputStr);
              }

              // LoadingConfigFinish is raised each time a line contains the opening text, without
              // checking _isConfigLoaded first.
              if (!string.IsNullOrEmpty(outputStr) && outputStr.Contains(TextConstants.ProcessRecords_Record_Opening))
              {

                  _isConfigLoaded = true;

                  LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs { Finished = true, RecordUniqueId = RecordStatus.RecordUniqueId, ParentId = RecordStatus.ParentId });

              }

              if (token.IsCancellationRequested)
              {

                  progressStatus = RecordProgress.Cancelled;
              }

              // These are exact matches; the return skips the "Error" check, which is a
              // case-sensitive substring test, so a line with "error" alone does not fail the run.
              if (outputStr == "Fail" || outputStr == TextConstants.ProcessRecords_Another_Instance)
              {

                  progressStatus = RecordProgress.Failed;
                  _exeProcess.Kill(true);

                  return;
              }
              if (outputStr != null && outputStr.Contains("Error"))
              {
                  progressStatus = RecordProgress.Failed;
                  _exeProcess.Kill(true);

              }

          };


            try
            {
                _exeProcess = new Process() { StartInfo = startInfo };
                _exeProcess.OutputDataReceived += handler;
                _exeProcess.ErrorDataReceived += ErrorHandler;
                _exeProcess.EnableRaisingEvents = true;

                _exeProcess.Start();
                _exeProcess.BeginOutputReadLine();
                _exeProcess.BeginErrorReadLine();

                // Returns false when the timeout passes before the program exits.
                var exited = _exeProcess.WaitForExit(_timeOutInMilliSeconds);
                // Once the process has exited, this wait also lets the output handlers take the
                // last lines before the process is disposed.
                if (exited) _exeProcess.WaitForExit();
                
                if (!exited)
                {
                    // When the program printed nothing before timing out, LoadingConfigFinish is
                    // raised here.
                    if (NoxturnalOutputMessage.Count == 0)
                    {
                        _isConfigLoaded = true;

                        LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs { Finished = true, RecordUniqueId = RecordStatus.RecordUniqueId, ParentId = RecordStatus.ParentId });
                    }
                    //timeout received
                    if (!_exeProcess.HasExited)
                    {
                        try
                        {
                            _exeProcess.Kill(true);
                            // The killed program's last lines are taken before the result is set.
                            _exeProcess.WaitForExit();
                        }
                        catch (Exception)
                        {
                           
                        }

                        // Added after the killed program's last lines, so it is the final entry
                        // for this run.
                        NoxturnalOutputMessage.Add("Time Out");
                        progressStatus = RecordProgress.Failed;

                    }
                }



                // A run that exits in time with only normal lines goes from WaitingForAction to
                // Finished; a cancelled token then overrides any status, Failed included.
                if (progressStatus == RecordProgress.WaitingForAction) progressStatus = RecordProgress.Finished;
                if (token.IsCancellationRequested)
                {

                    progressStatus = RecordProgress.Cancelled;
                }

                // TrySetResult does not throw if the catch below sets a result as well.
                tcs.TrySetResult((int)progressStatus);
                try
                {
                    // Ticks are 100-nanosecond units, so the span gives the run time; reading
                    // ExitTime throws if the process has not exited, and the empty catch swallows
                    // that.
                    long totalResponse = (_exeProcess.ExitTime.Ticks - _exeProcess.StartTime.Ticks);
                    TimeSpan ts = new TimeSpan(totalResponse);
                    Log.Information("Record ("+RecordStatus.RecordUniqueId+") process time duration: "+ts.TotalMilliseconds.ToString());
                    _exeProcess.Kill(true);
                }
                catch (Exception)
                {
                    
                }

                
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex.Message);
                // A run that could not start or failed on the way ends as Failed with the message.
                NoxturnalOutputMessage.Add(ex.Message);
                tcs.TrySetResult((int)RecordProgress.Failed);

            }
            finally
            {

                // The handlers are removed before Dispose, and _exeProcess is nulled so
                // CancelToken no longer targets this process.
                _exeProcess.OutputDataReceived -= handler;
                _exeProcess.ErrorDataReceived -= ErrorHandler;
                _exeProcess.Dispose();
                _exeProcess = null;
                // Fires only if nothing before reported the configuration load, so listeners
                // receive LoadingConfigFinish once for a record.
                if (!_isConfigLoaded)
                    LoadingConfigFinish?.Invoke(this, new LoadingConfigFinishArgs { Finished = true, RecordUniqueId = RecordStatus.RecordUniqueId, ParentId = RecordStatus.ParentId });
                // Left true afterwards, so a later BuildWorkItem on this instance skips its own
                // LoadingConfigFinish raise.
                _isConfigLoaded = true;

            }



            // tcs is already completed at this point, so the await returns at once.
            return await tcs.Task;
           
        }

        #region IDisposable Support
        /// <summary>
        /// Only TokenSource is disposed here; a running process is stopped through CancelToken.
        /// </summary>
        public void Dispose()
        {
           
            TokenSource?.Dispose();

        }
        #endregion

    }

    /// <summary>
    /// OutputMessage is set only after a completed run; the Cancelled and Failed reports from
    /// BuildWorkItem leave it null.
    /// </summary>
    public class FinishHandlerArgs
    {
        public RecordProgress ResultCode { get; set; }
        public string Message { get; set; }
        public RecordStatus RecordStatus { get; set; }
        public List<String> OutputMessage { get; set; }


    }
    /// <summary>
    /// Every raise in the shown code sets Finished to true, together with the record's unique and
    /// parent ids.
    /// </summary>
    public class LoadingConfigFinishArgs
    {
        public bool Finished { get; set; }
        public string RecordUniqueId { get; set; }
        public string ParentId { get; set; }

    }

}
