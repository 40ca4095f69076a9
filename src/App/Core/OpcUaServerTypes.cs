/*
 * Supports an OPC UA server host with three pieces: certificate checks against an explicit list, a
 * background monitor of per-server state, and types that describe PLC-backed variable nodes.
 * ListCertificateValidator accepts a certificate only if it is inside its validity window and
 * matches an entry of the list given to its constructor. ConnectionMonitor starts a loop when
 * constructed; on each semaphore timeout the loop calls AppEnvironment.Observe and may call
 * StartServers. Dispose releases that semaphore, stops servers under the servers lock, then waits
 * for the loop. OpcUaNodeBase keeps node registrations keyed by id and hands batches of changed
 * nodes to subscriber callbacks.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IPS7Lnk.Advanced;
using Opc.UaFx.Server;
using App.Pipeline;

namespace App.Core
{
    internal partial class ListCertificateValidator : X509CertificateValidator
    {
        /// <summary>
        /// Backing delegate for CertificateChecked; the add and remove accessors change it only
        /// through compare-exchange, never under a lock.
        /// </summary>
        private Action<X509Certificate2> certificateChecked;

        /// <summary>
        /// Only the caller's list reference is stored, so entries the caller adds or removes later
        /// change which certificates are accepted.
        /// </summary>
        private readonly List<X509Certificate2> trustedCertificates;

        public ListCertificateValidator(List<X509Certificate2> certificates)
        {
            this.trustedCertificates = certificates;
        }

        public event Action<X509Certificate2> CertificateChecked
        {
            add
            {
                // Lock-free add: combine with the current delegate, then publish only if the field
                // still holds what was read; if another thread changed it meanwhile, retry with
                // the newer value so no subscription is lost.
                Action<X509Certificate2> action = this.certificateChecked;
                Action<X509Certificate2> action2;
                do
                {
                    action2 = action;
                    Action<X509Certificate2> value2 = (Action<X509Certificate2>)Delegate.Combine(action2, value);
                    action = Interlocked.CompareExchange(ref this.certificateChecked, value2, action2);
                }
                while (action != action2);
            }
            remove
            {
                // Same retry pattern as add, so concurrent unsubscriptions cannot overwrite each
                // other.
                Action<X509Certificate2> action = this.certificateChecked;
                Action<X509Certificate2> action2;
                do
                {
                    action2 = action;
                    Action<X509Certificate2> value2 = (Action<X509Certificate2>)Delegate.Remove(action2, value);
                    action = Interlocked.CompareExchange(ref this.certificateChecked, value2, action2);
                }
                while (action != action2);
            }
        }

        public override void Validate(X509Certificate2 certificate)
        {
            // One timestamp is used for both bounds, so both checks see the same instant.
            DateTime utcNow = DateTime.UtcNow;

            // The bounds are converted to UTC before comparing. A certificate whose NotAfter is
            // already past is rejected here, before the trusted list is consulted.
            if (utcNow > certificate.NotAfter.ToUniversalTime() || utcNow < certificate.NotBefore.ToUniversalTime())
            {
                throw new SecurityTokenValidationException(EmbeddedResources2.GetString2(35297));
            }

            // Linear scan that returns on the first match, so duplicate entries do no harm. An
            // empty list rejects every certificate that passed the date check.
            foreach (X509Certificate2 item in this.trustedCertificates)
            {
                if (CertificatesMatch(item, certificate))
                {
                    return;
                }
            }

            // Reached only when no trusted entry matched; a date failure throws earlier without
            // this call.
            OnCertificateRejected(certificate);

            throw new SecurityTokenValidationException(EmbeddedResources2.GetString2(35346));
        }
    }

    internal partial class ConnectionMonitor : IDisposable
    {
        /// <summary>
        /// State for one server. The volatile flags are read and written from different threads
        /// without the servers lock.
        /// </summary>
        internal class ConnectionState
        {
            public long serverId;

            public ServerConfiguration config;

            public OpcUaServerHost server;

            public Thread thread;

            public volatile bool isStarting;

            public volatile bool isStopping;

            public volatile Exception lastError;
        }

        public delegate void ServerStateHandler(OperationResult state, long serverID);

        /// <summary>
        /// Static, so this one lock object is shared by every ConnectionMonitor instance.
        /// </summary>
        private static readonly object syncRoot = new object();

        private readonly Task runTask;

        private bool isShuttingDown;

        private readonly Dictionary<long, ConnectionState> servers = new Dictionary<long, ConnectionState>();

        private readonly Dictionary<long, List<ServerStateHandler>> stateHandlers = new Dictionary<long, List<ServerStateHandler>>();

        /// <summary>
        /// Acts as the stop signal: Dispose releases it, which makes the loop's WaitAsync return
        /// true and end.
        /// </summary>
        private readonly SemaphoreSlim stopSignal = new SemaphoreSlim(EmbeddedResources.GetFlag(3032));

        public ConnectionMonitor()
        {
            // The loop begins at construction. The task is kept so Dispose can block until it
            // finishes.
            runTask = Task.Run(Run);

            AppEnvironment.Track(runTask);
        }

        private async Task ReconnectLoop()
        {
            // Tracks whether servers are considered started, so StartServers is called again only
            // after a failed check resets it.
            bool running = EmbeddedResources.GetFlag(20442) != 0;

            using (stopSignal)
            {
                // WaitAsync with a timeout returns false on timeout, giving one iteration per
                // interval; a Release returns true and exits. The using disposes the semaphore
                // once the loop ends.
                while (!await stopSignal.WaitAsync(EmbeddedResources.GetFlag(20446)))
                {
                    bool licenseFailed = EmbeddedResources.GetFlag(20458) != 0;

                    try
                    {
                        // A LicenseException marks this iteration's check as failed. Any other
                        // exception leaves the loop and reaches TaskRunner.RunAsync.
                        AppEnvironment.Observe(null);
                    }
                    catch (LicenseException)
                    {
                        licenseFailed = EmbeddedResources.GetFlag(20462) != 0;
                    }

                    // Starts servers when not running and the check passed; continue skips the
                    // reset below for this iteration.
                    if (!running && !licenseFailed)
                    {
                        running = EmbeddedResources.GetFlag(20466) != 0;

                        StartServers(null, EmbeddedResources.GetFlag(20470) != 0, EmbeddedResources.GetFlag(20474) != 0, null);
                        continue;
                    }

                    // When servers are running but the check failed, running is reset so a later
                    // passing check starts servers again.
                    if (running & licenseFailed)
                    {
                        running = EmbeddedResources.GetFlag(20478) != 0;
                    }
                }
            }
        }

        /// <summary>
        /// The loop is run through TaskRunner.RunAsync so its faults are handled there rather than
        /// lost on an unobserved task.
        /// </summary>
        private async Task Run()
        {
            await TaskRunner.RunAsync(ReconnectLoop);
        }

        public void Dispose()
        {
            // Released before taking the lock, so the loop can finish its current iteration while
            // servers are being stopped.
            stopSignal.Release();

            lock (servers)
            {
                isShuttingDown = EmbeddedResources.GetFlag(2948) != 0;

                foreach (ConnectionState value in servers.Values)
                {
                    // Servers already marked as stopping are skipped, so StopServer is not called
                    // twice for one server.
                    if (!value.isStopping)
                    {
                        value.isStopping = (EmbeddedResources.GetFlag(2952) != 0);

                        StopServer(value, EmbeddedResources.GetFlag(2956) != 0, null);
                    }
                }
            }

            // Blocks the caller until the loop task completes, including any StartServers call in
            // progress.
            runTask.Wait();
        }
    }

    internal class OperationResult
    {
        public bool isSuccess;

        public bool isFaulted;

        public Exception error;
    }

    internal partial class OpcUaServerHost
    {
        public const string ServerName = "WebHMI OPC UA Server";

        private ServerConfiguration config;

        private OpcServer server;

        private bool isStarted;

        private DatabaseNodeManager nodeManager;

        public OpcUaServerHost(ServerConfiguration configuration)
        {
            config = configuration;
        }
    }

    internal class ServerConfiguration
    {
        public const int DefaultPollInterval = 1000;

        public long lastUpdate;

        public bool isConnected;

        public byte[] certificateData;

        public int retryCount;

        public bool isEnabled;

        public Action<X509Certificate2> certificateCallback;

        public string endpointUrl = EmbeddedResources2.GetString2(35972);

        public int timeoutMs = EmbeddedResources.GetFlag(3104);

        public string label = "";

        public List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();

        public List<X509Certificate2> certificates = new List<X509Certificate2>();
    }

    /// <summary>
    /// Identity rests on ID alone: Equals and GetHashCode ignore Name. Two items with ID 5 are
    /// equal, and two items whose ID is null are also equal, because lifted == treats null == null
    /// as true.
    /// </summary>
    internal abstract class IdentifiedItem<T0> : INamedEntity<T0>, IEquatable<INamedEntity<OpcUaNodeBase>> where T0 : OpcUaNodeBase
    {
        public abstract T0 ResolveTyped();

        public abstract bool IsSameItem(IdentifiedItem<T0> other);

        protected IdentifiedItem()
        {
        }

        public long? ID { get; set; }

        public string Name { get; set; }

        public bool Equals(INamedEntity<OpcUaNodeBase> other)
        {
            if (other != null)
            {
                // Lifted nullable comparison: 5 == null is false and null == null is true.
                return ID == other.ID;
            }

            return EmbeddedResources.GetFlag(3108) != 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is INamedEntity<OpcUaNodeBase>)
            {
                return Equals((INamedEntity<OpcUaNodeBase>)obj);
            }

            return EmbeddedResources.GetFlag(3112) != 0;
        }

        public override int GetHashCode()
        {
            // A null ID hashes to 0, so all items without an ID share one hash bucket.
            return ID.GetHashCode();
        }
    }

    internal abstract partial class OpcUaNodeBase : IDisposable
    {
        private static long instanceCounter;

        private readonly Func<bool> canOperate;

        private bool isClosed;

        public abstract Task<string> ReadNameAsync();

        protected abstract void Register(NodeRegistration registration);

        protected abstract void Initialize();

        protected abstract void Unregister(NodeRegistration registration);

        protected abstract void ApplyChanges(IEnumerable<KeyValuePair<NodeReference, int?>> changes, Action<Exception> onError);

        protected abstract void Reset();

        /// <summary>
        /// Interlocked.Increment on the shared static counter gives each instance a distinct,
        /// increasing id even under concurrent construction; the first instance gets 1.
        /// </summary>
        protected long instanceId = Interlocked.Increment(ref instanceCounter);

        /// <summary>
        /// Registrations are keyed by a long id, one entry per registered node.
        /// </summary>
        protected readonly Dictionary<long, NodeRegistration> registrations = new Dictionary<long, NodeRegistration>();

        internal OpcUaNodeBase(Func<bool> canOperate)
        {
            this.canOperate = canOperate;
        }

        protected bool IsClosed
        {
            get
            {
                return isClosed;
            }
        }

        public void Dispose()
        {
            // The finalizer is suppressed first, so an object disposed here is not disposed again
            // by ~OpcUaNodeBase.
            GC.SuppressFinalize(this);

            Dispose(EmbeddedResources.GetFlag(3160) != 0);
        }

        ~OpcUaNodeBase()
        {
            Dispose(EmbeddedResources.GetFlag(3164) != 0);
        }

        public class VariableDescriptor
        {
            public long nodeId;

            public string displayName;

            public string address;

            public RawType dataType;

            public int arrayLength;

            public int? stringLength;

            public IntegerEncoding encoding;

            public int refreshInterval;

            public bool isReadable;

            public bool isArray;

            public bool isReadOnly;
        }

        public class ValueSubscription
        {
            public IEnumerable<NodeReference> sourceNodes;

            public Func<List<NodeReference>, Task> onChange;
        }

        protected class NodeRegistration
        {
            public VariableDescriptor attributes;

            public NodeValue value;

            public bool isPublished;

            public List<ValueSubscription> subscriptions = new List<ValueSubscription>();
        }

        public partial class NodeReference
        {
            public VariableDescriptor attributes;

            public NodeValue value;
        }

        protected class NodeUpdateBatch
        {
            public ValueSubscription subscription;

            public List<NodeReference> changedNodes = new List<NodeReference>();
        }

        /// <summary>
        /// Callbacks run one after another, each awaited before the next starts. Batches without a
        /// callback are skipped. A non-fatal exception is swallowed so the remaining subscribers
        /// still run, while a fatal one is rethrown and the rest of the batches are abandoned.
        /// </summary>
        private static async Task NotifyUpdates(List<NodeUpdateBatch> items)
        {
            foreach (NodeUpdateBatch batch in items)
            {
                if (batch.subscription.onChange == null)
                {
                    continue;
                }

                try
                {
                    await batch.subscription.onChange(batch.changedNodes);
                }
                catch (Exception ex)
                {
                    if (TaskRunner.IsFatal(ex))
                    {
                        throw;
                    }
                }
            }
        }

        public struct NodeValue
        {
            public Array data;

            public string text;

            public bool isNull;
        }

        public enum IntegerEncoding
        {
            Default = 0,
            BCD = 1,
            /// <summary>
            /// Alias with the same value as BCD, so either name parses to 1.
            /// </summary>
            Bcd = BCD,
        }

        public enum RawType
        {
            Bool = 0,
            Byte = 10,
            UInt16 = 11,
            Int16 = 12,
            UInt32 = 13,
            Int32 = 14,
            UInt64 = 15,
            Int64 = 16,
            SingleFP = 20,
            DoubleFP = 21,
            String = 40,
            /// <summary>
            /// The DT_ names are aliases with the same values as the short names. DT_INT8, DT_WORD
            /// and DT_DATETIME have their own values (50 to 52) and no short name. UInt64, SingleFP
            /// and DoubleFP have no DT_ alias.
            /// </summary>
            DT_SINGLEBIT = Bool,
            DT_UINT8 = Byte,
            DT_UINT16 = UInt16,
            DT_INT16 = Int16,
            DT_UINT32 = UInt32,
            DT_INT32 = Int32,
            DT_INT64 = Int64,
            DT_STRING = String,
            DT_INT8 = 50,
            DT_WORD = 51,
            DT_DATETIME = 52,
        }
    }

    internal partial class PlcDevice : IdentifiedItem<PlcConnection>
    {
        public string ipAddress;

        public int rack;

        public int slot;

        public SiemensDeviceType deviceType;

        public PlcDeviceConnectionType connectionType;

        public int dbNumber;

        public int startByte;

        public int bitOffset;

        public int length;

        public bool isWritable;

        /// <summary>
        /// Static, so one cache keyed by a long is shared by all PlcDevice instances; holders
        /// counts how many users share each cached connection.
        /// </summary>
        private static readonly IDictionary<long, DeviceCacheEntry> deviceCache = new Dictionary<long, DeviceCacheEntry>();

        private class DeviceCacheEntry
        {
            public int holders;

            public PlcConnection device;
        }
    }
}
