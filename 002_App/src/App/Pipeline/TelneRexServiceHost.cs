using TelneRex.Code.ServiceHostInterface;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Threading;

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
        internal const string ServiceRegistrationName = "S7_OPCUA_TelneRex_Service_TIS";
        }

    class Bootstrap
        {
        internal const string AdminCommandArgument = "-RunAdministrativeCommand";
        static LicenseManager license;
        /// <summary>
        /// Both resolvers are attached before any member of this class is used, so embedded
        /// libraries can load when first referenced.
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
        }
    }
