using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Core
{
    internal class PlcConnection : OpcUaNodeBase
    {
        internal PlcConnection()
            : base(() => true)
        {
        }

        public override Task<string> ReadNameAsync()
        {
            throw new NotImplementedException("issue 5");
        }

        protected override void Register(NodeRegistration registration)
        {
            throw new NotImplementedException("issue 5");
        }

        protected override void Initialize()
        {
            throw new NotImplementedException("issue 5");
        }

        protected override void Unregister(NodeRegistration registration)
        {
            throw new NotImplementedException("issue 5");
        }

        protected override void ApplyChanges(IEnumerable<KeyValuePair<NodeReference, int?>> changes, Action<Exception> onError)
        {
            throw new NotImplementedException("issue 5");
        }

        protected override void Reset()
        {
            throw new NotImplementedException("issue 5");
        }
    }

    internal partial class PlcDevice
    {
        public override PlcConnection ResolveTyped()
        {
            throw new NotImplementedException("issue 5");
        }

        public override bool IsSameItem(IdentifiedItem<PlcConnection> other)
        {
            throw new NotImplementedException("issue 5");
        }
    }

    internal abstract partial class OpcUaNodeBase
    {
        internal void vl(ValueSubscription subscription)
        {
            throw new NotImplementedException("issue 5");
        }

        internal void vp(List<KeyValuePair<NodeReference, int?>> updates)
        {
            throw new NotImplementedException("issue 5");
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public partial class NodeReference
        {
            public NodeState aup;
        }

        public struct NodeState
        {
            public bool auj;
        }
    }
}
