/*
 * Lists the subfolder names under a folder path and checks whether a folder exists. For a UNC
 * path, one starting with two backslashes, both methods first ping the path's host, so an
 * unreachable share gives a quick failure instead of a wait on the file system. The listing method
 * never throws: every failure comes back as an error flag in its result tuple.
 */
using Serilog;
using System;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Lorvitor.Datastore.Logic
{
    public class DatastoreLogic : IDataStoreLogic
    {
        /// <summary>
        /// Returns (error flag, subfolder names, the path as given). The flag is true with an empty
        /// list on a ping timeout, a missing folder or any exception. Otherwise it is false, and
        /// each subfolder is reduced to its last segment, e.g. \\srv\data\rec1 becomes rec1.
        /// </summary>
        public async Task<Tuple<bool, List<string>, string>> GetAllRecordNamesFromPath(string path)
        {
            try
            {

                if (path.StartsWith("\\\\"))
                {
                    using Ping ping = new Ping();
                    Uri uri = new Uri(path);
                    string host = uri.Host;

                    // This is a 5-second ping. Only TimedOut counts as unreachable; other reply
                    // statuses fall through to Directory.Exists.
                    PingReply reply = await ping.SendPingAsync(host, 5000);


                    if (reply.Status == IPStatus.TimedOut)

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
        public async Task<Boolean> CheckIfDirectoryExistWithPing(string path)
        {
            if (path.StartsWith("\\\\"))
            {
                using Ping ping = new Ping();
                Uri uri = new Uri(path);
                string host = uri.Host;

                PingReply reply;
                try
                {
                    // The 200 ms limit means a host that answers more slowly is reported as a
                    // missing folder.
                    reply = await ping.SendPingAsync(host, 200);
                }
                catch (PingException)
                {
                    // A host name that cannot be resolved counts as a missing folder.
                    return false;
                }

                if (reply.Status == IPStatus.TimedOut)
                {
                    return false;
                }
            }
            return Directory.Exists(path);
        }
    }
}
