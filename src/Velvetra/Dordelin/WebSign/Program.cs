/*
 * Runs a single-instance local signature server. It logs to a file under the user's application
 * data folder and to the console, and exits unless given an argument. It then claims a named
 * mutex, takes the UI language from the first argument's query string, starts a ListenerController
 * on a fixed port and blocks in a modal TimerForm. Startup failures are shown in a message box and
 * end the process, as does a system suspend.
 */
using System;
using System.Web;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using App.Certificates;
using Velvetra.Dordelin.Commons;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Velvetra.Dordelin.WebSign
{
    static class Program
    {
        internal const string appName = "signsrv";
        public static TimerForm mainform;
        private const string port = "60025";
        public static LicenseChecker2 LicenseChecker;
        /// <summary>
        /// After startup this is only "ar" or "en"; ErrorTitle and the localized exception messages
        /// read it.
        /// </summary>
        internal static string language = "en";
        internal static string appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Main entry point of the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Bootstrapper.Initialize();

            var config = new LoggingConfiguration();

            // Targets where to log to: File and Console
            string logFilePath = Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), "SignClient.log");
            var logfile = new FileTarget("logfile") { FileName = logFilePath };
            var logconsole = new ConsoleTarget("logconsole");

            // Rules for mapping loggers to targets            
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logconsole);
            // The file receives Debug and above, while the console only gets Info and above.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);
            // Apply config           
            LogManager.Configuration = config;

            Logger logger = LogManager.GetCurrentClassLogger();

            // Without an argument the process exits silently, after logging is set up but before
            // the mutex is taken.
            if (args == null || args.Length == 0)
            {
                return;
            }
            bool createdNew;
            // Owning the named mutex from creation means a second instance gets createdNew false
            // and returns at once.
            var mutex = new Mutex(true, appName, out createdNew);
            if (!createdNew)
            {
                //Can't create the mutex; must be running
                return;
            }

            LicenseChecker = new LicenseChecker2();
            
            try
            {

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The first argument must be an absolute URI; otherwise the constructor throws and
                // the catch below ends the process.
                Uri myUri = new Uri(args[0]);
                language = HttpUtility.ParseQueryString(myUri.Query).Get("lang");
                // A missing lang parameter or "ar" in any case selects Arabic; every other value,
                // such as "fr", becomes English.
                if (language == null || language.ToLower() == "ar")
                    language = "ar";
                else
                    language = "en";

                new ListenerController(port);
                
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }
            catch(Exception ee)
            {
                // The exception is unwrapped one level. A VelvetraLibException inner exception
                // supplies a code, a localized message and a title. Any other inner exception
                // shows its own message, and otherwise the outer message is shown before the
                // process exits.
                logger.Info(ee.StackTrace);
                VelvetraLibException inner = null;
                if (ee.InnerException is VelvetraLibException)
                {
                    inner = (VelvetraLibException)ee.InnerException;
                    MessageBox.Show(inner.GetErrorCode() + " - " + inner.GetUserMessage(language), inner.GetMessageTitle(language), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                   
                else if(ee.InnerException!= null)
                {
                    Console.WriteLine(ee.InnerException.Message);
                    MessageBox.Show(ee.InnerException.Message, ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                 
                else
                {
                    MessageBox.Show(ee.Message, ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Console.WriteLine(ee.Message);
                }
                Environment.Exit(Environment.ExitCode);
                Process.GetCurrentProcess().Kill();
            }
            logger.Info("Service started");
            mainform = new TimerForm();
            // ShowDialog blocks Main until the form closes, which keeps the service running.
            mainform.ShowDialog();
            // Keeps the mutex reachable until here, so garbage collection cannot release the
            // single-instance lock while the form runs.
            GC.KeepAlive(mutex);

        }


        internal static int CompareVersions(string v1, string v2)
        {
            // Validate parameters.
            if (v2 == null)
                throw new ListenerException(1024, null);

            var v1Array = v1.Split('.');
            var v2Array = v2.Split('.');

            // Find the shorter length.
            var minLength = Math.Min(v1Array.Length, v2Array.Length);
            for (var i = 0; i < minLength; i++)
            {
                var v1Num = int.Parse(v1Array[i]);
                var v2Num = int.Parse(v2Array[i]);
                if (v1Num > v2Num) return 1;
                if (v1Num < v2Num) return -1;
            }

            // One or both array have all of the same digits so far
            // I.E. 4.4 & 4.4.0.0 or 4.4.0.1 & 4.4 are variations of 4.4
            if (v1Array.Length != v2Array.Length)
            {
                // if v1Array is longer, then it is greater
                if (v1Array.Length >= v2Array.Length)
                    return 1;

                // v1Array is shorter, so it is less
                return -1;
            }

            // The version strings are identical
            return 0;
        }

        internal static string ErrorTitle()
        {
            // Any language other than "ar" gets the English title.
            if (language == "ar")
                return "خادم التوقيع - خطأ";
            else
                return "Signature Server - Error";
        }

        private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only a suspend ends the process; other power mode changes are ignored.
            if (e.Mode == PowerModes.Suspend)
            {
                Environment.Exit(Environment.ExitCode);
                Process.GetCurrentProcess().Kill();
            }
        }
    }
}
