/*
 * Registers Windows services and kernel drivers and deletes them by running sc.exe through
 * Utils.RunCmd. Any nonzero exit code becomes an ApplicationException that carries the full
 * argument string.
 */
using System;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Creates and deletes Windows services and kernel drivers through sc.exe; throws when sc.exe
    /// fails.
    /// </summary>
    public static class ServiceManager
    {
        public static void Install(string name, string displayName, string exePath)
        {
            Logger.Info("Installing service {0} ({1}) at {2}", name, displayName, exePath);
            // sc.exe needs a space after each "option=". The service runs in its own process and
            // starts automatically at boot.
            Sc(string.Format("create {0} binPath= \"{1}\" DisplayName= \"{2}\" type= own start= auto", name, exePath, displayName));
        }

        public static void InstallKernelDriver(string name, string displayName, string sysPath)
        {
            Logger.Info("Installing kernel driver {0} ({1}) at {2}", name, displayName, sysPath);
            // A demand-start kernel driver loads only when something starts it explicitly.
            Sc(string.Format("create {0} binPath= \"{1}\" DisplayName= \"{2}\" type= kernel start= demand", name, sysPath, displayName));
        }

        public static void Uninstall(string name)
        {
            Logger.Info("Uninstalling service {0}", name);
            Sc("delete " + name);
        }

        private static void Sc(string args)
        {
            int exitCode = Utils.RunCmd("sc.exe", args);
            if (exitCode != 0)
            {
                throw new ApplicationException(string.Format("sc.exe {0} failed with exit code {1}", args, exitCode));
            }
        }
    }
}
