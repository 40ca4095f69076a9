using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace App.Core
{
    /// <summary>
    /// One SlaveVar row as an OPC UA variable, read and written through its processor.
    /// </summary>
    internal class VariableNode : OpcVariableNode
    {
        private readonly DatabaseNodeManager manager;

        private readonly Stack<OpcUaNodeBase.ValueSubscription> subscriptions = new Stack<OpcUaNodeBase.ValueSubscription>();

        public VariableNode(OpcFolderNode parent, OpcName name, DatabaseNodeManager manager, OpcUaNodeBase.VariableDescriptor descriptor, OpcUaNodeBase processor)
            : base(parent, name)
        {
            this.manager = manager;
            this.Descriptor = descriptor;
            this.Processor = processor;
        }

        public OpcUaNodeBase.VariableDescriptor Descriptor { get; }

        public OpcUaNodeBase Processor { get; }

        /// <summary>
        /// Subscribes the variable's datapoint at its processor, for one monitored item: the
        /// value known so far and every change become the node's Value.
        /// </summary>
        public void Subscribe(OpcContext context)
        {
            var reference = new OpcUaNodeBase.NodeReference { attributes = this.Descriptor };
            var subscription = new OpcUaNodeBase.ValueSubscription { sourceNodes = new[] { reference } };
            subscription.onChange = updates =>
            {
                this.Show(updates[0].value);
                return Task.CompletedTask;
            };
            lock (this.subscriptions)
                this.subscriptions.Push(subscription);
            this.Processor.Subscribe(subscription);
            this.Show(reference.value);
        }

        /// <summary>
        /// Detaches one subscription of Subscribe, if any is left.
        /// </summary>
        public void ReleaseSubscription()
        {
            lock (this.subscriptions)
                if (this.subscriptions.Count > 0)
                    this.subscriptions.Pop().onChange = null;
        }

        /// <summary>
        /// Sets a value read from the processor, under the manager's lock like a write; an array
        /// only for an array datapoint. A value not read yet changes nothing.
        /// </summary>
        internal void Show(OpcUaNodeBase.NodeValue value)
        {
            if (value.data == null)
                return;
            lock (this.manager.SyncLock)
            {
                this.Value = this.Descriptor.isArray ? value.data : value.data.GetValue(0);
                this.Timestamp = DateTime.UtcNow;
            }
        }
    }

    internal partial class DatabaseNodeManager
    {
        /// <summary>
        /// Per processor, one subscription without a callback gets the values it knows for the
        /// variables; it is dropped at its next subscription.
        /// </summary>
        private void ReadStatus(List<VariableNode> nodes)
        {
            foreach (var group in nodes.GroupBy(node => node.Processor))
            {
                var update = new PendingUpdate
                {
                    Processor = group.Key,
                    Bindings = group.Select(node => new KeyValuePair<VariableNode, OpcUaNodeBase.NodeReference>(node, new OpcUaNodeBase.NodeReference { attributes = node.Descriptor })).ToList()
                };
                update.Output = new OpcUaNodeBase.ValueSubscription { sourceNodes = update.Bindings.Select(binding => binding.Value).ToList() };
                update.Processor.Subscribe(update.Output);
                foreach (var binding in update.Bindings)
                    binding.Key.Show(binding.Value.value);
            }
        }

        /// <summary>
        /// Writes the values through the processors, one Write call per processor; a scalar is
        /// written as the first element.
        /// </summary>
        private void SaveVariables(List<KeyValuePair<VariableNode, object>> updates)
        {
            foreach (var group in updates.GroupBy(update => update.Key.Processor))
                group.Key.Write(group.Select(update => new KeyValuePair<OpcUaNodeBase.NodeReference, int?>(
                    new OpcUaNodeBase.NodeReference { attributes = update.Key.Descriptor, value = new OpcUaNodeBase.NodeValue { data = update.Value as Array ?? new[] { update.Value } } },
                    null)).ToList());
        }
    }
}
