using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The ProgramFiles and ProgramData folders that ship beside the installer.
    /// </summary>
    public static class Configs
    {
        public static string getProgramDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramFiles");
        }

        public static string getProgamDataDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData");
        }
    }
}
