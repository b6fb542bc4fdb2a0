/*
 * Helpers for starting a hidden process, with or without waiting, and for bringing a Windows
 * service to stopped or running. A stop asks the service to stop and waits up to five seconds. It
 * then polls three process names in turn, killing any that is still running after about a minute.
 * A start waits up to five seconds and lets the timeout exception reach the caller.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Path = System.IO.Path;

namespace CustomAction
{
    internal class Utils
    {
        private const int NO_TIMEOUT = -1;
        /// <summary>
        /// Never waits without a bound: with a real timeout it waits at most that many
        /// milliseconds, and with -1 it returns as soon as the process starts, because wait is
        /// false.
        /// </summary>
        internal static void StartCmdProcess(string file, string args, int timeOut)
        {
            StartCmdProcess(file, args, false, timeOut);
        }
        internal static void StartCmdProcess(string file, string args)
        {
            StartCmdProcess(file, args, true);
        }
        /// <summary>
        /// The process runs with no window and no redirected streams. A timeout other than -1 takes
        /// priority over wait. For example, 30000 waits at most 30 seconds and then returns, while
        /// the process may still be running.
        /// </summary>
        internal static void StartCmdProcess(string file, string args, bool wait, int timeOut = NO_TIMEOUT)
        {
            ProcessStartInfo info = new ProcessStartInfo(file);
            info.UseShellExecute = false;
            info.RedirectStandardInput = false;
            info.RedirectStandardOutput = false;
            info.RedirectStandardError = false;
            info.CreateNoWindow = true;
            info.Arguments = args;
            var proc = Process.Start(info);

            if (timeOut != NO_TIMEOUT)
            {
                proc.WaitForExit(timeOut);
            }
            else if (wait)
            {
                proc.WaitForExit();
            }
        }
        internal static string ProgramFiles()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
        internal static void SetService(string serviceName, ServiceControllerStatus serviceControllerStatus)
        {
            using (var webExpressService = new ServiceController(serviceName))
            {
                // Nothing is done when the service already has the requested status, and requested
                // statuses other than Stopped and Running are ignored.
                if (webExpressService != null && webExpressService.Status != serviceControllerStatus)
                {
                    if (serviceControllerStatus == ServiceControllerStatus.Stopped)
                    {
                        webExpressService.Stop();
                        // A stop that outlasts the five-second wait still goes on to the process
                        // cleanup below, which ends what is left of the service before the start.
                        try
                        {
                            webExpressService.WaitForStatus
                                (ServiceControllerStatus.Stopped, serviceStatusTimeout);
                        }
                        catch (System.ServiceProcess.TimeoutException) { }

                        // The service's own process goes first, then the two helper processes.
                        // Each gets its own wait of up to a minute, so the worst case is about
                        // three minutes.
                        var processName = "Fenbeno.WebExpress";
                        var forceKillOnTimeout = true;
                        WaitForProcessToEnd(processName, forceKillOnTimeout);

                        WaitForProcessToEnd("iisexpresstray", forceKillOnTimeout);
                        WaitForProcessToEnd("iisexpress", forceKillOnTimeout);
                    }
                    else if (serviceControllerStatus == ServiceControllerStatus.Running)
                    {
                        // WaitForStatus throws a TimeoutException if the service is not running
                        // within five seconds, and the exception is not caught here.
                        webExpressService.Start();

                        webExpressService.WaitForStatus
                           (ServiceControllerStatus.Running, serviceStatusTimeout);
                    }
                }
            }
        }
        /// <summary>
        /// ServiceName is compared with ==, which is an exact, case-sensitive match.
        /// </summary>
        internal static bool DoesServiceExist(string serviceName)
        {
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
        }

        /// <summary>
        /// Checks up to 12 times, sleeping 5000 ms after each check that finds the process, so
        /// about 60 seconds in all. It returns at the first check that finds none; after the last
        /// sleep it kills without checking again.
        /// </summary>
        internal static void WaitForProcessToEnd(string processName, bool forceKillOnTimeout)
        {
            var tries = 12;
            var milisecondsDelay = 5000;
            for (int i = 0; i < tries; i++)
            {
                if (!CheckIfProcessRunning(processName))
                {
                    return;
                }
                System.Threading.Thread.Sleep(milisecondsDelay);
            }

            if (forceKillOnTimeout)
            {
                FindAndKillProcess(processName);
            }
        }

        /// <summary>
        /// Any error while listing processes is swallowed. A process that cannot be killed, or has
        /// already exited, is skipped, and the loop goes on with the rest.
        /// </summary>
        private static void FindAndKillProcess(string processName)
        {
            try
            {
                var processes = System.Diagnostics.Process.GetProcesses();
                foreach (var proc in processes)
                {
                    // Only processes of this exact name, in any case, as CheckIfProcessRunning waits on.
                    if (proc.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Takes the name without an extension, as GetProcessesByName expects. Any error counts as
        /// not running, which ends the caller's wait at once.
        /// </summary>
        private static bool CheckIfProcessRunning(string processName)
        {
            var found = false;
            try
            {
                var procs = System.Diagnostics.Process.GetProcessesByName(processName);
                if (procs.Length > 0)
                {
                    found = true;
                }
            }
            catch (Exception ex)
            {
            }
            return found;
        }



        #region Util Variables

        /// <summary>
        /// Built once, when the type is first used, under the common application data folder.
        /// </summary>
        public static string commonDataFenbeno = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenbeno", "Deployment");

        #endregion

        #region Vars

        /// <summary>
        /// Five seconds bounds both the stop wait and the start wait in SetService.
        /// </summary>
        private static readonly TimeSpan serviceStatusTimeout = new TimeSpan(0, 0, 5);

        #endregion
    }
}
