using System;
using System.Management;
using System.Text.RegularExpressions;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// System facts from WMI.
    /// </summary>
    public static class Profile
    {
        /// <summary>
        /// The (first) selected property of the first result of the WQL query, as a string; ""
        /// when there is none.
        /// </summary>
        public static string GetSysInfo(string wql)
        {
            string property = Regex.Match(wql, @"^\s*select\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new WqlObjectQuery(wql)))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    return Convert.ToString(obj[property]);
                }
            }
            return string.Empty;
        }
    }
}
