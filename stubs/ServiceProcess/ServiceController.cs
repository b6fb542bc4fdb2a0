// Stand-in for the Windows service manager (System.ServiceProcess), holding only what
// CustomAction.Utils uses. A service is a file named <name>.service in the current folder
// that holds its status word; without that file the service is not installed.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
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
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FileName).Trim());
            }
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} within {timeout}.");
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
            Console.WriteLine($"{ServiceName}: {status}");
        }
    }
}
