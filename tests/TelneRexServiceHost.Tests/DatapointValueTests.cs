using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using App.Core;
using IPS7Lnk.Advanced;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class DatapointValueTests
    {
        /// <summary>
        /// Two Int16 elements at DB1.DBW0; only isReadOnly varies between callers.
        /// </summary>
        private static OpcUaNodeBase.VariableDescriptor Field(bool readOnly = false)
        {
            return new OpcUaNodeBase.VariableDescriptor { nodeId = 1, displayName = "Count", address = "DB1.DBW0", dataType = OpcUaNodeBase.RawType.Int16, arrayLength = 2, refreshInterval = 10, isReadOnly = readOnly };
        }

        /// <summary>
        /// Wraps one descriptor and its values into a single-entry write request; the int? travels
        /// with the reference as the element index.
        /// </summary>
        private static List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>> Write(OpcUaNodeBase.VariableDescriptor field, Array values, int? index)
        {
            var reference = new OpcUaNodeBase.NodeReference { attributes = field, value = new OpcUaNodeBase.NodeValue { data = values } };
            return new List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>> { new KeyValuePair<OpcUaNodeBase.NodeReference, int?>(reference, index) };
        }

        [Fact]
        public void PlcConnectionWritesWithVpAndReportsTheChangeToItsSubscription()
        {
            // A fresh address per test gives each test its own PlcDataArea, so no values carry
            // over from other tests.
            string plc = "plc-" + Guid.NewGuid().ToString("N");
            var field = Field();
            var reported = new TaskCompletionSource<Array>();
            var subscription = new OpcUaNodeBase.ValueSubscription
            {
                sourceNodes = new[] { new OpcUaNodeBase.NodeReference { attributes = field } },
                onChange = nodes =>
                {
                    // Only the report where element 1 is 7 completes the task; earlier reports,
                    // such as the initial zeros, are ignored.
                    if (Convert.ToInt64(nodes[0].value.data.GetValue(1)) == 7)
                        reported.TrySetResult(nodes[0].value.data);
                    return Task.CompletedTask;
                }
            };

            using (PlcConnection connection = new PlcDevice { ID = 8201, Name = "Press", ipAddress = plc }.ResolveTyped())
            {
                connection.Subscribe(subscription);
                // Only the element at index 1 is written.
                connection.Write(Write(field, new long[] { 5, 7 }, 1));
                // The wait is bounded so a missing report fails the test instead of hanging it.
                Assert.True(reported.Task.Wait(5000));
            }

            // Element 0 stays 0 even though 5 was supplied, because only index 1 was written.
            Assert.Equal(new long[] { 0, 7 }, reported.Task.Result);
            Assert.Equal(new long[] { 0, 7 }, PlcDataArea.Of(plc).Read("DB1.DBW0"));
        }

        [Fact]
        public void PlcConnectionRefusesToWriteReadOnlyDatapoints()
        {
            string plc = "plc-" + Guid.NewGuid().ToString("N");
            using (PlcConnection connection = new PlcDevice { ID = 8202, Name = "Press", ipAddress = plc }.ResolveTyped())
                Assert.Throws<InvalidOperationException>(() => connection.Write(Write(Field(readOnly: true), new long[] { 5, 7 }, null)));
            // Null shows the refusal came before anything reached the data area.
            Assert.Null(PlcDataArea.Of(plc).Read("DB1.DBW0"));
        }

        [Fact]
        public void ProcessorRowSharesOneConnectionUntilItsLastHolderReleasesIt()
        {
            var device = new PlcDevice { ID = 8203, Name = "Press", ipAddress = "plc-shared" };
            PlcConnection first = device.ResolveTyped();
            // A separate PlcDevice with the same ID and address still resolves to the same
            // connection.
            PlcConnection second = new PlcDevice { ID = 8203, Name = "Press", ipAddress = "plc-shared" }.ResolveTyped();
            Assert.Same(first, second);

            // This releases one of two holders, so the connection stays alive and is handed out
            // again.
            first.Dispose();
            PlcConnection third = device.ResolveTyped();
            Assert.Same(first, third);

            second.Dispose();
            third.Dispose();
            // All three holders have released it, so resolving creates a new connection.
            using (PlcConnection fourth = device.ResolveTyped())
                Assert.NotSame(first, fourth);
        }

        [Fact]
        public void KjSendsTheValueAtTheRankAsOneElementArray()
        {
            // Index 2 picks 3.5, wrapped as a one-element array.
            Assert.Equal(new JArray(3.5), DatapointSession.ValueAt(new[] { 1.5, 2.5, 3.5 }, 2));
        }

        [Fact]
        public void KjSendsNullBeforeAValueWasRead()
        {
            Assert.Null(DatapointSession.ValueAt(null, 0));
        }

        [Fact]
        public void OdScalesRawZeroToFullStopOntoTheLimitsTimesTheFactor()
        {
            double offset, gain;
            // Raw 0 maps to -50 × 2 = -100 and raw 100 to 50 × 2 = 100, so gain = 200 / 100 = 2.
            Marker.Compute(-50, 50, 100, 2, out offset, out gain);
            Assert.Equal(-100, offset, 12);
            Assert.Equal(2, gain, 12);
        }

        [Fact]
        public void AfuFormatsScaledSamplesInTheCulture()
        {
            var datapoint = new DatapointSession.RealDatapoint { Samples = new[] { 13824.0, 27648.0 }, Format = "0.0" };
            // Gain is 100 / 27648 with offset 0, so 13824 gives 50 and 27648 gives 100; de-DE
            // prints a decimal comma.
            Marker.Compute(0, 100, 27648, 1, out datapoint.Offset, out datapoint.Gain);
            Assert.Equal(new[] { "50,0", "100,0" }, datapoint.FormatSamples(new CultureInfo("de-DE")));
        }

        [Fact]
        public void AfuLeavesSamplesUnscaledWithoutDisplayParameters()
        {
            // No Format is set; the extreme Offset and Gain would show in the output if they were
            // applied.
            var datapoint = new DatapointSession.RealDatapoint { Samples = new[] { 1234.5 }, Offset = double.MaxValue, Gain = double.MinValue };
            Assert.Equal(new[] { "1234.5" }, datapoint.FormatSamples(CultureInfo.InvariantCulture));
        }
    }
}
