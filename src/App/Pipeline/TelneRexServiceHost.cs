/*
 * Chooses one of three modes from the command line: a Base64 administrative command, the Windows
 * service, or the WPF window. The static constructor attaches both assembly resolvers before Main
 * runs. Administrative commands install, uninstall, start or stop the service through
 * ProjectInstaller and ServiceController. Service mode decodes a Base64 JSON configuration, builds
 * a ThemeSession from it and hands the session's start and stop to WindowsServiceHost.
 */
using TelneRex.Code.ServiceHostInterface;
using System;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TelneRexServiceHost.ServiceSupport;

namespace App.Pipeline
    {
    class ServiceCommands
        {
        public const string InstallCommand = "InstallService";
        public const string UninstallCommand = "UninstallService";
        public const string StartCommand = "StartService";
        public const string StopCommand = "StopService";
        }

    class ServiceIdentity
        {
        internal const string HostProcessName = "TelneRexServiceHost";
        internal const string ProductTitle = "S7 OPC UA & TelneRex";
        /// <summary>
        /// Must match the name ProjectInstaller gives the service, because the start and stop
        /// commands look the service up by this name.
        /// </summary>
        internal const string ServiceRegistrationName = "S7_OPCUA_TelneRex_Service_TIS";
        }

    class Bootstrap
        {
        internal const string AdminCommandArgument = "-RunAdministrativeCommand";
        internal const string ProgramArgument = "-Program=";
        static LicenseManager license;
        /// <summary>
        /// Runs before Main, so the AssemblyResolve handlers are in place before any code needs the
        /// embedded libraries.
        /// </summary>
        static Bootstrap()
            {
            Traeger.AssemblyResolver.Activate();
            HostInterface.ActivateAssemblyResolver();
            }
        internal static LicenseManager License
            {
            get { return license; }
            private set { license = value; }
            }
        /// <summary>
        /// Loads the licence, then runs an administrative command, the service or the window.
        /// The other starts live in methods of their own, so their libraries load only when
        /// used and after the resolvers are attached.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
            {
            License = new LicenseManager();
            // Needs exactly two arguments; "-RunAdministrativeCommand X Y" fails this test, and
            // because its first argument is not -RunAsService it opens the window.
            if (args.Length == 2 && args[0] == AdminCommandArgument)
                return RunAdministrativeCommand(args[1]);
            if (args.Length > 0 && args[0] == WindowsServiceHost.RunAsServiceArgument)
                {
                string program = null;
                // Every argument is scanned and the last -Program= wins, with quotes trimmed from
                // both ends: -Program="abc" yields abc. When there is no such argument, program
                // stays null, which Convert.FromBase64String in RunService rejects.
                foreach (string argument in args)
                    if (argument.StartsWith(ProgramArgument))
                        program = argument.Substring(ProgramArgument.Length).Trim('"');
                RunService(program);
                return 0;
                }
            RunWindow();
            return 0;
            }
        /// <summary>
        /// The command is Base64 text: one of ServiceCommands, InstallService followed by the
        /// configuration. It answers 0, or 1 with the reason on the error output.
        /// </summary>
        internal static int RunAdministrativeCommand(string encodedCommand)
            {
            string name = null;
            try
                {
                string command = Encoding.UTF8.GetString(Convert.FromBase64String(encodedCommand));
                // The name is the text before the first space: "InstallService {...}" gives
                // InstallService plus the configuration text, while "StartService" has no space
                // and is taken whole.
                int space = command.IndexOf(' ');
                name = space < 0 ? command : command.Substring(0, space);
                switch (name)
                    {
                    case ServiceCommands.InstallCommand:
                        // With no space there is no configuration, so null is passed and the
                        // installed command line gets no -Program argument.
                        ProjectInstaller.InstallViaHelper(space < 0 ? null : command.Substring(space + 1));
                        break;
                    case ServiceCommands.UninstallCommand:
                        ProjectInstaller.UninstallViaHelper();
                        break;
                    case ServiceCommands.StartCommand:
                        ProjectInstaller.StartService(ServiceIdentity.ServiceRegistrationName);
                        break;
                    case ServiceCommands.StopCommand:
                        using (var controller = new ServiceController(ServiceIdentity.ServiceRegistrationName))
                            {
                            controller.Stop();
                            // If the service is not Stopped within 30 seconds, WaitForStatus
                            // throws, and the catch turns that into exit code 1.
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            }
                        break;
                    default:
                        throw new ArgumentException("Unknown command \"" + name + "\".");
                    }
                return 0;
                }
            catch (Exception ex)
                {
                // Fatal exceptions propagate. Others print a line such as "StopService failed:
                // InvalidOperationException: ...". If Base64 decoding fails, name is still null
                // and the line starts with " failed:".
                if (TaskRunner.IsFatal(ex))
                    throw;
                Console.Error.WriteLine(name + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
                }
            }
        /// <summary>
        /// Runs the service with the configuration that the settings window built: the first
        /// endpoint's port, the data directory and the language.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunService(string encodedProgram)
            {
            // The argument is decoded from Base64, then from UTF-8, then parsed as JSON.
            JObject configuration = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encodedProgram)));
            // The language id is used as an index into LanguageItems to find the culture. The cast
            // throws if the value is missing or not an integer.
            int languageId = (int)configuration[StringTable.ge(3070)];
            var session = new ThemeSession((string)configuration[StringTable.ge(3043)], languageId, LanguageInfo.LanguageItems[languageId].Culture);
            // The port is read from element 0 of the array stored under that key.
            int port = (int)configuration[StringTable.ge(3026)][0][StringTable.ge(3000)];
            // The session is built now but started only in OnStart. ServiceBase.Run blocks until
            // the service stops.
            ServiceBase.Run(new WindowsServiceHost(() => session.Start(port), session.Stop));
            }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunWindow()
            {
            // The main window is created in Startup, and Run returns once the last window closes.
            var application = new Application();
            application.ShutdownMode = ShutdownMode.OnLastWindowClose;
            application.Startup += delegate { new TelneRexServiceHost.Gui.MainWindow(); };
            application.Run();
            }
        }
    }
