/*
 * Holds the shared parts of PlcMessages: static lookup arrays filled once from embedded flag
 * values, per-instance state tied to a DatapointSession, and small records for devices,
 * subscriptions, connection settings and tree nodes. Asynchronous work is written as explicit
 * state machines. ConfigApplyStateMachine stores the payload's data index in lastSeen and then
 * awaits ApplyCommandsAsync. SyncDevicesStateMachine waits for its Ready event, copies incoming
 * node states onto matching device entries, and releases the device semaphore where a flag selects
 * it. CallbackHolder wraps a server-state handler so it is dispatched at most once while its
 * IsInitialized field stays set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using IPS7Lnk.Advanced;

namespace App.Core
{
    internal partial class PlcMessages
    {
        /// <summary>
        /// Guards a server-state handler: the first call sets IsInitialized and passes the real
        /// handler to the dispatch delegate, and later calls return at once until something clears
        /// the field.
        /// </summary>
        private class CallbackHolder
        {
            public bool IsInitialized;
            public readonly ConnectionMonitor.ServerStateHandler Handler;
            public CallbackHolder( ConnectionMonitor.ServerStateHandler handler, Action<Action> dispatch )
            {
                // If the flag read here is nonzero, the holder starts as initialized, so the
                // wrapper never dispatches unless the field is cleared first.
                this.IsInitialized = EmbeddedResources.GetFlag( 11586 ) != 0;
                this.Handler = new ConnectionMonitor.ServerStateHandler( ( state, serverID ) =>
                {
                    if ( this.IsInitialized )
                        return;
                    this.IsInitialized = true;
                    dispatch( () => handler( state, serverID ) );
                } );
            }
        }
        /// <summary>
        /// Equal to long.MaxValue.
        /// </summary>
        public const long MaxTicks = 0x7FFFFFFFFFFFFFFF;
        /// <summary>
        /// The default page size (1000) lies within MaxPageSize (2000).
        /// </summary>
        public const int DefaultPageSize = 1000;
        public const int MaxPageSize = 2000;
        private static readonly IDictionary<long, long[]> ValueArrays;
        internal static readonly object SyncRoot;
        private static readonly CultureInfo Culture;
        private static long StartTicks;
        private static int RetryLimit;
        private static object StateLock;
        private readonly DatapointSession session;
        private long lastSeen;
        private CallbackHolder callbackHolder;
        /// <summary>
        /// Names are separated by a comma and a space.
        /// </summary>
        public const string AclGroupNames = "ACL_UserGroups, ACL_EveryoneGroups";
        public const string TransportSettingKeys = "TransportHTTP, Hostname, Port, MaxSubscriptions, UriPath, AutoAddRejectedUserCerts, CertPKRawData";
        /// <summary>
        /// Runs once before any static member is used, so SyncRoot, Culture, the retry settings and
        /// the arrays are set before other code reads them.
        /// </summary>
        static PlcMessages()
        {
            ValueArrays = new SortedDictionary<long, long[]>();
            SyncRoot = new object();
            Culture = CultureInfo.InvariantCulture;
            StartTicks = EmbeddedResources.GetFlag( 484 );
            RetryLimit = EmbeddedResources.GetFlag( 488 );
            StateLock = new object();
            // SortedDictionary.Add throws on a duplicate key, so if any two of the three key flags
            // are equal, the type initializer fails and every later use of the type throws.
            ValueArrays.Add( EmbeddedResources.GetFlag( 492 ), new long[ EmbeddedResources.GetFlag( 496 ) ] );
            ValueArrays.Add( EmbeddedResources.GetFlag( 500 ), new long[] { EmbeddedResources.GetFlag( 512 ) } );
            ValueArrays.Add( EmbeddedResources.GetFlag( 516 ), new long[] {
                EmbeddedResources.GetFlag( 528 ), EmbeddedResources.GetFlag( 536 ),
            } );
        }
        public PlcMessages( DatapointSession session ) { this.session = session; }
        /// <summary>
        /// Reads session.User on each access, so it follows changes to the session. A null session,
        /// which the constructor accepts, makes this getter throw.
        /// </summary>
        private UserAccount ActiveUser
        {
            get { return this.session.User; }
        }
        public class DeviceEntry
        {
            public long Identifier;
            public bool IsActive;
            public string Label;
            public string Tag;
        }
        private class SubscriptionRecord
        {
            public long StartIndex;
            public long EndIndex;
            public JArray Items;
        }
        private class CodeFormatter
        {
            private string code;
            public CodeFormatter( int value )
            {
                // The count starts from one flag value. Each pass divides value by a second flag
                // and adds a third, while value is at least a fourth flag. The resulting number is
                // appended to a fixed prefix.
                int digits = EmbeddedResources.GetFlag( 11590 );
                for (
                    ;
                    value >= EmbeddedResources.GetFlag( 11602 );
                    value /= EmbeddedResources.GetFlag( 11598 ) ) digits += EmbeddedResources.GetFlag( 11594 );
                this.code = EmbeddedResources2.GetString2( 19735 ) + digits.ToString( CultureInfo.InvariantCulture );
            }
        }
        private class TreeNode
        {
            public long Offset;
            public long? ParentId;
            public string Name;
            public SortedDictionary<long, TreeNode> ChildrenByKey;
            /// <summary>
            /// Entries starts as an empty list, but ChildrenByKey stays null until it is assigned.
            /// </summary>
            public List<TreeNode> Entries = new List<TreeNode>();
        }
        private struct ConfigApplyStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public PlcMessages Owner;
            public JObject Payload;
            private TaskAwaiter awaiter;
            /// <summary>
            /// A State other than 0 is a fresh start; 0 means the machine is resuming after
            /// ApplyCommandsAsync finished. On finishing, State becomes -2, and the result or
            /// exception goes to the builder.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                PlcMessages owner = this.Owner;
                try {
                    TaskAwaiter awaiter;
                    if ( num != 0 ) {
                        // lastSeen is updated before the commands run, so it keeps the new index
                        // even if ApplyCommandsAsync later fails. A value the cast can't convert
                        // throws into the catch below.
                        owner.lastSeen = (long)this.Payload[ "FbeDataIndex" ];
                        JObject commands = (JObject)this.Payload[ "Commands" ];
                        awaiter = owner.ApplyCommandsAsync( commands ).GetAwaiter();
                        // When ApplyCommandsAsync completes synchronously the machine falls through
                        // to GetResult without suspending or changing State.
                        if ( !awaiter.IsCompleted ) {
                            this.State = 0;
                            this.awaiter = awaiter;
                            // The builder calls MoveNext again when the task completes, and State
                            // 0 then takes the resume branch.
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PlcMessages.ConfigApplyStateMachine>( ref awaiter, ref this );
                            return;
                        }
                    } else {
                        awaiter = this.awaiter;
                        // The stored awaiter is cleared before GetResult, so the machine holds no
                        // reference to the finished task.
                        this.awaiter = default( TaskAwaiter );
                        this.State = num = -1;
                    }
                    // GetResult rethrows any fault from ApplyCommandsAsync, which the catch hands
                    // to the builder.
                    awaiter.GetResult();
                } catch ( Exception exception ) {
                    this.State = -2;
                    this.Builder.SetException( exception );
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }
            [DebuggerHidden] void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine ) { this.Builder.SetStateMachine( stateMachine ); }
        }
        private sealed class PlcConnectionSettings
        {
            public string Host;
            public int Port;
            public int TimeoutMs;
            public int PollIntervalMs;
            public PlcDeviceConnectionType ConnectionType;
            public int Rack;
            public int Slot;
            public int LocalTsap;
            public SiemensDeviceType DeviceType;
            public bool IsSecure;
            public long Sequence;
            public string Alias;
        }
        private sealed class ExpiryHolder
        {
            public long ExpiresAt;
        }
        private sealed class DeviceList
        {
            public List<OpcUaNodeBase.NodeReference> Entries;
        }
        /// <summary>
        /// Gate is paired with Devices: the device sync machine releases Gate when it updates a
        /// matching entry.
        /// </summary>
        private sealed class DeviceLockState
        {
            public SemaphoreSlim Gate;
            public DeviceList Devices;

        }
        private sealed class DeviceSyncState
        {
            public ManualResetEventSlim Ready;
            public DeviceLockState Lock;

            /// <summary>
            /// Runs to completion in a single MoveNext: it blocks the calling thread on Ready.Wait
            /// instead of awaiting, so State never takes a resume value.
            /// </summary>
            internal struct SyncDevicesStateMachine : IAsyncStateMachine
            {
                public int State;
                public AsyncTaskMethodBuilder Builder;
                public DeviceSyncState Owner;
                public List<OpcUaNodeBase.NodeReference> Source;
                void IAsyncStateMachine.MoveNext()
                {
                    int num = this.State;
                    DeviceSyncState owner = this.Owner;
                    try {
                        owner.Ready.Wait();
                        using ( List<OpcUaNodeBase.NodeReference>.Enumerator enumerator = this.Source.GetEnumerator() ) {
                            while ( enumerator.MoveNext() ) {
                                OpcUaNodeBase.NodeReference incoming = enumerator.Current;
                                // Each incoming node is checked against every existing entry, so
                                // one incoming node can update and release for several matches.
                                using ( List<OpcUaNodeBase.NodeReference>.Enumerator enumerator2 = owner.Lock.Devices.Entries.GetEnumerator() ) {
                                    while ( enumerator2.MoveNext() ) {
                                        OpcUaNodeBase.NodeReference existing = enumerator2.Current;
                                        if ( incoming.attributes == existing.attributes ) {
                                            // The release decision comes from one flag, and a
                                            // second flag replaces it when the entry had no state
                                            // yet.
                                            bool flag = EmbeddedResources.GetFlag( 20962 ) != 0;
                                            if ( !existing.State.HasValue )
                                                flag = EmbeddedResources.GetFlag( 20966 ) != 0;
                                            existing.State = incoming.State;
                                            if ( flag ) {
                                                // Gate is released once per matched pair the flag
                                                // selects. If this pushes the semaphore past its
                                                // maximum count, SemaphoreSlim throws, and the catch
                                                // faults the task after the earlier entries were
                                                // already updated.
                                                owner.Lock.Gate.Release();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } catch ( Exception exception ) {
                        this.State = -2;
                        this.Builder.SetException( exception );
                        return;
                    }
                    this.State = -2;
                    this.Builder.SetResult();
                }
                [DebuggerHidden] void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine ) { this.Builder.SetStateMachine( stateMachine ); }
            }
        }
        [Serializable] private sealed class AckComparer
        {
            public static readonly AckComparer Instance = new AckComparer();
            public static Comparison<TagReference> AckComparison;
            /// <summary>
            /// Orders tags by Address through its CompareTo, for use as a sort comparison.
            /// </summary>
            internal int CompareByAck( TagReference left, TagReference right ) { return left.Address.CompareTo( right.Address ); }
        }
        private partial struct RequestStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// These fields keep values that must survive between suspensions: the device sync and
            /// lock pair, the response being built, the client and config, the subscription
            /// context, and one awaiter for each awaited result type.
            /// </summary>
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public JObject Request;
            public PlcMessages Owner;
            private DeviceSyncState syncState;
            private DeviceLockState deviceLock;
            private JObject Response;
            private OpcUaNodeBase client;
            private JObject config;
            private TaskAwaiter<string> stringAwaiter;
            private OpcUaNodeBase.ValueSubscription context;
            private int resumeState;
            private TaskAwaiter voidAwaiter;

        }
    }
}
