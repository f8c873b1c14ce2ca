/*
 * Turns each Info or Error call into one line carrying the time, tag, level, thread id and
 * formatted text. The line is echoed to the console when that was requested, and appended to the
 * file chosen by InitLogAtPath. Before InitLogAtPath runs, nothing is written to any file, and
 * nothing to the console either, since echoing is off by default. Formatting happens outside the
 * lock; the output happens inside it, so lines from different threads never interleave.
 */
using System;
using System.IO;
using System.Text;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Writes timestamped lines to the log file chosen by InitLogAtPath; one lock serialises the
    /// writers of every thread.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogPath;
        private static string sTag = string.Empty;
        private static bool sWriteToConsole;

        public static void InitLogAtPath(string logPath, string tag, bool writeToConsole)
        {
            lock (sLock)
            {
                // A bare file name gives an empty directory, so nothing is created and the path
                // resolves against the working directory.
                string dir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                sLogPath = logPath;
                sTag = tag ?? string.Empty;
                sWriteToConsole = writeToConsole;
            }
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        private static void Write(string level, string fmt, object[] args)
        {
            string msg = fmt ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try
                {
                    msg = string.Format(msg, args);
                }
                catch (FormatException)
                {
                    // A mismatched format, such as Info("a {1}", x), does not throw; it logs "a
                    // {1} x" instead.
                    msg = msg + " " + string.Join(" ", args);
                }
            }
            // {2,5} right-aligns the level to five characters, so INFO and ERROR columns line up.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2,5} {3}: {4}",
                DateTime.Now, sTag, level, System.Threading.Thread.CurrentThread.ManagedThreadId, msg);
            lock (sLock)
            {
                if (sWriteToConsole)
                {
                    Console.WriteLine(line);
                }
                if (sLogPath == null)
                {
                    return;
                }
                try
                {
                    // The file is opened and closed for every line. Only IOException is swallowed;
                    // other exceptions, such as a denied path, reach the caller.
                    File.AppendAllText(sLogPath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
