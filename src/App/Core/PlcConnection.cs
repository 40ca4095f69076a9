using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using App.Pipeline;
using IPS7Lnk.Advanced;

namespace App.Core
{
    /// <summary>
    /// The connection to the PLC of one Processor row, over the data area of its host. Its
    /// datapoints are read in rounds, at the shortest refresh interval and right after a write;
    /// the values that changed go to the subscriptions.
    /// </summary>
    internal class PlcConnection : OpcUaNodeBase
    {
        private readonly PlcDevice device;

        private readonly PlcDataArea area;

        private readonly List<NodeRegistration> polled = new List<NodeRegistration>();

        private readonly SemaphoreSlim wake = new SemaphoreSlim(0);

        private int period = ServerConfiguration.DefaultPollInterval;

        internal PlcConnection(PlcDevice device)
            : base(() => true)
        {
            this.device = device;
            this.area = PlcDataArea.Of(device.ipAddress);
        }

        public override Task<string> ReadNameAsync()
        {
            return Task.FromResult(this.device.Name);
        }

        /// <summary>
        /// The datapoint is read from the next round on, which starts at once.
        /// </summary>
        protected override void Register(NodeRegistration registration)
        {
            this.polled.Add(registration);
            if (registration.attributes.refreshInterval > 0)
                this.period = Math.Min(this.period, registration.attributes.refreshInterval);
            this.wake.Release();
        }

        /// <summary>
        /// Starts the read rounds, which run until the connection is closed.
        /// </summary>
        protected override void Initialize()
        {
            Task.Run(async () =>
            {
                while (!this.IsClosed)
                {
                    var changed = new List<NodeRegistration>();
                    lock (this.registrations)
                        foreach (NodeRegistration registration in this.polled)
                        {
                            Array data = this.Read(registration.attributes);
                            if (!StructuralComparisons.StructuralEqualityComparer.Equals(data, registration.value.data))
                            {
                                registration.value.data = data;
                                changed.Add(registration);
                            }
                        }
                    await this.Publish(changed);
                    await this.wake.WaitAsync(this.period);
                }
            });
        }

        protected override void Unregister(NodeRegistration registration)
        {
            this.polled.Remove(registration);
        }

        /// <summary>
        /// Writes each change to the data area: the element at the change's index, or every
        /// element when it has none, converted to the datapoint's type. A read-only datapoint is
        /// refused; each failure goes to onError and the other changes are still written.
        /// </summary>
        protected override void ApplyChanges(IEnumerable<KeyValuePair<NodeReference, int?>> changes, Action<Exception> onError)
        {
            foreach (KeyValuePair<NodeReference, int?> change in changes)
            {
                try
                {
                    VariableDescriptor attributes = change.Key.attributes;
                    if (attributes.isReadOnly)
                        throw new InvalidOperationException(attributes.displayName + " is read-only.");
                    Array data = this.Read(attributes);
                    Array values = change.Key.value.data;
                    int end = change.Value.HasValue ? change.Value.Value + 1 : Math.Min(values.Length, data.Length);
                    for (int i = change.Value ?? 0; i < end; ++i)
                        data.SetValue(Convert.ChangeType(values.GetValue(i), data.GetType().GetElementType(), CultureInfo.InvariantCulture), i);
                    this.area.Write(attributes.address, data);
                }
                catch (Exception e)
                {
                    if (TaskRunner.IsFatal(e))
                        throw;
                    onError(e);
                }
            }
            this.wake.Release();
        }

        /// <summary>
        /// Ends the read rounds.
        /// </summary>
        protected override void Reset()
        {
            this.wake.Release();
        }

        /// <summary>
        /// Every holder disposes the shared connection once; it closes with the last of them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.device.Release())
                base.Dispose(disposing);
        }

        /// <summary>
        /// An address never written holds the defaults of the datapoint's type.
        /// </summary>
        private Array Read(VariableDescriptor attributes)
        {
            return this.area.Read(attributes.address) ?? Array.CreateInstance(ElementType(attributes.dataType), attributes.arrayLength);
        }

        private static Type ElementType(RawType type)
        {
            switch (type)
            {
                case RawType.Bool:
                    return typeof(bool);
                case RawType.String:
                    return typeof(string);
                case RawType.SingleFP:
                case RawType.DoubleFP:
                    return typeof(double);
                default:
                    return typeof(long);
            }
        }
    }

    internal partial class PlcDevice
    {
        /// <summary>
        /// Hands out the one connection of this Processor row and counts its holders; each
        /// holder's Dispose releases it again.
        /// </summary>
        public override PlcConnection ResolveTyped()
        {
            lock (deviceCache)
            {
                DeviceCacheEntry entry;
                if (!deviceCache.TryGetValue(this.ID.Value, out entry))
                {
                    entry = new DeviceCacheEntry { device = new PlcConnection(this) };
                    deviceCache.Add(this.ID.Value, entry);
                }
                entry.holders++;
                return entry.device;
            }
        }

        /// <summary>
        /// The same row with the same connection settings.
        /// </summary>
        public override bool IsSameItem(IdentifiedItem<PlcConnection> other)
        {
            var device = other as PlcDevice;
            return device != null && Equals(device) && device.ipAddress == this.ipAddress && device.rack == this.rack && device.slot == this.slot
                && device.deviceType == this.deviceType && device.connectionType == this.connectionType;
        }

        /// <summary>
        /// Releases one holder of the row's connection; true for the last, which also drops it
        /// from the cache.
        /// </summary>
        internal bool Release()
        {
            lock (deviceCache)
            {
                if (--deviceCache[this.ID.Value].holders > 0)
                    return false;
                deviceCache.Remove(this.ID.Value);
                return true;
            }
        }
    }

    internal abstract partial class OpcUaNodeBase
    {
        /// <summary>
        /// Subscribes the references: each node id is registered once, each reference gets the
        /// value known so far, and later changes go to the subscription's onChange. Subscriptions
        /// detached before (onChange cleared) are dropped here.
        /// </summary>
        internal void Subscribe(ValueSubscription subscription)
        {
            lock (this.registrations)
                foreach (NodeReference node in subscription.sourceNodes)
                {
                    NodeRegistration registration;
                    if (!this.registrations.TryGetValue(node.attributes.nodeId, out registration))
                    {
                        if (this.registrations.Count == 0)
                            this.Initialize();
                        registration = new NodeRegistration { attributes = node.attributes };
                        this.registrations.Add(node.attributes.nodeId, registration);
                        this.Register(registration);
                    }
                    registration.subscriptions.RemoveAll(s => s.onChange == null);
                    registration.subscriptions.Add(subscription);
                    node.value = registration.value;
                }
        }

        /// <summary>
        /// Writes the references' values, each at its index (all of them for none). The first
        /// write that failed is thrown once the others are done.
        /// </summary>
        internal void Write(List<KeyValuePair<NodeReference, int?>> updates)
        {
            Exception error = null;
            this.ApplyChanges(updates, e => error = error ?? e);
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Reports the registrations whose value changed: each subscription gets new references
        /// to its own nodes of them, with the new value.
        /// </summary>
        protected Task Publish(List<NodeRegistration> changed)
        {
            var items = new List<NodeUpdateBatch>();
            lock (this.registrations)
                foreach (NodeRegistration registration in changed)
                    foreach (ValueSubscription subscription in registration.subscriptions)
                    {
                        NodeUpdateBatch batch = items.Find(b => b.subscription == subscription);
                        if (batch == null)
                            items.Add(batch = new NodeUpdateBatch { subscription = subscription });
                        foreach (NodeReference node in subscription.sourceNodes)
                            if (node.attributes.nodeId == registration.attributes.nodeId)
                                batch.changedNodes.Add(new NodeReference { attributes = node.attributes, value = registration.value });
                    }
            return NotifyUpdates(items);
        }

        /// <summary>
        /// Closes the node: its registrations are unregistered and the device connection reset.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this.registrations)
            {
                this.isClosed = true;
                foreach (NodeRegistration registration in this.registrations.Values)
                    this.Unregister(registration);
                this.registrations.Clear();
                this.Reset();
            }
        }

        public partial class NodeReference
        {
            /// <summary>
            /// The value as a node state, which a merge copies whole.
            /// </summary>
            public NodeState State
            {
                get { return new NodeState { value = this.value }; }
                set { this.value = value.value; }
            }
        }

        public struct NodeState
        {
            public NodeValue value;

            /// <summary>
            /// Whether a value was read for the node.
            /// </summary>
            public bool HasValue
            {
                get { return this.value.data != null; }
            }
        }
    }
}
