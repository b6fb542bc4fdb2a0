// Stand-in for the Windows service manager (System.ServiceProcess), holding only what
// CustomAction.Utils uses. A service is a file named <name>.service in the current folder
// that holds its status word; without that file the service is not installed. A stop stays
// pending while the service's process, a process named as the service, is still running.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : Component
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string FileName => ServiceName + ".service";

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(FileName))
                {
                    throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                }
                var status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FileName).Trim());
                return status == ServiceControllerStatus.StopPending && !ProcessRunning ? ServiceControllerStatus.Stopped : status;
            }
        }

        private bool ProcessRunning => Process.GetProcessesByName(ServiceName).Length > 0;

        public void Stop()
        {
            SetStatus(ProcessRunning ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
            }
            SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} within {timeout}.");
                }
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(".", "*.service")
                .Select(file => new ServiceController(Path.GetFileNameWithoutExtension(file)))
                .ToArray();
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            if (Status != status)
            {
                File.WriteAllText(FileName, status.ToString());
            }
            // Unlike the real ServiceController, which writes nothing to the console, this stub
            // prints every status it is asked to set, even when unchanged; the tests look for
            // these lines in the program's output.
            Console.WriteLine($"{ServiceName}: {status}");
        }
    }
}
