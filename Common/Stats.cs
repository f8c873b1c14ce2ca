using System;
using System.Collections.Generic;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Reports to the cloud statistics service.
    /// </summary>
    public static class Stats
    {
        /// <summary>
        /// Posts the system info and the user guid to host/stats/systeminfostats; "" on success,
        /// else the error text.
        /// </summary>
        public static string SendSystemInfoStatsSync(string host, bool gzip, Dictionary<string, string> data,
            string guid, string programFilesDir)
        {
            string url = host + "/stats/systeminfostats";
            Logger.Info("Sending system info stats to {0} (programFilesDir {1})", url, programFilesDir);
            try
            {
                Dictionary<string, string> post = new Dictionary<string, string>(data);
                post["guid"] = guid;
                string response = HTTP.Client.Post(url, post, null, gzip);
                Logger.Info("Stats server answered: {0}", response);
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error("Sending system info stats failed: {0}", ex.Message);
                return ex.Message;
            }
        }
    }
}
