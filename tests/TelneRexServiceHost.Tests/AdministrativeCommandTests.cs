using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Text;
using App.Pipeline;
using TelneRexServiceHost.ServiceSupport;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class AdministrativeCommandTests
    {
        /// <summary>
        /// The command goes in as Base64 of its UTF-8 bytes. Standard error is captured and always
        /// restored.
        /// </summary>
        private static int Run(string command, out string error)
        {
            var output = new StringWriter();
            TextWriter original = Console.Error;
            Console.SetError(output);
            try
            {
                return Bootstrap.RunAdministrativeCommand(Convert.ToBase64String(Encoding.UTF8.GetBytes(command)));
            }
            finally
            {
                Console.SetError(original);
                error = output.ToString();
            }
        }

        [Fact]
        public void UnknownCommandIsRefusedWithItsName()
        {
            string error;
            Assert.Equal(1, Run("RestartService", out error));
            Assert.Contains("Unknown command \"RestartService\"", error);
        }

        [Fact]
        public void TheServiceIsRegisteredWithItsProgramInQuotes()
        {
            var installer = new ProjectInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = "/opt/telnerex/TelneRexServiceHost.exe";
            // The static arguments are reset in finally so they do not leak into other tests.
            ProjectInstaller.EncodedArguments = "e30=";
            try
            {
                // OnBeforeInstall is not public, so it is called through reflection.
                typeof(ProjectInstaller).GetMethod("OnBeforeInstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { new Hashtable() });
            }
            finally
            {
                ProjectInstaller.EncodedArguments = null;
            }

            Assert.Equal("\"/opt/telnerex/TelneRexServiceHost.exe\" -RunAsService -Program=\"e30=\"", installer.Context.Parameters["assemblypath"]);
        }

        [Fact]
        public void StopServiceReportsThatNoServiceManagerServesIt()
        {
            string error;
            // Exit code 1 signals failure, and the message names the command first.
            Assert.Equal(1, Run(ServiceCommands.StopCommand, out error));
            Assert.StartsWith("StopService failed: ", error);
        }
    }
}
