/*
 * Lists the subfolder names under a folder path as an (error flag, names, path) tuple, where the
 * flag is true on any failure. For a UNC host it uses a 10-second ping and runs the arp command as
 * a second check before giving up.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Serilog;
using System.Diagnostics;
using System.Timers;

namespace Lorvitor.Datastore.Logic
{

    public class DatastoreLogicWorker
    {
        public Tuple<bool, List<string>, string> Result { get; set; }
        public async Task<Tuple<bool, List<string>, string>> GetAllRecordNamesFromPath(string path)
        {
            try
            {

                if (path.StartsWith("\\\\"))
                {
                    using Ping ping = new Ping();
                    Uri uri = new Uri(path);
                    string host = uri.Host;

                    PingOptions options = new PingOptions();


                    options.DontFragment = true;

                    PingReply reply = await ping.SendPingAsync(host, 10000);


                    // A timed-out ping counts as unreachable only when arp also fails to list the
                    // host. A host that ignores pings but appears in the arp output still gets its
                    // folder listed.
                    if (reply.Status == IPStatus.TimedOut && !IsComputerReachable(host))

                    {
                        return new Tuple<bool, List<string>, string>(true, new List<string>(), path);
                    }
                }

                if (!Directory.Exists(path))
                {
                    return new Tuple<bool, List<string>, string>(true, new List<string>(), path);
                }

                List<string> directories = Directory.GetDirectories(path).ToList();

                return new Tuple<bool, List<string>, string>(false, directories.ConvertAll(m => Path.GetFileName(m)), path);
            }

            catch (Exception e)
            {
                Log.Error(e.Message);
                return new Tuple<bool, List<string>, string>(true, new List<string>(), path);
            }
        }
        /// <summary>
        /// Runs "arp -a" with the given text and blocks until the command exits. It returns true
        /// when that exact text appears anywhere in the output.
        /// </summary>
        private static bool IsComputerReachable(string ipAddress)
        {
            using Process process = new Process();
            process.StartInfo.FileName = "arp";
            process.StartInfo.Arguments = "-a " + ipAddress;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();

            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return output.Contains(ipAddress);
        }
    }
}
