/*
 * Stand-in for the .NET Framework's System.ServiceProcess assembly (the Service Control Manager
 * client), which Mono on Linux does not implement. It reads the service table Windows keeps in
 * HKLM\SYSTEM\CurrentControlSet\Services\<name> (ImagePath, DisplayName, Type, Start, DeleteFlag).
 * Nothing runs services here, so every registered service is Stopped.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        string name;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Invalid value '" + name + "' for parameter 'name'.");
            }
            this.name = name;
        }

        /// <summary>The driver services (Type 1 kernel driver, 2 file-system driver).</summary>
        public static ServiceController[] GetDevices()
        {
            List<ServiceController> list = new List<ServiceController>();
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null)
                {
                    return list.ToArray();
                }
                foreach (string sub in services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(sub))
                    {
                        object type = key == null ? null : key.GetValue("Type");
                        if (type is int && ((int)type == 1 || (int)type == 2))
                        {
                            list.Add(new ServiceController(sub));
                        }
                    }
                }
            }
            return list.ToArray();
        }

        public string ServiceName
        {
            get { return name; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!IsRegistered())
                {
                    // The real ServiceController gives a Win32Exception as the inner exception
                    // here; this stub gives an InvalidOperationException with a like message, so
                    // checks on the inner exception's type or error code differ.
                    throw new InvalidOperationException("Cannot open " + name + " service on computer '.'.",
                        new InvalidOperationException("The specified service does not exist as an installed service"));
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                // Stop never succeeds here: it throws on this line or from Status, where the real
                // class would send a stop request to a running service and give a Win32Exception
                // as the inner exception.
                throw new InvalidOperationException("Cannot stop " + name + " service on computer '.'.",
                    new InvalidOperationException("The service has not been started"));
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>No handle is kept open between calls, so there is nothing to release.</summary>
        public void Dispose()
        {
        }

        bool IsRegistered()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name))
            {
                return key != null;
            }
        }
    }
}
