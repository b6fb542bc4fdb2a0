/*
 * Overwrites an installed script under Program Files with a copy embedded in this executable, and
 * overwrites a second script in a v1 subfolder only when that file already exists. A missing first
 * target ends the copy step as a failure, but the run goes on. The web service is stopped and
 * started, iisreset is run and waited on, and a success or failed status is posted to the monitor
 * URL from the app settings. The restart and the post each swallow their own exceptions, so a
 * failure there reaches neither the status nor the closing key press.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using CustomAction;
using Microsoft.Win32;

namespace CopyFenbenoFiles
{
    class Program
    {
        static void Main(string[] args)
        {
            bool success = true;
            try
            {
                Console.WriteLine("Running update for versions 5.7.7-6.2.1");

                string patchFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fenbeno\\PrismWeb\\vnext\\src\\features\\emails\\mailSender.js");
                
                Console.WriteLine("Checking files");
                // The first script is required: if it is absent, the installation is treated as
                // the wrong one, and control jumps to the catch without copying either file.
                if (!File.Exists(patchFilePath))
                {
                    Console.WriteLine($"Missing correct Fenbeno version.{Environment.NewLine}Please make sure you have a valid Fenbeno installation." );
                    throw new Exception("Wrong version error");
                }

                Console.WriteLine("Copying file to:");
                Console.WriteLine(patchFilePath);

                // Reads the whole embedded resource as text and rewrites the target as UTF-8. The
                // false argument truncates the existing file instead of appending to it.
                using (StreamReader fileToCopy = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("CopyFenbenoFiles.mailSender.js")))
                using (StreamWriter patchedFile = new StreamWriter(patchFilePath, false, Encoding.UTF8))
                {
                    patchedFile.Write(fileToCopy.ReadToEnd());
                    Console.WriteLine("Done");
                }

                patchFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fenbeno\\PrismWeb\\vnext\\src\\features\\emails\\v1\\mailSender.js");
                // The v1 script is optional: when it is absent it is left alone, and the run still
                // counts as a success.
                if (File.Exists(patchFilePath))
                {
                    Console.WriteLine("Copying file to:");
                    Console.WriteLine(patchFilePath);

                    using (StreamReader fileToCopy = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("CopyFenbenoFiles.v1mailSender.js")))
                    using (StreamWriter patchedFile = new StreamWriter(patchFilePath, false, Encoding.UTF8))
                    {
                        patchedFile.Write(fileToCopy.ReadToEnd());
                        Console.WriteLine("Done");
                    }
                }
                Console.WriteLine("Update completed successfully!");
            }
            catch (Exception ex)
            {
                // The failure only changes the status reported at the end; the restart below runs
                // either way.
                success = false;
                Console.WriteLine("Unsuccesfull update exited with error:");
                Console.WriteLine(ex.Message);
            }

            // The service is stopped before it is started so that it picks up the rewritten
            // scripts. Any error here is swallowed and does not change the reported status.
            try
            {
                StopIISExpress();
                StartIISExpress();
                // The two-argument overload passes wait as true with no timeout, so this blocks
                // until iisreset exits.
                Utils.StartCmdProcess("iisreset", string.Empty);
            }
            catch (Exception ex) { }

            sendToMonitor(success ? "success" : "failed");
            Console.WriteLine("Press any key to continue..");
            Console.ReadKey();
        }

        #region Monitor

        /// <summary>
        /// Posts a JSON-shaped body, sent as text/plain, that carries the status and the registry
        /// id. Every failure is swallowed, including a missing MonitorUrl, which makes
        /// WebRequest.Create throw on null.
        /// </summary>
        private static void sendToMonitor(string status)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["MonitorUrl"]);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "text/plain";
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = $"{{ \"patch\": \"v5.7.6\", \"status\": \"{status}\", \"id\": \"{getFenbenoID()}\" }}";
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                // Getting the response sends the request and waits for the reply; the response is
                // closed and its content is ignored.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpResponse.Close();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Falls back to "n/a" when the key or value is missing: a missing key makes OpenSubKey
        /// return null and the exception is caught, and a missing value returns GetValue's default.
        /// </summary>
        private static string getFenbenoID()
        {
            string uid = "n/a";
            try
            {
                uid = (string)Registry.LocalMachine.OpenSubKey(@"Software\Fenbeno\Prism").GetValue("fenbenouid", uid);
            }
            catch (Exception ex) { }
            return uid;
        }

        #endregion

        #region iis express

        /// <summary>
        /// Errors are swallowed, including a missing service and a start that outlasts the
        /// five-second wait.
        /// </summary>
        public static void StartIISExpress()
        {
            try
            {
                CustomAction.Utils.SetService("Fenbeno.WebExpress", ServiceControllerStatus.Running);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Errors are swallowed; the stop path can block for minutes while it waits on leftover
        /// processes.
        /// </summary>
        public static void StopIISExpress()
        {
            try
            {
                CustomAction.Utils.SetService("Fenbeno.WebExpress", ServiceControllerStatus.Stopped);
            }
            catch (Exception) { }
        }

        #endregion
    }
}
