using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using App.Core;
using IPS7Lnk.Advanced;
using Opc.UaFx;
using Opc.UaFx.Server;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class OpcUaServerTests
    {
        // Self-signed certificates made for these tests: "trusted" and "stranger" are valid from
        // 2020 to 2049, "expired" is a "trusted" one valid only in 2020.
        private static readonly Dictionary<string, X509Certificate2> Certificates = new Dictionary<string, X509Certificate2>
        {
            { "trusted", new X509Certificate2(Convert.FromBase64String("MIIBEjCBvaADAgECAgEBMA0GCSqGSIb3DQEBBQUAMBIxEDAOBgNVBAMTB3RydXN0ZWQwHhcNMjAwMTAxMDAwMDAwWhcNNDkxMjMxMDAwMDAwWjASMRAwDgYDVQQDEwd0cnVzdGVkMFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBAMSS4CSXRvsyJAUYalfLhXjm1uPbPVmJ5iE1WoPFA5LVatmIcO0cfmsHzsLECDoHWlHQMArsLutkAThZ0aZM6pECAwEAATANBgkqhkiG9w0BAQUFAANBAAXwXLkL827Anl3HrMz8PLTV8mGQu/3+65fkrSnix2c4zKzWQiH+PK829Y6qlkpP2+EVPoUdN9JhmrnF1p2iSEQ=")) },
            { "stranger", new X509Certificate2(Convert.FromBase64String("MIIBFDCBv6ADAgECAgEBMA0GCSqGSIb3DQEBBQUAMBMxETAPBgNVBAMTCHN0cmFuZ2VyMB4XDTIwMDEwMTAwMDAwMFoXDTQ5MTIzMTAwMDAwMFowEzERMA8GA1UEAxMIc3RyYW5nZXIwXDANBgkqhkiG9w0BAQEFAANLADBIAkEAg4FBiaUAuHvPQ6ZgWuc622B4URwAiJbSDcrn6RK+FL8OX7LubgTKfdRTI5eiQWJts61LC9ttOiEnUW9tuuPfcwIDAQABMA0GCSqGSIb3DQEBBQUAA0EAQPzK2O3dLWXriUwW6LTbVk8+VLVf5WVXTUsMyBVY1NN5np9WvAoUVOG748cZjZrMfOYbxXmOyJ8xEs8m0xL1GQ==")) },
            { "expired", new X509Certificate2(Convert.FromBase64String("MIIBEjCBvaADAgECAgEBMA0GCSqGSIb3DQEBBQUAMBIxEDAOBgNVBAMTB3RydXN0ZWQwHhcNMjAwMTAxMDAwMDAwWhcNMjEwMTAxMDAwMDAwWjASMRAwDgYDVQQDEwd0cnVzdGVkMFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBALuqOr3ktSXRL6bJFiJGkgkKWwTjIJoWoCXdjSgPBEG90yfktC93WgKOjSnmAXETqbGrqXuvebs6wY0IApH0QeUCAwEAATANBgkqhkiG9w0BAQUFAANBAFWr5oGFVkcxgGJiAcJX9wZcpMs5uu0awfrePgenV0B78qiiWNwPuuHZRDQFrE+ieGGFR3ExQB2aTkBfMBMnjOQ=")) },
        };

        /// <summary>
        /// Reads a private instance field by reflection; the name must match exactly, or GetField
        /// returns null and this throws.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // Folders as Name{children}, variables as =Name.
        private static string Tree(IOpcNode node)
        {
            var folder = node as OpcFolderNode;
            // Recurses through each reference target, so the string shows the whole subtree.
            return folder == null ? "=" + node.Name.Value : node.Name.Value + "{" + string.Join(",", folder.References.Select(r => Tree(r.Target))) + "}";
        }

        [Fact]
        public void ServerShowsProcessorsAndNestedSlaveVarsAndWritesReachThePlc()
        {
            TestData.NewDataDirectory();
            string plc = "plc-" + Guid.NewGuid().ToString("N");
            // :p0 binds the PLC address as the processor Hostname; Field_DG_ID names the parent
            // SlaveVar, and NULL puts the var directly under its processor.
            TestData.Execute(
                "INSERT INTO Processor (ID, Name, Hostname) VALUES (8101, 'Press', :p0), (8102, 'Oven', :p0);" +
                "INSERT INTO SlaveVar (ID, Device_ID, Field_DG_ID, Sign, DPAddress, DPRawType) VALUES " +
                "(1, 8101, NULL, 'Line', NULL, 0), (2, 8101, 1, 'Speed', 'DB1.DBD0', 21), (3, 8101, 2, 'Count', 'DB1.DBW4', 12), (4, 8102, NULL, 'Heat', 'DB2.DBD0', 21);", plc);
            var host = new OpcUaServerHost(new ServerConfiguration());
            host.Start();
            try
            {
                OpcServer server = Field<OpcServer>(host, "server");
                // Each SlaveVar appears both as a folder of its children and as a variable of the
                // same name, so Speed sits under Line and Count under Speed.
                Assert.Equal(new[] { "Press{Line{Speed{Count{},=Count},=Speed},=Line}", "Oven{Heat{},=Heat}" }, server.Nodes.Select(Tree));

                // Press, then its first reference (the Line folder), then Line's second reference,
                // which is the Speed variable, not the Speed folder.
                var speed = (VariableNode)((OpcFolderNode)((OpcFolderNode)server.Nodes[0]).References[0].Target).References[1].Target;
                server.Write(speed, 12.5);
                Assert.Equal(12.5, speed.Value);
                // The server write reached the PLC data area at Speed's address as a one-element
                // array.
                Assert.Equal(new[] { 12.5 }, PlcDataArea.Of(plc).Read("DB1.DBD0"));

                // A display name item created with monitoring off was never counted, so deleting
                // it after it was switched on releases nothing.
                var item = new OpcMonitoredItem(OpcAttribute.DisplayName) { IsMonitoringEnabled = false };
                var monitored = new OpcMonitoredItemEventArgs(null, speed, item);
                var manager = Field<DatabaseNodeManager>(host, "nodeManager");
                // The handlers are private, so they are invoked directly; the test passes as long
                // as neither call throws.
                typeof(DatabaseNodeManager).GetMethod("OnMonitoredItemCreated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { monitored });
                item.IsMonitoringEnabled = true;
                typeof(DatabaseNodeManager).GetMethod("OnMonitoredItemDeleted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { monitored });
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the server running for
                // other tests.
                host.Stop();
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing, so the theory can compare outcomes; null
        /// means accepted.
        /// </summary>
        private static Exception Validate(ListCertificateValidator validator, X509Certificate2 certificate)
        {
            try
            {
                validator.Validate(certificate);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Theory]
        [InlineData("trusted", false, false)]
        [InlineData("stranger", true, true)]
        [InlineData("expired", false, true)]
        public void ValidatorAcceptsOnlyTrustedCertificatesInTheirValidityWindow(string name, bool reported, bool refused)
        {
            // The list trusts both "trusted" and "expired"; "stranger" is not in it.
            var validator = new ListCertificateValidator(new List<X509Certificate2> { Certificates["trusted"], Certificates["expired"] });
            var checkedCertificates = new List<X509Certificate2>();
            validator.CertificateChecked += checkedCertificates.Add;

            Exception error = Validate(validator, Certificates[name]);

            // Only the unlisted certificate raises CertificateChecked; the listed expired one
            // raises nothing yet is still refused.
            Assert.Equal(reported ? new[] { Certificates[name] } : new X509Certificate2[0], checkedCertificates);
            // Compared by type name so the exception type itself needn't be referenced.
            Assert.Equal(refused ? "SecurityTokenValidationException" : null, error?.GetType().Name);
        }
    }
}
