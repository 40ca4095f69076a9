using System;
using System.Data.Common;
using System.Globalization;

namespace App.Core
{
    internal partial class DatapointSession
    {
        internal static INamedEntity<OpcUaNodeBase> GetProcessorDescription(DbDataReader reader, string table)
        {
            throw new NotImplementedException("issue 5");
        }

        internal static OpcUaNodeBase.VariableDescriptor GetSlaveVarDescription(DbDataReader reader, string table)
        {
            throw new NotImplementedException("issue 5");
        }

        private INamedEntity<OpcUaNodeBase> le(DbDataReader reader, string num)
        {
            throw new NotImplementedException("issue 5");
        }

        private OpcUaNodeBase.VariableDescriptor lf(DbDataReader reader, string num)
        {
            throw new NotImplementedException("issue 5");
        }

        private object kj(object values, int rank)
        {
            throw new NotImplementedException("issue 5");
        }

        public abstract partial class DatapointBase
        {
            internal void afa(OpcUaNodeBase.NodeReference reference, UserTexts strings)
            {
                throw new NotImplementedException("issue 5");
            }

            internal void afb(OpcUaNodeBase.NodeReference reference, UserTexts strings)
            {
                throw new NotImplementedException("issue 5");
            }
        }

        public partial class RealDatapoint
        {
            internal object afu(CultureInfo culture)
            {
                throw new NotImplementedException("issue 5");
            }
        }

        public partial class DatapointItem
        {
            internal object agi()
            {
                throw new NotImplementedException("issue 5");
            }
        }

        private sealed partial class NotifyClosure
        {
            public void aik()
            {
                throw new NotImplementedException("issue 5");
            }
        }
    }

    internal static class Marker
    {
        internal static void od(double lowLimit, double highLimit, double rangeFullStop, double scaleFactor, out double offset, out double gain)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
