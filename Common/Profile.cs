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
        /// The first selected property of the first result of the WQL query, as a string; "" when
        /// there is none.
        /// </summary>
        public static string GetSysInfo(string wql)
        {
            Match m = Regex.Match(wql, @"^\s*select\s+(.+?)\s+from\s", RegexOptions.IgnoreCase);
            string property = m.Success ? m.Groups[1].Value.Split(',')[0].Trim() : "*";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new WqlObjectQuery(wql)))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    object value = null;
                    if (property != "*")
                    {
                        value = obj[property];
                    }
                    else
                    {
                        foreach (PropertyData prop in obj.Properties)
                        {
                            value = prop.Value;
                            break;
                        }
                    }
                    return value == null ? string.Empty : Convert.ToString(value);
                }
            }
            return string.Empty;
        }
    }
}
