/*
 * Builds an OPC UA address space from database tables and handles the monitoring, read and write
 * hooks for its variable nodes. CreateNodes opens one connection and runs three queries in order.
 * Processor rows become top-level folders under the Objects folder, SlaveVar rows become a nested
 * folder tree, and a second pass over SlaveVar creates a VariableNode for each row, bound to its
 * processor. Subscriptions on the DisplayName attribute are counted per variable in
 * SubscriptionsManager, so Dispose can release any that are still outstanding before it disposes
 * the processors collected in IDisposables. Writes update the nodes under SyncLock and then pass
 * the new values to SaveVariables, while status-code reads are batched into one ReadStatus call.
 */
using Opc.Ua;
using Opc.UaFx;
using Opc.UaFx.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;

namespace App.Core
{
    internal partial class DatabaseNodeManager : OpcNodeManager, IDisposable
    {
        private class PendingUpdate
        {
            public OpcUaNodeBase Processor;
            public List<KeyValuePair<VariableNode, OpcUaNodeBase.NodeReference>> Bindings;
            public OpcUaNodeBase.ValueSubscription Output;
        }

        private struct ProcessorEntry
        {
            private OpcUaNodeBase _Processor;
            private List<OpcUaNodeBase.NodeReference> _DPs;
            private VariableNode _VarState;

            public OpcUaNodeBase Processor
            {
                get
                {
                    return _Processor;
                }

                set
                {
                    _Processor = value;
                }
            }

            public List<OpcUaNodeBase.NodeReference> DPs
            {
                get
                {
                    return _DPs;
                }

                set
                {
                    _DPs = value;
                }
            }

            public VariableNode VarState
            {
                get
                {
                    return _VarState;
                }

                set
                {
                    _VarState = value;
                }
            }
        }

        internal class FolderRecord
        {
            public INamedEntity<OpcUaNodeBase> Source;
            public OpcUaNodeBase Processor;
            public OpcFolderNode FolderNode;
            public List<NodeRecord> Children = new List<NodeRecord>();
        }

        internal class NodeRecord
        {
            public long NodeId;
            public long ParentId;
            public bool HasNoParent;
            public string DisplayName;
            public OpcFolderNode FolderNode;
            public List<NodeRecord> Children = new List<NodeRecord>();
        }

        /// <summary>
        /// Counts the live DisplayName monitored items for one variable; it is a class so that
        /// Count can be changed through the reference taken from the list.
        /// </summary>
        private class MonitorCounter
        {
            private int _Count;
            private VariableNode _VarState;

            public int Count
            {
                get
                {
                    return _Count;
                }

                set
                {
                    _Count = value;
                }
            }

            public VariableNode VarState
            {
                get
                {
                    return _VarState;
                }

                set
                {
                    _VarState = value;
                }
            }
        }

        private Thread Thread;
        private ConcurrentQueue<Action> WritesQueue;
        private List<IDisposable> IDisposables = new List<IDisposable>();
        public readonly object LockObject = new object();

        /// <summary>
        /// Holds at most one MonitorCounter per VariableNode: OnMonitoredItemCreated adds or
        /// increments it, OnMonitoredItemDeleted decrements it and removes it at 0, and Dispose
        /// releases whatever count remains.
        /// </summary>
        private readonly List<MonitorCounter> SubscriptionsManager = new List<MonitorCounter>();

        public DatabaseNodeManager()
            : base("http://opcua.example/UA", new string[0])
        {
        }

        /// <summary>
        /// Builds the node tree in three passes over one connection and returns only the processor
        /// folders; deeper folders hang off them through References. A missing parent or a
        /// duplicate ID in the data throws from the dictionary lookups or Add calls and aborts the
        /// build.
        /// </summary>
        protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            List<IOpcNode> r = new List<IOpcNode>();

            using (DbConnection conn = DatabaseSettings.CreateConnection())
            {
                conn.Open();

                using (DbCommand comm = conn.CreateCommand())
                {
                    var Folders = new Dictionary<long, FolderRecord>();

                    comm.CommandText = "select * from " + string.Format("Processor", "Processor") + " order by ID";
                    using (DbDataReader dtr = comm.ExecuteReader())
                    {
                        while (dtr.Read())
                        {
                            // Each processor row is read into a description, and ResolveTyped
                            // yields the processor object that this processor's variables are
                            // later bound to.
                            var pDesc = DatapointSession.GetProcessorDescription(dtr, "Processor");
                            var pProc = pDesc.ResolveTyped();
                            // Everything kept here is disposed in Dispose.
                            IDisposables.Add(pProc);

                            var f = new FolderRecord() { Source = pDesc, Processor = pProc };
                            f.FolderNode = new OpcFolderNode(new OpcName(f.Source.Name, DefaultNamespaceIndex));
                            references.Add(f.FolderNode, ObjectIds.ObjectsFolder);
                            r.Add(f.FolderNode);
                            // Keyed by the processor's ID so that later SlaveVar rows can find
                            // their folder by Device_ID; a repeated ID throws ArgumentException.
                            Folders.Add(f.Source.ID.Value, f);
                        }
                    }


                    var Devices = new Dictionary<long, NodeRecord>();

                    comm.CommandText = "select ID, Field_DG_ID, Device_ID, Sign from " + string.Format("SlaveVar", "Processor") + " order by ID";
                    using (DbDataReader dtr = comm.ExecuteReader())
                    {
                        while (dtr.Read())
                        {
                            var d = new NodeRecord();
                            d.NodeId = dtr.GetInt64(dtr.GetOrdinal("ID"));
                            // The parent is the device group in Field_DG_ID when set, otherwise
                            // the processor in Device_ID: a row with Field_DG_ID null and
                            // Device_ID 7 gets ParentId 7 and HasNoParent true, while Field_DG_ID
                            // 12 gives ParentId 12 and HasNoParent false.
                            d.ParentId = dtr.IsDBNull(dtr.GetOrdinal("Field_DG_ID")) ? dtr.GetInt64(dtr.GetOrdinal("Device_ID")) : dtr.GetInt64(dtr.GetOrdinal("Field_DG_ID"));
                            d.HasNoParent = dtr.IsDBNull(dtr.GetOrdinal("Field_DG_ID"));
                            d.DisplayName = dtr.GetString(dtr.GetOrdinal("Sign"));
                            Devices.Add(d.NodeId, d);
                        }
                    }

                    // 分类到它们的父 device group
                    foreach (var d in Devices.Values)
                    {
                        // HasNoParent means there is no parent group, so the record goes under its
                        // processor folder; otherwise it goes under the SlaveVar record named by
                        // Field_DG_ID, which must be present in Devices.
                        if (d.HasNoParent)
                            Folders[d.ParentId].Children.Add(d);
                        else
                            Devices[d.ParentId].Children.Add(d);
                    }

                    // Declared null first so that the lambda can call itself. It creates a folder
                    // for each record under the given parent, stores it in FolderNode, then
                    // recurses into the record's children, so the ParentId links must form a tree.
                    Action<OpcFolderNode, List<NodeRecord>> arrange = null;
                    arrange = (parentNode, devices) =>
                    {
                        foreach (var d in devices)
                        {
                            var n = new OpcFolderNode(new OpcName(d.DisplayName, DefaultNamespaceIndex));
                            parentNode.References.Add(n);
                            d.FolderNode = n;

                            arrange(n, d.Children);
                        }
                    };

                    // Runs after every record has been sorted into Children, so each subtree is
                    // complete when it is walked from its processor folder.
                    foreach (var f in Folders.Values)
                    {
                        arrange(f.FolderNode, f.Children);
                    }


                    // Second pass over SlaveVar, now with every column, so that the description
                    // reader sees the full row. Each row yields a variable in addition to the
                    // folder it got above.
                    comm.CommandText = "select * from " + string.Format("SlaveVar", "Processor") + " order by Device_ID";
                    using (DbDataReader dtr = comm.ExecuteReader())
                    {
                        while (dtr.Read())
                        {
                            var Device_ID = dtr.GetInt64(dtr.GetOrdinal("Device_ID"));

                            var Field_DG_ID = !dtr.IsDBNull(dtr.GetOrdinal("Field_DG_ID")) ? dtr.GetInt64(dtr.GetOrdinal("Field_DG_ID")) : (long?)null;

                            // Device_ID must name a processor loaded in the first pass, or the
                            // lookup throws.
                            var f = Folders[Device_ID];

                            var v = DatapointSession.GetSlaveVarDescription(dtr, "Processor");
                            // The variable goes into the folder of its Field_DG_ID group when that
                            // is set, otherwise into the processor folder, and it receives that
                            // processor along with this manager and its description. A row with
                            // Field_DG_ID 12 lands in record 12's folder, beside the folder built
                            // for this row itself.
                            new VariableNode(Field_DG_ID != null ? Devices[Field_DG_ID.Value].FolderNode : Folders[Device_ID].FolderNode, new OpcName(v.displayName), this, v, f.Processor);
                        }
                    }
                }
            }


            return r;
        }

        public object SyncLock
        {
            get
            {
                return SyncRoot;
            }
        }

        /// <summary>
        /// Only items that are enabled, on a VariableNode and on the DisplayName attribute are
        /// counted. Each such item calls Subscribe once, and the counter for that variable is found
        /// by a linear search or created with Count 1.
        /// </summary>
        protected override void OnMonitoredItemCreated(OpcMonitoredItemEventArgs e)
        {
            if (e.Item != null && e.Item.IsMonitoringEnabled == true)
            {
                var Var = e.Node as VariableNode;

                if (Var != null)
                {
                    if (e.Item.Attribute == OpcAttribute.DisplayName)
                    {
                        Var.Subscribe(e.Context);

                        int index = SubscriptionsManager.FindIndex(item => item.VarState == Var);

                        if (index >= 0)
                        {
                            var subInfo = SubscriptionsManager[index];
                            subInfo.Count += 1;
                        }
                        else {
                            var subInfo = new MonitorCounter()
                            {
                                Count = 1,
                                VarState = Var
                            };
                            SubscriptionsManager.Add(subInfo);
                        }
                    }
                }
            }

            return;
        }


        protected override void OnMonitoredItemModified(OpcMonitoredItemEventArgs e)
        {
        }

        /// <summary>
        /// Uses the same filter as OnMonitoredItemCreated, so each item counted there releases one
        /// Subscribe call here. An item whose monitoring is disabled at deletion time releases
        /// nothing here, and its count stays for Dispose.
        /// </summary>
        protected override void OnMonitoredItemDeleted(OpcMonitoredItemEventArgs e)
        {
            if (e.Item != null)
            {
                if (e.Item.IsMonitoringEnabled == true)
                {
                    var Var = e.Node as VariableNode;

                    if (Var != null)
                    {
                        if (e.Item.Attribute == OpcAttribute.DisplayName)
                        {
                            // An item that OnMonitoredItemCreated did not count, such as one
                            // created with monitoring disabled, releases nothing. The entry is
                            // removed when Count reaches 0.
                            int index = SubscriptionsManager.FindIndex(item => item.VarState == Var);
                            if (index >= 0)
                            {
                                Var.ReleaseSubscription();
                                var subInfo = SubscriptionsManager[index];

                                if (--subInfo.Count == 0)
                                    SubscriptionsManager.RemoveAt(index);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers every VariableNode whose StatusCode attribute is being read and refreshes them
        /// with a single ReadStatus call; requests for other attributes or nodes make no call.
        /// </summary>
        protected override void OnBeforeRead(OpcNodeAccessEventArgs e)
        {
            base.OnBeforeRead(e);

            var List = new List<VariableNode>();

            foreach (OpcNodeAccessToken t in e.Tokens)
            {
                var variable = t.Node as VariableNode;

                if (variable != null)
                {
                    if (t.Attribute == OpcAttribute.StatusCode)
                        List.Add(variable);
                }
            }

            if (List.Count > 0)
                ReadStatus(List);
        }

        protected override void OnBeforeWrite(OpcNodeAccessEventArgs e)
        {
            base.OnBeforeWrite(e);

            #region Debug Performance Control

            // Start mark for the elapsed value logged at the end; DebugLog is optional, and the ?.
            // skips logging when it is null.
            long start = AppEnvironment.Timestamp();

            AppEnvironment.DebugLog?.WriteLine(string.Concat(string.Format("Thread {0} ", Thread.CurrentThread.ManagedThreadId), string.Format("On Write {0}", e.Tokens.Count)));

            #endregion

            var Updates = new List<KeyValuePair<VariableNode, object>>();

            // Node values and timestamps are changed while holding SyncRoot. Only tokens for the
            // Value attribute of a VariableNode are applied, and the others are ignored.
            lock (SyncLock)
            {
                foreach (OpcNodeAccessToken t in e.Tokens)
                {
                    if (t.Node is VariableNode && t.Attribute == OpcAttribute.Value)
                    {

                        var variable = t.Node as VariableNode;

                        variable.Value = t.Value.Value;
                        variable.Timestamp = DateTime.UtcNow;

                        // The pairs are persisted by SaveVariables after the lock is released, so
                        // the storage work does not hold SyncRoot; an empty list is still passed
                        // when no token matched.
                        Updates.Add(new KeyValuePair<VariableNode, object>(variable, t.Value.Value));
                    }
                }
            }

            //保存变量值
            SaveVariables(Updates);

            //调试打印
            AppEnvironment.DebugLog?.WriteLine(string.Concat(string.Format("Thread {0} ", Thread.CurrentThread.ManagedThreadId), string.Format("On Write Finish: {0}", AppEnvironment.Timestamp() - start)));
        }

        #region Dispose

        /// <summary>
        /// Releases one subscription per outstanding count first, then disposes every processor
        /// gathered in CreateNodes. Both lists are cleared, so a second call finds nothing left to
        /// release.
        /// </summary>
        public void Dispose()
        {
            foreach (var subInfo in SubscriptionsManager)
            {
                for (var i = 0; i < subInfo.Count; ++i)
                    subInfo.VarState.ReleaseSubscription();
            }
            SubscriptionsManager.Clear();

            foreach (var item in IDisposables)
                item.Dispose();
            IDisposables.Clear();
        }

        #endregion
    }
}
