using System;
using System.IO;
using System.Text;
using App.Pipeline;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class AdministrativeCommandTests
    {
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
        public void StopServiceReportsThatNoServiceManagerServesIt()
        {
            string error;
            Assert.Equal(1, Run(ServiceCommands.StopCommand, out error));
            Assert.StartsWith("StopService failed: ", error);
        }
    }
}
