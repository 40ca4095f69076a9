// Stand-in for the OPC UA server SDK (Opc.Ua, Opc.UaFx, Opc.UaFx.Server), which is not served here
// and would outgrow its callers. A plain in-memory server: started with node managers, it has each
// build its nodes and keeps the node tree of named folders and variables. Of a client's accesses it
// raises only a write (OpcServer.Write calls the managers' OnBeforeWrite); the other overrides are
// never called, and CertificateValidator is kept without being consulted.
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using Opc.UaFx;

namespace Opc.Ua
{
    internal static class ObjectIds
    {
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId("ObjectsFolder");
    }
}

namespace Opc.UaFx
{
    internal interface IOpcNode
    {
        OpcName Name { get; }
    }

    internal enum OpcAttribute
    {
        Value,
        StatusCode,
        DisplayName,
    }

    internal class OpcNodeId
    {
        /// <summary>
        /// The value is discarded in this stub, unlike Opc.UaFx, where a node ID keeps its value.
        /// </summary>
        public OpcNodeId(string value)
        {
        }
    }

    internal class OpcName
    {
        public OpcName(string value)
            : this(value, 0)
        {
        }

        /// <summary>
        /// The namespace index is dropped here, unlike Opc.UaFx, whose OpcName keeps it.
        /// </summary>
        public OpcName(string value, int namespaceIndex)
        {
            Value = value;
        }

        public string Value { get; }
    }

    internal class OpcReference
    {
        public OpcReference(IOpcNode target)
        {
            Target = target;
        }

        public IOpcNode Target { get; }
    }

    internal class OpcReferenceList : List<OpcReference>
    {
        public OpcReference Add(OpcNode child)
        {
            var reference = new OpcReference(child);
            Add(reference);
            return reference;
        }
    }

    internal abstract class OpcNode : IOpcNode
    {
        protected OpcNode(OpcName name)
        {
            Name = name;
            References = new OpcReferenceList();
        }

        public OpcName Name { get; }

        public OpcReferenceList References { get; }
    }

    internal class OpcFolderNode : OpcNode
    {
        public OpcFolderNode(OpcName name)
            : base(name)
        {
        }
    }

    internal class OpcVariableNode : OpcNode
    {
        public OpcVariableNode(OpcFolderNode parent, OpcName name)
            : base(name)
        {
            parent.References.Add(this);
        }

        public object Value { get; set; }

        public DateTime Timestamp { get; set; }
    }

    internal class OpcNodeReferenceCollection : List<OpcReference>
    {
        /// <summary>
        /// The parent ID is ignored here. The node is only listed, not linked under that parent as
        /// in Opc.UaFx.
        /// </summary>
        public OpcReference Add(OpcFolderNode node, OpcNodeId parent)
        {
            var reference = new OpcReference(node);
            Add(reference);
            return reference;
        }
    }
}

namespace Opc.UaFx.Server
{
    internal class OpcContext
    {
    }

    internal class OpcMonitoredItem
    {
        public OpcMonitoredItem(OpcAttribute attribute)
        {
            Attribute = attribute;
        }

        public bool IsMonitoringEnabled { get; set; } = true;

        public OpcAttribute Attribute { get; }
    }

    internal class OpcMonitoredItemEventArgs : EventArgs
    {
        public OpcMonitoredItemEventArgs(OpcContext context, IOpcNode node, OpcMonitoredItem item)
        {
            Context = context;
            Node = node;
            Item = item;
        }

        public OpcContext Context { get; }

        public IOpcNode Node { get; }

        public OpcMonitoredItem Item { get; }
    }

    internal class OpcValue
    {
        public OpcValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    internal class OpcNodeAccessToken
    {
        public OpcNodeAccessToken(IOpcNode node, OpcAttribute attribute, OpcValue value)
        {
            Node = node;
            Attribute = attribute;
            Value = value;
        }

        public IOpcNode Node { get; }

        public OpcAttribute Attribute { get; }

        public OpcValue Value { get; }
    }

    internal class OpcNodeAccessEventArgs : EventArgs
    {
        public OpcNodeAccessEventArgs(List<OpcNodeAccessToken> tokens)
        {
            Tokens = tokens;
        }

        public List<OpcNodeAccessToken> Tokens { get; }
    }

    internal abstract class OpcNodeManager
    {
        protected OpcNodeManager(string namespaceUri, string[] additionalNamespaceUris)
        {
        }

        public int DefaultNamespaceIndex
        {
            get { return 2; }
        }

        public object SyncRoot { get; } = new object();

        protected abstract IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references);

        internal IEnumerable<IOpcNode> BuildNodes(OpcNodeReferenceCollection references)
        {
            return CreateNodes(references);
        }

        internal void BeforeWrite(OpcNodeAccessEventArgs e)
        {
            OnBeforeWrite(e);
        }

        protected virtual void OnMonitoredItemCreated(OpcMonitoredItemEventArgs e)
        {
        }

        protected virtual void OnMonitoredItemModified(OpcMonitoredItemEventArgs e)
        {
        }

        protected virtual void OnMonitoredItemDeleted(OpcMonitoredItemEventArgs e)
        {
        }

        protected virtual void OnBeforeRead(OpcNodeAccessEventArgs e)
        {
        }

        protected virtual void OnBeforeWrite(OpcNodeAccessEventArgs e)
        {
        }
    }

    internal class OpcServer : IDisposable
    {
        private readonly OpcNodeManager[] nodeManagers;

        /// <summary>
        /// The address is ignored and no endpoint is ever opened, unlike Opc.UaFx, whose server
        /// listens there once started.
        /// </summary>
        public OpcServer(string address, params OpcNodeManager[] nodeManagers)
        {
            this.nodeManagers = nodeManagers;
        }

        public X509CertificateValidator CertificateValidator { get; set; }

        // The nodes the managers built under the Objects folder, with their children.
        public List<IOpcNode> Nodes { get; } = new List<IOpcNode>();

        public void Start()
        {
            var references = new OpcNodeReferenceCollection();
            foreach (OpcNodeManager manager in nodeManagers)
                Nodes.AddRange(manager.BuildNodes(references));
        }

        public void Stop()
        {
            Nodes.Clear();
        }

        // A client writes a node's value: the managers see the write before it is done.
        public void Write(IOpcNode node, object value)
        {
            var e = new OpcNodeAccessEventArgs(new List<OpcNodeAccessToken> { new OpcNodeAccessToken(node, OpcAttribute.Value, new OpcValue(value)) });
            foreach (OpcNodeManager manager in nodeManagers)
                manager.BeforeWrite(e);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
