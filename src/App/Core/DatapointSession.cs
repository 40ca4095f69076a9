/*
 * Runs one client connection's live datapoint view. The channel hands connection-open, message and
 * close events to handlers that each hold a single-slot semaphore, so message handling, value
 * notifications and shutdown never overlap. A Subscribe message reads the watch list from the
 * database into groups of items, each with up to three typed datapoints. It then subscribes to the
 * value nodes those datapoints map to and replies with a JSON list that merges synoptic images and
 * groups by their order. An Update message checks the values the client typed for slot 0 of each
 * listed item and writes them once per node; a momentary enum press also schedules a delayed
 * second write that runs off the semaphore. Login, logout and edit messages act on the session's
 * UserAccount, and any non-fatal failure is answered with an error reply.
 */
using App.Core.Properties;
using Newtonsoft.Json.Linq;
using S;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Pipeline;

namespace App.Core
{
    internal partial class DatapointSession
    {
        /// <summary>
        /// Message class names as plain strings. ProcessMessageAsync does not use these; it matches
        /// incoming classes against the Resources values.
        /// </summary>
        public const string PingMessage = "PING";
        public const string SubscribeMessage = "ViewDatapoints-Subscribe";
        public const string CancelMessage = "ViewDatapoints-Cancel";
        public const string UpdateMessage = "ViewDatapoints-Update";
        public const string LoginMessage = "Login";
        public const string LogoutMessage = "Logout";
        public const string EditMessage = "EditMsg";
        public const int MaxItems = 1000;
        /// <summary>
        /// Column list for one device row, with {0} standing for a slot number. string.Format with
        /// "2" yields aliases such as TDS2.ID DPSID2, so copies for slots 1 to 3 can share one
        /// SELECT without clashing column names. The trailing space lets the next fragment follow
        /// directly.
        /// </summary>
        public const string DpsSelectTemplate = "TDS{0}.ID DPSID{0}, TDS{0}.Name DPSName{0}, TDS{0}.Hostname DPSHostname{0}, TDS{0}.Rack DPSRack{0}, TDS{0}.Slot DPSSlot{0}, TDS{0}.DeviceType DPSDeviceType{0}, TDS{0}.ConnectionType DPSConnectionType{0}, TDS{0}.ConnectTimeout DPSConnectTimeout{0}, TDS{0}.ReceiveTimeout DPSReceiveTimeout{0}, TDS{0}.TransmitTimeout DPSTransmitTimeout{0}, TDS{0}.BreakDetectionTimeout DPSBreakDetectionTimeout{0}, TDS{0}.UseBreakDetection DPSUseBreakDetection{0} ";
        /// <summary>
        /// Datapoint column list built the same way: with "1" every alias gains the suffix 1, for
        /// example TD1.IDX DatapointID1 and TD1Base.Name DPName1. These suffixes match the
        /// "DatapointID" + num style lookups used when the item rows are read.
        /// </summary>
        public const string DatapointSelectTemplate = "TD{0}.IDX DatapointID{0}, TD{0}Base.Name DPName{0}, TD{0}.DPAddress DPAddress{0}, TD{0}.DPLength DPLength{0}, TD{0}.DPStringLength DPStringLength{0}, TD{0}.DPRawType DPRawType{0}, TD{0}.DPIntegerEncoding DPIntegerEncoding{0}, TD{0}.RefreshIntervalMilliseconds RefreshIntervalMilliseconds{0}, TD{0}.ReadOnly ReadOnly{0}, TD{0}.IsActive IsActive{0} ";

        /// <summary>
        /// Set by OnCloseAsync just before it releases the gate for good. It is volatile so that
        /// handlers waking on other threads see it without holding the gate. RunExclusiveAsync and
        /// OnMessageAsync check it after acquiring the gate and return at once when it is set.
        /// </summary>
        internal volatile bool IsClosing;

        private readonly ChannelBase channel;
        /// <summary>
        /// Single-slot semaphore that serialises every handler of this session: connection open,
        /// each client message, every value notification and close. Delayed reset writes in
        /// DeliverAfterDelayAsync run without it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1);

        /// <summary>
        /// Watch id from the last Subscribe request, -1 until then. Every subscribe reply,
        /// subscribe error reply and update reply echoes it, so the client can match replies to its
        /// watch.
        /// </summary>
        private long watchId = -1;

        private string userPreferences;

        /// <summary>
        /// Handles util requests. It is built with a reference back to this session, and EditMsg
        /// calls its ForgetLastSeen before reloading the user.
        /// </summary>
        private readonly PlcMessages messages;

        public UserAccount User;

        /// <summary>
        /// Sorted ids of datapoint items that have a momentary second write in flight. The list is
        /// static, so every session in the process shares it: while an item id is listed, a second
        /// press of that item is ignored in any session. Every access shown takes a lock on the
        /// list itself.
        /// </summary>
        private static readonly List<long> pendingWrites = new List<long>();

        /// <summary>
        /// The current view, null before the first Subscribe and replaced as a whole by each later
        /// one. Update messages are ignored while it is null. The subscriptions list pairs each
        /// distinct value node with the fields read from it and the value subscription registered
        /// for it.
        /// </summary>
        private List<DatapointGroup> groups;
        private List<SubscriptionGroup> subscriptions;

        /// <summary>
        /// Registers the three channel callbacks; nothing is read or sent until the channel invokes
        /// them. Each handler takes the gate, so open, messages and close run one at a time, in the
        /// order in which they acquire it.
        /// </summary>
        public DatapointSession(ChannelBase channel)
        {
            this.channel = channel;
            this.messages = new PlcMessages(this);

            channel.HandleConnectionOpenAsync = OnConnectionOpenAsync;
            channel.HandleMessageAsync = OnMessageAsync;
            channel.HandleClose = OnCloseAsync;
        }

        // Data for the message handling code.

        public class DatapointGroup
        {
            /// <summary>
            /// Group id, taken from the SynopticID column. Update messages find their group by this
            /// id after parsing it from a string.
            /// </summary>
            public long Id;
            public string Name;
            public bool TextEmbedded;
            public bool DisplayActionsVisible;
            /// <summary>
            /// Filled from the SynopticUpdateInterval column. In the subscribe reply it serves only
            /// as the sort value when groups and images are merged.
            /// </summary>
            public long Order;

            /// <summary>
            /// Items in the row order of the query. A group whose rows all have a null command type
            /// keeps an empty list and is still sent.
            /// </summary>
            public List<DatapointItem> Items = new List<DatapointItem>();
        }

        public abstract partial class DatapointBase
        {
            /// <summary>
            /// Set from the DatapointType column when the slot has a display parameter; otherwise
            /// it keeps its default of 0. For enums it selects the option texts read by
            /// DatapointType.
            /// </summary>
            public long Id;
            /// <summary>
            /// Category from the EnumType column. For a real datapoint in slot 0, Category 2 makes
            /// the subscribe reply format the value with the invariant culture.
            /// </summary>
            public int Category;
            /// <summary>
            /// When set, the subscribe reply skips the value for string, enum and real entries and
            /// sends this text as the error; HasError then goes out with it under the description
            /// key.
            /// </summary>
            public string ErrorMessage;
            public bool HasError;
            /// <summary>
            /// 0 for string, 1 for enum, 2 for real: the DispParam value when the row has one,
            /// otherwise chosen from the raw type. It is sent to the client as the argument type.
            /// </summary>
            public int Kind;

            protected DatapointBase() { }
        }

        public partial class EnumDatapoint : DatapointBase
        {
            /// <summary>
            /// The option a momentary button sends when pressed. Update writes it at once and
            /// writes the other of the two options after Level milliseconds. The subscribe reply
            /// clears it unless it matches one of exactly two options, so a set DefaultId during
            /// Update means a two-option button.
            /// </summary>
            public long? DefaultId;
            /// <summary>
            /// Delay in milliseconds before the second write of a momentary press, read from the
            /// FilterArg column. WriteClosure passes it to DeliverAfterDelayAsync as the timeout; a
            /// null Level turns a momentary enum into a plain selector.
            /// </summary>
            public int? Level;

            public List<EnumOption> Options = new List<EnumOption>();

            /// <summary>
            /// Current values indexed by the item's rank. Update overwrites one entry in place, and
            /// a momentary press switches one entry briefly to serialise the second write.
            /// </summary>
            public long[] Values
            {
                get { return this.values; }
                set { this.values = value; }
            }

            private long[] values;
        }

        public class EnumOption
        {
            public long Id;
            public string Label;
        }

        public partial class RealDatapoint : DatapointBase
        {
            /// <summary>
            /// With a display parameter, Gain and Offset come out of Marker.Compute. Without one
            /// they are set to double.MinValue and double.MaxValue.
            /// </summary>
            public double Gain;
            public double Offset;
            /// <summary>
            /// Bounds that Update checks inclusively. For slot 0 they are filled from the raw
            /// type's range when the database leaves them null, and they also supply the item's
            /// limits when those are missing.
            /// </summary>
            public double? MinValue;
            public double? MaxValue;
            /// <summary>
            /// Number of decimals, kept as a double. Without a display parameter it is 0 for word
            /// and datetime values in slot 0 and null otherwise.
            /// </summary>
            public double? DecimalPlaces;

            /// <summary>
            /// Unit is sent under the format-string key of the reply; Format itself is not sent by
            /// the subscribe code.
            /// </summary>
            public string Unit;
            public string Format;

            /// <summary>
            /// Values indexed by rank. Update writes a checked client value into one entry before
            /// PutValues serialises it.
            /// </summary>
            public double[] Samples
            {
                get { return this.samples; }
                set { this.samples = value; }
            }

            private double[] samples;
        }

        public class StringDatapoint : DatapointBase
        {
            /// <summary>
            /// Longest text that Update accepts. It is set only for slot 0 and only from the
            /// field's string length, so other slots keep 0.
            /// </summary>
            public long MaxLength;

            public string[] Strings
            {
                get { return this.strings; }
                set { this.strings = value; }
            }

            private string[] strings;
        }

        public partial class DatapointItem
        {
            /// <summary>
            /// Command type id of the row. Update rows refer to an item by this id, sent to the
            /// client as a string.
            /// </summary>
            public long Id;
            public string Name;

            /// <summary>
            /// Per slot, the index into the datapoint's value arrays, from the EnumType column of
            /// that slot. Slot i matches the columns with suffix i+1, so slot 0 uses EnumType1.
            /// </summary>
            public int[] Ranks = new int[3];

            /// <summary>
            /// This array and the three below are parallel over three slots; a slot whose
            /// DatapointID column is null keeps null in all of them. Fields holds the variable
            /// descriptor, Handles the entity shared by datapoint id, Nodes the node resolved from
            /// it, and Datapoints the typed value holder.
            /// </summary>
            public OpcUaNodeBase.VariableDescriptor[] Fields = new OpcUaNodeBase.VariableDescriptor[3];
            public INamedEntity<OpcUaNodeBase>[] Handles = new INamedEntity<OpcUaNodeBase>[3];
            public OpcUaNodeBase[] Nodes = new OpcUaNodeBase[3];
            public DatapointBase[] Datapoints = new DatapointBase[3];

            /// <summary>
            /// Taken from the UplinkUpdateIntervalMilliseconds1 and 2 columns. When a column is
            /// null, the limit falls back to slot 0's MinValue or MaxValue if that slot is a real
            /// datapoint.
            /// </summary>
            public double? LowLimit;
            public double? HighLimit;
        }

        /// <summary>
        /// One synoptic image row for the subscribe reply. IsValid records whether the image's own
        /// permissions give this user ViewAll; images without it get a second check before they are
        /// dropped.
        /// </summary>
        private class PendingEntry
        {
            public long Id;
            public string Label;
            public long Order;
            public bool IsValid;
        }

        /// <summary>
        /// Used two ways. Subscribe groups the fields read from one node together with the
        /// subscription it registers, while Update collects queued writes for one node in Pending.
        /// Key is compared by reference in both.
        /// </summary>
        private class SubscriptionGroup
        {
            public OpcUaNodeBase Key;
            public List<OpcUaNodeBase.VariableDescriptor> Fields;

            public OpcUaNodeBase.ValueSubscription Subscription;

            public List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>> Pending;
        }

        /// <summary>
        /// Key with an optional stamp. The constructors store the stamp but leave IsStamped false;
        /// only a later assignment to Stamp marks it. So new StampedKey(4, 7).IsStamped is false,
        /// and becomes true after Stamp = 7 is set.
        /// </summary>
        private struct StampedKey
        {
            public readonly long Key;
            public readonly bool? Extra;

            public StampedKey(long key, long stamp)
                : this(key, stamp, default(bool?))
            {
            }

            public StampedKey(long key, long stamp, bool? extra)
            {
                this.Key = key;
                this.stamp = stamp;
                this.isStamped = false;
                this.Extra = extra;
            }

            public long Stamp
            {
                get { return this.stamp; }

                set
                {
                    this.stamp = value;
                    this.isStamped = true;
                }
            }

            public bool IsStamped
            {
                get { return this.isStamped; }
            }

            private long stamp;
            private bool isStamped;
        }

        /// <summary>
        /// Labelled tree node whose child list starts with room for two entries.
        /// </summary>
        private class TreeNode
        {
            public long Id;
            public string Label;

            public List<TreeNode> Children = new List<TreeNode>(2);
        }

        private struct IdentifiedText
        {
            public long? Id;
            public string Text;
        }

        private struct NamedPayload
        {
            public long Id;
            public string Name;

            public JObject Payload;
        }

        private enum DatapointKind
        {
            Standard = 0,
            Extended = 1,
        }

        /// <summary>
        /// Orders first by Primary, where false sorts before true, then by Secondary. For example,
        /// (false, 9) comes before (true, 1), and (true, 1) comes before (true, 2).
        /// </summary>
        private struct SortKey : IComparable<SortKey>
        {
            public int CompareTo(SortKey other)
            {
                var result = this.Primary.CompareTo(other.Primary);
                if (result == 0)
                    result = this.Secondary.CompareTo(other.Secondary);
                return result;
            }

            public SortKey(bool primary, long secondary)
            {
                this.Primary = primary;
                this.Secondary = secondary;
            }

            public bool Primary;
            public long Secondary;
        }

        /// <summary>
        /// Schema entry that can be linked into a tree through Parent and Children and ordered by
        /// Key, with an optional second key.
        /// </summary>
        private class SchemaField
        {
            public SortKey Key;
            public SortKey? OptionalKey;

            public string Name;

            public DatapointKind Kind;
            public OpcUaNodeBase.RawType Encoding;
            public int Order;
            public bool IsRequired;

            public readonly List<SchemaField> Children = new List<SchemaField>();

            public SchemaField Parent;

            public byte Flags;

            public long Position;
        }

        /// <summary>
        /// Callback target for one subscribed node. Value changes arrive outside the gate, so
        /// OnValuesChangedAsync wraps them in a NotifyClosure and runs its NotifyChanges through
        /// RunExclusiveAsync. After close begins, notifications are dropped there.
        /// </summary>
        private sealed class NotifyContext
        {
            public OpcUaNodeBase Key;
            public DatapointSession Session;

            public async Task OnValuesChangedAsync(List<OpcUaNodeBase.NodeReference> updates)
            {
                var closure = new NotifyClosure();
                closure.Context = this;
                closure.Updates = updates;
                await this.Session.RunExclusiveAsync(closure.NotifyChanges);
            }
        }

        private sealed partial class NotifyClosure
        {
            /// <summary>
            /// The changed references from one notification, together with the context that names
            /// the node they came from.
            /// </summary>
            public List<OpcUaNodeBase.NodeReference> Updates;
            public NotifyContext Context;
        }

        /// <summary>
        /// Pairs an item with the session, so that closures created during Update can reach both.
        /// </summary>
        private sealed class DatapointBinding
        {
            public DatapointItem Datapoint;
            public DatapointSession Session;
        }

        /// <summary>
        /// State for one enum write. Index is the item's rank for slot 0, the position in Values
        /// that the press changes.
        /// </summary>
        private sealed class EnumWriteContext
        {
            public int Index;
            public EnumDatapoint Enum;
            public DatapointBinding Binding;
        }

        /// <summary>
        /// Carries a scheduled second write. Key is a node freshly resolved from the item's handle,
        /// which DeliverAfterDelayAsync disposes when done, and Update already holds the serialised
        /// value of the other option.
        /// </summary>
        private sealed class WriteClosure
        {
            public OpcUaNodeBase Key;
            public OpcUaNodeBase.NodeReference Update;
            public EnumWriteContext Context;

            /// <summary>
            /// Uses the item id as the pendingWrites key and Level as the delay. Level always has a
            /// value here, because Update schedules this closure only for enums whose Level is set.
            /// </summary>
            public async Task WriteAsync()
            {
                await this.Context.Binding.Session.DeliverAfterDelayAsync(
                    this.Context.Binding.Datapoint.Id,
                    this.Key,
                    this.Update,
                    this.Context.Index,
                    this.Context.Enum.Level.Value);
            }
        }

        /// <summary>
        /// Runs callback while holding the gate, or skips it. IsClosing is checked before waiting
        /// and again after the wait, because close may begin while a call is queued; a disposed
        /// gate also means close. The second return does not release the gate, because by then
        /// OnCloseAsync has released every waiter and disposed it.
        /// </summary>
        private async Task RunExclusiveAsync(Action callback)
        {
            if (this.IsClosing)
                return;
            try
            {
                await this.gate.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (this.IsClosing)
                return;
            try
            {
                callback();
            }
            finally
            {
                this.gate.Release();
            }
        }

        /// <summary>
        /// Sends the full name through SendFullNameAsync and swallows every failure that
        /// TaskRunner.IsFatal does not class as fatal, so only fatal errors leave this method.
        /// </summary>
        private async Task LookupAsync(string name)
        {
            try
            {
                await this.SendFullNameAsync(name);
            }
            catch (Exception e)
            {
                if (TaskRunner.IsFatal(e))
                    throw;
            }
        }

        /// <summary>
        /// Dispatches one client message while OnMessageAsync holds the gate. JSON that does not
        /// parse throws before the try, so that failure goes back to OnMessageAsync instead of
        /// becoming an error reply. A missing message class makes StartsWith throw inside the try,
        /// and that is answered by the generic error reply.
        /// </summary>
        private async Task ProcessMessageAsync(string message)
        {
            var request = JObject.Parse(message);
            var messageClass = (string) request[Resources.ApiKeyMessageClass];
            try
            {
                // ViewDatapoints and User classes that match by prefix go to
                // HandleViewDatapointsMessage and HandleUserMessage. The exact Subscribe, Cancel
                // and Update checks further down run only for classes that pass these prefix
                // branches.
                if (messageClass.StartsWith(Resources.Msg_ViewDatapoints_Base))
                {
                    this.HandleViewDatapointsMessage(request, messageClass);
                    return;
                }
                // User-class messages are handled and then fall through to the exact checks below,
                // while util requests return right after HandleUtilRequest.
                if (messageClass.StartsWith(Resources.Msg_User_Base))
                    this.HandleUserMessage(request, messageClass);
                else if (messageClass == Resources.Msg_Util_Base)
                {
                    await this.messages.HandleUtilRequest(request);
                    return;
                }

                // Queued channel messages are discarded before LogOut runs. This branch sends no
                // reply itself.
                if (messageClass == Resources.Msg_Common_Logout)
                {
                    this.channel.DiscardQueuedMessages();
                    this.LogOut(this.User);
                }
                else if (messageClass == Resources.Msg_Common_Login && !this.User.UserID.HasValue)
                {
                    // This branch runs only while no user id is set, so a Login on a logged-in
                    // session is not handled here and gets no login reply from it.
                    var loginname = (string) request[Resources.ApiKeyLoginname];
                    var password = (string) request[Resources.ApiKeyPassword];
                    var forceLogoff = false;
                    JToken forceToken;
                    // ForceLogoff is optional and is read only when present. A token that cannot
                    // be cast to bool throws, and the outer catch answers with an error reply.
                    if (request.TryGetValue(Resources.ApiKeyForceLogoff, out forceToken))
                        forceLogoff = (bool) forceToken;
                    var allowForce = true;
                    LogIn(this.User, loginname, password, allowForce & forceLogoff);
                    // success is true only when LogIn left a user id set. The five permission
                    // flags are read from the user after LogIn, whatever the outcome.
                    var reply = new JObject(
                        new JProperty(Resources.ApiKeyReplyClass, Resources.Msg_Common),
                        new JProperty(Resources.ApiKeyReplySubclass, Resources.Reply_Login),
                        new JProperty(Resources.ApiKeySuccess, this.User.UserID.HasValue),
                        new JProperty(Resources.ApiKeyPermissions,
                            new JObject(
                                new JProperty(Resources.ApiKeyCommandFBSend, this.User.HasPermission(Permission.Send)),
                                new JProperty(Resources.ApiKeyCommandFBCancel, this.User.HasPermission(Permission.Cancel)),
                                new JProperty(Resources.ApiKeyCommandFBAcknowledge, this.User.HasPermission(Permission.Acknowledge)),
                                new JProperty(Resources.ApiKeyCommandFBResubmit, this.User.HasPermission(Permission.Resubmit)),
                                new JProperty(Resources.ApiKeyCommandFBBlock, this.User.HasPermission(Permission.Block)))));
                    // Full and login names are added only after a successful login.
                    if (this.User.UserID.HasValue)
                    {
                        reply.Add(Resources.ApiKeyFullname, this.User.FullName);
                        reply.Add(Resources.ApiKeyLoginname, this.User.Loginname);
                    }
                    // extraEntries stays null unless a permission branch below adds a button. The
                    // first entry is built for every user but is sent only together with at least
                    // one permission entry, so a user with none of Cancel, Acknowledge, Block,
                    // Resubmit or Send gets null for the menu entries.
                    JToken extraEntries = null;
                    // Each entry's command message starts with the Yes or No cancel prefix,
                    // followed by the action's own message text.
                    var messageYes = Resources.Common_DatapointUpdateMsg_CancelY;
                    var messageNo = Resources.Common_DatapointUpdateMsg_CancelN;
                    var hasEntries = false;
                    var entryList = new JArray();
                    entryList.Add(new JObject(
                        new JProperty(Resources.ApiKeyCommand, Resources.ApiCmdMsg),
                        new JProperty(Resources.ApiKeyCmdMsg, messageYes + Resources.Message_AllowNextCommand)));
                    // Entries are appended in a fixed order: the cancel pair, acknowledge, remark,
                    // the resubmit pair, the send pair, then resubmit-send. Resubmit permission
                    // therefore adds three entries in two places, and a user with every permission
                    // gets ten entries in all.
                    if (this.User.HasPermission(Permission.Cancel))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBCancel]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBCancel),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCommandPrefix + this.User.Texts[UserTextKey.MessageButtonFBHttpCommand])));
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBCancelMarked]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBCancelMarked),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCommandPrefix + this.User.Texts[UserTextKey.MessageButtonFBHttpCommand])));
                    }
                    if (this.User.HasPermission(Permission.Acknowledge))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBAcknowledge]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBAcknowledge),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCommandPrefix + this.User.Texts[UserTextKey.MessageButtonFBHttpCommand])));
                    }
                    if (this.User.HasPermission(Permission.Block))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBRemark]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageYes + Resources.Message_FBRemark),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCmdFBRemark)));
                    }
                    if (this.User.HasPermission(Permission.Resubmit))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBResubmit]),
                            new JProperty(Resources.ApiKeyCmdNoSuccessMsg, true)));
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBResubmitMarked]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBResubmitMarked),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCommandResubmitPrefix + this.User.Texts[UserTextKey.MessageButtonFBResubmit])));
                    }
                    if (this.User.HasPermission(Permission.Send))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, Resources.ApiCmdFBSend),
                            new JProperty(Resources.ApiKeyCmdNoSuccessMsg, true)));
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBSend]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBSend),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCmdFBSend)));
                    }
                    if (this.User.HasPermission(Permission.Resubmit))
                    {
                        hasEntries = true;
                        entryList.Add(new JObject(
                            new JProperty(Resources.ApiKeyCommand, this.User.Texts[UserTextKey.MessageButtonFBResubmitSend]),
                            new JProperty(Resources.ApiKeyCmdMsg, messageNo + Resources.Message_FBResubmitSend),
                            new JProperty(Resources.ApiKeyHttpCommand, Resources.ApiHttpCmdFBSend)));
                    }
                    if (hasEntries)
                        extraEntries = entryList;
                    reply.Add(Resources.ApiKeyExtraMenuEntries, extraEntries);
                    this.SendReply(reply);
                }
                else if (messageClass == Resources.Msg_Common_EditMsg)
                {
                    // EditMsg acts only for a logged-in user: it resets the last-seen state in
                    // messages and then reloads the user. It sends no reply.
                    if (this.User.UserID.HasValue)
                    {
                        this.messages.ForgetLastSeen();
                        this.User.Reload();
                    }
                }

                // Subscribe rebuilds the whole view. DropView runs first to drop any earlier
                // subscription. groups and subscriptions are replaced before any rows are read, so
                // a failure partway through leaves a partial view.
                if (messageClass == Resources.Msg_ViewDatapoints_Subscribe)
                {
                    this.DropView();
                    // The feature check runs after DropView and outside the inner try. If the
                    // feature is missing, the old view is still dropped, and the outer generic
                    // error reply answers without the watch id.
                    if (!AppEnvironment.CurrentLimits.xj)
                        throw new ArgumentException(
                            "This method is can only called if the LIVE_ANY_DP_UPDATE feature is available.");
                    // Failures inside this try are answered with a subscribe reply that carries
                    // the watch id and an error text, built in the catch at the end.
                    try
                    {
                        // entries is referenced by the reply as soon as the reply is created, so
                        // adding image and group entries to it later fills the reply's synoptic
                        // list.
                        var images = new List<PendingEntry>();
                        var entries = new JArray();
                        JObject reply;
                        List<DatapointGroup> groupList;
                        using (var connection = DatabaseSettings.CreateConnection())
                        {
                            connection.Open();
                            // watchId is stored before the snapshot id is parsed, so even an error
                            // reply for this request echoes the new id. A snapshot id that is not
                            // a valid long throws FormatException into the inner catch.
                            this.watchId = (long) request[Resources.ApiKeyWatchID];
                            var snapshot = (string) request[Resources.ApiKeySnapshotID];
                            long watchUserId;
                            // An empty snapshot id means the watch user is resolved through
                            // OwnWatchUserId. Otherwise the id is parsed as an invariant long.
                            if (snapshot.Length == 0)
                            {
                                using (var command = connection.CreateCommand())
                                    watchUserId = this.OwnWatchUserId(command);
                            }
                            else
                                watchUserId = long.Parse(snapshot, CultureInfo.InvariantCulture);
                            // description is attached to the reply at once and filled in later
                            // with the user name, the events flag and any event counts.
                            var description = new JObject();
                            reply = new JObject(
                                new JProperty(Resources.ApiKeyReplyClass, Resources.Msg_ViewDatapoints),
                                new JProperty(Resources.ApiKeyReplySubclass, Resources.Reply_Subscribe),
                                new JProperty(Resources.ApiKeyWatch, this.watchId),
                                new JProperty(Resources.ApiKeyDispCommandDescription, description),
                                new JProperty(Resources.ApiKeySynopticList, entries));
                            groupList = new List<DatapointGroup>();
                            this.groups = groupList;
                            this.subscriptions = new List<SubscriptionGroup>();
                            // Handles keyed by datapoint id, so rows that use the same datapoint
                            // reuse one entity instead of reading it again.
                            IDictionary<long, INamedEntity<OpcUaNodeBase>> handles = new SortedDictionary<long, INamedEntity<OpcUaNodeBase>>();
                            bool canView;
                            bool allPartitions;
                            bool rowFlag;
                            Permission userPermission;
                            long? partition;
                            using (var command = connection.CreateCommand())
                            {
                                // Reads the watch user's permissions and the name localised for
                                // the session user's language and country.
                                command.CommandText =
                                    "SELECT tSSLocalise.Name, tSPUsers.Permissions FROM tSPUsers LEFT JOIN tSSLocalise ON tSPUsers.UserLanguageID = tSSLocalise.ID AND tSSLocalise.Language = :pLanguage AND tSSLocalise.Country = :pCountry WHERE tSPUsers.UserID = :pWatch";
                                DatabaseSettings.AddParameter(command, "pLanguage", this.User.LegacyUserLanguageID);
                                DatabaseSettings.AddParameter(command, "pCountry", this.User.Country);
                                DatabaseSettings.AddParameter(command, "pWatch", watchUserId);
                                using (var reader = command.ExecuteReader())
                                {
                                    // No row means the watch user does not exist; the localised
                                    // message becomes the text of the error reply.
                                    if (!reader.Read())
                                        throw new ArgumentException(this.User.Texts[UserTextKey.LogonErrorUserDoesNotExist]);
                                    userPermission = BootstrapHelper.ReadPermissions(reader);
                                    // canView and allPartitions both start from the Permission.ViewAll
                                    // check. CanViewWatchList can grant viewing afterwards, but
                                    // that does not widen the partition filter.
                                    allPartitions = canView = this.User.HasPermission(userPermission, Permission.ViewAll);
                                    description.Add(new JProperty(Resources.ApiKeyName, reader.GetString(reader.GetOrdinal(Resources.ApiKeyName))));
                                    // UserPartition may be null; a null partition later suppresses
                                    // the per-partition event counts.
                                    partition = reader.IsDBNull(reader.GetOrdinal(Resources.ApiKeyUserPartition)) ? (long?) null : reader.GetInt64(reader.GetOrdinal(Resources.ApiKeyUserPartition));
                                    // rowFlag is always true once the row has been read, and it is
                                    // bound as pEnabled in the item query.
                                    rowFlag = true;
                                }
                                // Clearing the parameters lets CanViewWatchList reuse this
                                // command.
                                command.Parameters.Clear();

                                // Without ViewAll, CanViewWatchList may still grant the view.
                                // DemandPermission is reached only when both checks fail.
                                if (!canView)
                                    canView = this.CanViewWatchList(watchUserId, command);
                                if (!canView)
                                    this.User.DemandPermission(userPermission, Permission.ViewAll);
                            }
                            // Event information is gathered only when
                            // AppEnvironment.CurrentLimits.xl is set; otherwise the events flag is
                            // reported as false.
                            if (AppEnvironment.CurrentLimits.xl)
                                using (var command = connection.CreateCommand())
                                {
                                    // Counts the watch user's partitions whose config has a
                                    // DatapointEventCount, leaving out partition 0 without
                                    // ViewAll. For example, two such partitions give 2, so events
                                    // is true.
                                    command.CommandText =
                                        "SELECT COUNT(*) FROM tSPPartitionsUsers INNER JOIN tSMConfig ON tSPPartitionsUsers.PartitionID = tSMConfig.Partition WHERE tSPPartitionsUsers.UserID = :pWatch" +
                                        (allPartitions ? "" : " AND tSPPartitionsUsers.PartitionID <> 0") +
                                        " AND tSMConfig.DatapointEventCount IS NOT NULL";
                                    DatabaseSettings.AddParameter(command, "pWatch", watchUserId);
                                    var eventCount = (long) command.ExecuteScalar();
                                    command.Parameters.Clear();
                                    var hasEvents = eventCount > 0;
                                    description.Add(Resources.ApiKeyEvents, hasEvents);
                                    // Counts are added only when events exist and the user row
                                    // carried a partition. AddEventCount receives the command with
                                    // its parameters already cleared.
                                    if (hasEvents)
                                        if (partition.HasValue)
                                        {
                                            var counts = new JObject();
                                            description.Add(Resources.ApiKeyEventCounts, counts);
                                            AddEventCount(command, counts, watchUserId, partition.Value);
                                        }
                                }
                            else
                                description.Add(new JProperty(Resources.ApiKeyEvents, false));
                            using (var command = connection.CreateCommand())
                            {
                                // Images come back sorted by ImageOrder, which the merge with the
                                // groups relies on.
                                command.CommandText =
                                    "SELECT tSPUsersSynopticsImages.SynopticImageID SynopticImageID, tSMSynopticsImages.Name, tSPUsersSynopticsImages.ImageOrder \"Order\", tSMSynopticsImages.Permissions, tSMSynopticsImages.MimeType, tSMSynopticsImages.SynopticFilename SynopticFilename FROM tSPUsersSynopticsImages INNER JOIN tSMSynopticsImages ON tSPUsersSynopticsImages.SynopticImageID = tSMSynopticsImages.ID WHERE tSPUsersSynopticsImages.UserID = :pWatch ORDER BY tSPUsersSynopticsImages.ImageOrder";
                                DatabaseSettings.AddParameter(command, "pLanguage", this.User.LegacyUserLanguageID);
                                DatabaseSettings.AddParameter(command, "pCountry", this.User.Country);
                                DatabaseSettings.AddParameter(command, "pWatch", watchUserId);
                                using (var reader = command.ExecuteReader())
                                    while (reader.Read())
                                    {
                                        var imagePermission = BootstrapHelper.ReadPermissions(reader);
                                        var image = new PendingEntry();

                                        image.Id = reader.GetInt64(reader.GetOrdinal(Resources.ApiKeySynopticImageID));
                                        image.Label = reader.GetString(reader.GetOrdinal(Resources.ApiKeyName));
                                        image.Order = reader.GetInt32(reader.GetOrdinal(Resources.ApiKeyOrder));
                                        // IsValid is provisional; images that lack ViewAll get a
                                        // second check below.
                                        image.IsValid = this.User.HasPermission(imagePermission, Permission.ViewAll);
                                        images.Add(image);
                                    }
                                command.Parameters.Clear();

                                // Walks backwards so that RemoveAt does not shift entries still to
                                // be visited. An image is dropped only when neither its own
                                // ViewAll nor CanViewWatchList for its image id allows it.
                                for (var index = images.Count - 1; index >= 0; --index)
                                    if (!images[index].IsValid)
                                        if (!this.CanViewWatchList(images[index].Id, command))
                                            images.RemoveAt(index);
                            }
                            using (var command = connection.CreateCommand())
                            {
                                // Builds the item query from resource fragments: a WITH part with
                                // three per-slot reads numbered 1 to 3, the value read and the
                                // select, then three join parts. Slot 1 uses the first alias and
                                // slots 2 and 3 the other alias, each formatted with its slot
                                // number.
                                var sql = new StringBuilder();
                                sql.Append(Resources.Sql_DispCommands_With);
                                for (var atom = 0; atom < 3; ++atom)
                                {
                                    var number = atom + 1;
                                    sql.Append(string.Format(Resources.Sql_DispCommands_Read, number.ToString(CultureInfo.InvariantCulture)));
                                }
                                sql.Append(Resources.Sql_DispCommands_ReadValues);
                                sql.Append(Resources.Sql_DispCommands_Select);
                                for (var atom = 0; atom < 3; ++atom)
                                {
                                    var alias = atom == 0 ? Resources.Sql_DispCommands_FirstAlias : Resources.Sql_DispCommands_OtherAlias;
                                    var format = Resources.Sql_DispCommands_JoinHead + alias + Resources.Sql_DispCommands_JoinMiddle + alias + Resources.Sql_DispCommands_JoinTail;
                                    var number = atom + 1;
                                    sql.Append(string.Format(format, number.ToString(CultureInfo.InvariantCulture)));
                                }
                                // The partition filter matches the event count query: without
                                // ViewAll, rows from partition 0 are left out.
                                sql.Append(Resources.Sql_DispCommands_Where +
                                    (allPartitions ? "" : " AND tSPPartitionsUsers.PartitionID <> 0") +
                                    Resources.Sql_DispCommands_OrderBy);

                                command.CommandText = sql.ToString();
                                DatabaseSettings.AddParameter(command, "pWatch", watchUserId);
                                DatabaseSettings.AddParameter(command, "pLanguage", this.User.LegacyUserLanguageID);
                                DatabaseSettings.AddParameter(command, "pCountry", this.User.Country);
                                DatabaseSettings.AddParameter(command, "pEnabled", rowFlag);

                                // Rows arrive grouped by SynopticID, and a new group starts
                                // whenever the id differs from the previous row. The order-by
                                // therefore has to keep each synoptic's rows together, or the same
                                // id would yield two groups.
                                using (var reader = command.ExecuteReader())
                                {
                                    DatapointGroup group = null;
                                    // long.MinValue is only a starting value; the null check on
                                    // group makes the first row open a group whatever its id.
                                    var currentGroupId = long.MinValue;

                                    while (reader.Read())
                                    {
                                        var groupId = reader.GetInt64(reader.GetOrdinal("SynopticID"));
                                        if (group == null || currentGroupId != groupId)
                                        {
                                            currentGroupId = groupId;

                                            group = new DatapointGroup
                                            {
                                                Id = groupId,
                                                Name = reader.GetString(reader.GetOrdinal("SynopticName")),
                                                TextEmbedded = reader.GetBoolean(reader.GetOrdinal("TextEmbedded")),
                                                DisplayActionsVisible = reader.GetBoolean(reader.GetOrdinal("DisplayActionsVisible")),
                                                Order = reader.GetInt64(reader.GetOrdinal("SynopticUpdateInterval"))
                                            };
                                            groupList.Add(group);
                                        }

                                        // A row with a null command type only contributes its
                                        // group, as happens for a synoptic without items.
                                        if (!reader.IsDBNull(reader.GetOrdinal(Resources.ApiKeyDispCommandCommandType)))
                                        {
                                            var item = new DatapointItem
                                            {
                                                Name = reader.GetString(reader.GetOrdinal("ListName")),
                                                Id = reader.GetInt64(reader.GetOrdinal(Resources.ApiKeyDispCommandCommandType)),
                                                LowLimit = reader.IsDBNull(reader.GetOrdinal("UplinkUpdateIntervalMilliseconds1")) ? (double?) null : reader.GetDouble(reader.GetOrdinal("UplinkUpdateIntervalMilliseconds1")),
                                                HighLimit = reader.IsDBNull(reader.GetOrdinal("UplinkUpdateIntervalMilliseconds2")) ? (double?) null : reader.GetDouble(reader.GetOrdinal("UplinkUpdateIntervalMilliseconds2"))
                                            };
                                            group.Items.Add(item);

                                            // Each non-null DatapointID fills one of the three
                                            // slots; a null id leaves that slot null in every
                                            // parallel array.
                                            var datapointIds = new long?[] {
                                                reader.IsDBNull(reader.GetOrdinal("DatapointID1")) ? (long?) null : reader.GetInt64(reader.GetOrdinal("DatapointID1")),
                                                reader.IsDBNull(reader.GetOrdinal("DatapointID2")) ? (long?) null : reader.GetInt64(reader.GetOrdinal("DatapointID2")),
                                                reader.IsDBNull(reader.GetOrdinal("DatapointID3")) ? (long?) null : reader.GetInt64(reader.GetOrdinal("DatapointID3"))
                                            };
                                            for (var i = 0; i < datapointIds.Length; ++i)
                                            {
                                                if (!datapointIds[i].HasValue) continue;

                                                var num = (i + 1).ToString(CultureInfo.InvariantCulture);
                                                var datapointId = reader.GetInt64(reader.GetOrdinal("DatapointID" + num));
                                                INamedEntity<OpcUaNodeBase> handle;
                                                // The handle is read only from the first row that
                                                // uses this datapoint id; later rows reuse it.
                                                if (!handles.TryGetValue(datapointId, out handle))
                                                {
                                                    handle = ReadItemProcessor(reader, num);
                                                    handles.Add(datapointId, handle);
                                                }
                                                item.Handles[i] = handle;

                                                item.Ranks[i] = reader.GetInt32(reader.GetOrdinal("EnumType" + num));
                                                item.Fields[i] = ReadItemVariable(reader, num);
                                                item.Nodes[i] = item.Handles[i].ResolveTyped();

                                                // Without a display parameter the class follows the
                                                // raw type: string gives a string datapoint, single
                                                // bit an enum with options 0 and 1 and default 0,
                                                // and anything else a real datapoint. A word or
                                                // datetime value in slot 0 also gets the default
                                                // format and 0 decimals.
                                                if (reader.IsDBNull(reader.GetOrdinal("DispParam" + num)))
                                                {
                                                    if (item.Fields[i].dataType == OpcUaNodeBase.RawType.DT_STRING)
                                                    {
                                                        var stringDatapoint = new StringDatapoint {Kind = 0, Category = 0};
                                                        item.Datapoints[i] = stringDatapoint;
                                                    }
                                                    else if (item.Fields[i].dataType == OpcUaNodeBase.RawType.DT_SINGLEBIT)
                                                    {
                                                        // Option 0 has an empty label and option 1 a
                                                        // localised text. With DefaultId 0 and two options,
                                                        // this enum keeps its default after the reply is
                                                        // built, but its Level stays null.
                                                        var enumDatapoint = new EnumDatapoint {Kind = 1, Category = 0, DefaultId = 0};
                                                        item.Datapoints[i] = enumDatapoint;
                                                        enumDatapoint.Options.Add(
                                                            new EnumOption {Id = 0, Label = string.Empty});
                                                        enumDatapoint.Options.Add(
                                                            new EnumOption {Id = 1, Label = this.User.Texts[UserTextKey.LiveListFunc_2100108]});
                                                    }
                                                    else
                                                    {
                                                        var realDatapoint = new RealDatapoint {Kind = 2, Category = 0};
                                                        if (item.Fields[i].dataType == OpcUaNodeBase.RawType.DT_WORD ||
                                                            item.Fields[i].dataType == OpcUaNodeBase.RawType.DT_DATETIME)
                                                            if (i == 0)
                                                            {
                                                                realDatapoint.Format = Resources.Display_Process_defaultFormatArg;
                                                                realDatapoint.DecimalPlaces = 0;
                                                            }
                                                        item.Datapoints[i] = realDatapoint;

                                                        realDatapoint.Offset = double.MaxValue;
                                                        realDatapoint.Gain = double.MinValue;
                                                    }
                                                }
                                                else
                                                {
                                                    // With a display parameter, DispParam picks the
                                                    // class: 0 for string, 1 for enum, 2 for real. Any
                                                    // other value leaves the slot null, so the Id
                                                    // assignment after the switch throws and the
                                                    // subscribe ends in the error reply.
                                                    var kind = reader.GetInt32(reader.GetOrdinal("DispParam" + num));
                                                    switch (kind)
                                                    {
                                                        case 0:
                                                            item.Datapoints[i] = new StringDatapoint();
                                                            break;

                                                        case 1:
                                                            var enumDatapoint = new EnumDatapoint();
                                                            item.Datapoints[i] = enumDatapoint;

                                                            // OtherArg and FilterArg give the enum's pressed
                                                            // option and its delay. Either may be null, and then
                                                            // Update treats the enum as a plain selector.
                                                            enumDatapoint.DefaultId = reader.IsDBNull(reader.GetOrdinal("OtherArg" + num)) ? (long?) null : reader.GetInt64(reader.GetOrdinal("OtherArg" + num));
                                                            enumDatapoint.Level = reader.IsDBNull(reader.GetOrdinal("FilterArg" + num)) ? (int?) null : reader.GetInt32(reader.GetOrdinal("FilterArg" + num));
                                                            break;

                                                        case 2:
                                                            var realDatapoint = new RealDatapoint();
                                                            item.Datapoints[i] = realDatapoint;

                                                            // Marker.Compute receives the low and high limits,
                                                            // the full-scale stop and the scale factor, and
                                                            // writes Offset and Gain through its out parameters.
                                                            Marker.Compute(reader.GetDouble(reader.GetOrdinal("LowLimit" + num)), reader.GetDouble(reader.GetOrdinal("HighLimit" + num)), reader.GetDouble(reader.GetOrdinal("RangeFullStop" + num)), reader.GetDouble(reader.GetOrdinal("ScaleFactor" + num)), out realDatapoint.Offset, out realDatapoint.Gain);

                                                            realDatapoint.MinValue = reader.IsDBNull(reader.GetOrdinal("MinArg" + num)) ? (double?) null : reader.GetDouble(reader.GetOrdinal("MinArg" + num));
                                                            realDatapoint.MaxValue = reader.IsDBNull(reader.GetOrdinal("MaxArg" + num)) ? (double?) null : reader.GetDouble(reader.GetOrdinal("MaxArg" + num));
                                                            realDatapoint.DecimalPlaces = reader.IsDBNull(reader.GetOrdinal("DecimalPlaces" + num)) ? (double?) null : reader.GetDouble(reader.GetOrdinal("DecimalPlaces" + num));

                                                            realDatapoint.Format = reader.IsDBNull(reader.GetOrdinal("FormatArg" + num)) ? null : reader.GetString(reader.GetOrdinal("FormatArg" + num));
                                                            realDatapoint.Unit = reader.IsDBNull(reader.GetOrdinal("TitlesArg" + num)) ? null : reader.GetString(reader.GetOrdinal("TitlesArg" + num));

                                                            break;
                                                    }

                                                    // Id, Kind and Category are set only on this
                                                    // display-parameter path. On the default path Id
                                                    // stays 0, and Kind and Category come from the
                                                    // initialisers.
                                                    item.Datapoints[i].Id = reader.GetInt64(reader.GetOrdinal("DatapointType" + num));

                                                    item.Datapoints[i].Kind = kind;
                                                    item.Datapoints[i].Category = reader.GetInt32(reader.GetOrdinal(Resources.ApiKeyEnumType + num));
                                                }

                                                // For a real datapoint in slot 0, missing bounds are
                                                // filled from the field's type. low and high come
                                                // from the pair of EmbeddedResources.mr calls for
                                                // that type, with a separate pair when the encoding
                                                // is Bcd. Types not listed leave both bounds
                                                // unchanged.
                                                if (i == 0 && item.Datapoints[i] is RealDatapoint)
                                                {
                                                    var scaled = (RealDatapoint) item.Datapoints[i];
                                                    if (!scaled.MaxValue.HasValue || !scaled.MinValue.HasValue)
                                                    {
                                                        var field = item.Fields[i];
                                                        var applies = true;
                                                        double low = 0;
                                                        double high = 0;
                                                        switch (field.dataType)
                                                        {
                                                            case OpcUaNodeBase.RawType.DT_SINGLEBIT:
                                                                low = EmbeddedResources.mr(18494);
                                                                high = EmbeddedResources.mr(18502);
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_INT8:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18514);
                                                                    high = EmbeddedResources.mr(18522);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18530);
                                                                    high = EmbeddedResources.mr(18538);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_INT16:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18550);
                                                                    high = EmbeddedResources.mr(18558);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18566);
                                                                    high = EmbeddedResources.mr(18574);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_INT32:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18586);
                                                                    high = EmbeddedResources.mr(18594);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18602);
                                                                    high = EmbeddedResources.mr(18610);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_INT64:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18622);
                                                                    high = EmbeddedResources.mr(18630);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18638);
                                                                    high = EmbeddedResources.mr(18646);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_UINT8:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18658);
                                                                    high = EmbeddedResources.mr(18666);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18674);
                                                                    high = EmbeddedResources.mr(18682);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_UINT16:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18694);
                                                                    high = EmbeddedResources.mr(18702);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18710);
                                                                    high = EmbeddedResources.mr(18718);
                                                                }
                                                                break;

                                                            case OpcUaNodeBase.RawType.DT_UINT32:
                                                                if (field.encoding == OpcUaNodeBase.IntegerEncoding.Bcd)
                                                                {
                                                                    low = EmbeddedResources.mr(18730);
                                                                    high = EmbeddedResources.mr(18738);
                                                                }
                                                                else
                                                                {
                                                                    low = EmbeddedResources.mr(18746);
                                                                    high = EmbeddedResources.mr(18754);
                                                                }
                                                                break;

                                                            default:
                                                                applies = false;
                                                                break;
                                                        }

                                                        // Only a null side is replaced. For example, with
                                                        // MinValue 10 from the database and MaxValue null,
                                                        // MaxValue takes the type's high value and 10 stays.
                                                        if (applies)
                                                        {
                                                            if (!scaled.MinValue.HasValue)
                                                                scaled.MinValue = low;
                                                            if (!scaled.MaxValue.HasValue)
                                                                scaled.MaxValue = high;
                                                        }
                                                    }
                                                }

                                                // Only string datapoints in slot 0 get a length; all
                                                // other string slots keep MaxLength 0.
                                                if (i == 0 && item.Datapoints[i] is StringDatapoint)
                                                    if (item.Fields[i].stringLength.HasValue)
                                                        ((StringDatapoint) item.Datapoints[i]).MaxLength = item.Fields[i].stringLength.Value;

                                                // Finds the subscription group for this slot's node
                                                // by reference, creating one when none exists, and
                                                // appends the field. The same field may be appended
                                                // more than once; duplicates are merged by node id
                                                // when the references are built.
                                                SubscriptionGroup subscription = null;
                                                foreach (var candidate in this.subscriptions)
                                                    if (candidate.Key == item.Nodes[i])
                                                    {
                                                        subscription = candidate;
                                                        break;
                                                    }
                                                if (subscription == null)
                                                {
                                                    subscription = new SubscriptionGroup {Key = item.Nodes[i], Fields = new List<OpcUaNodeBase.VariableDescriptor>()};
                                                    this.subscriptions.Add(subscription);
                                                }
                                                subscription.Fields.Add(item.Fields[i]);
                                            }

                                            // Item limits that the row left null fall back to slot
                                            // 0's bounds, which for real values may have just been
                                            // filled from the raw type.
                                            if (!item.LowLimit.HasValue && item.Datapoints[0] is RealDatapoint)
                                                item.LowLimit = ((RealDatapoint) item.Datapoints[0]).MinValue;
                                            if (!item.HighLimit.HasValue && item.Datapoints[0] is RealDatapoint)
                                                item.HighLimit = ((RealDatapoint) item.Datapoints[0]).MaxValue;
                                        }
                                    }
                                }
                            }

                            // Collects enum datapoint ids as a comma list for the IN clause. They
                            // are longs formatted with the invariant culture, so the list holds
                            // only digits, minus signs and commas. A default single-bit enum adds
                            // its Id, which is still 0.
                            var enumIds = new StringBuilder();
                            foreach (var group in groupList)
                                foreach (var item in group.Items)
                                    foreach (var datapoint in item.Datapoints)
                                        if (datapoint is EnumDatapoint)
                                        {
                                            if (enumIds.Length != 0)
                                                enumIds.Append(",");
                                            enumIds.Append(datapoint.Id.ToString(CultureInfo.InvariantCulture));
                                        }
                            // The query runs only when at least one enum exists, so the IN list is
                            // never empty.
                            if (enumIds.Length > 0)
                                using (var command = connection.CreateCommand())
                                {
                                    command.CommandText =
                                        "SELECT tSCDispCombi.ID, tSCDispCombi.Text, tSMDatapointTypeConfig_Choose.DatapointType FROM tSCDispCombi INNER JOIN tSMDatapointTypeConfig_Choose ON tSCDispCombi.ChooseID = tSMDatapointTypeConfig_Choose.ChooseID WHERE tSMDatapointTypeConfig_Choose.DatapointType IN (" +
                                        enumIds +
                                        ") AND tSCDispCombi.LanguageID = :pLanguage AND tSCDispCombi.CountryID = :pCountry ORDER BY tSCDispCombi.SortOrder";
                                    DatabaseSettings.AddParameter(command, "pLanguage", this.User.LegacyUserLanguageID);
                                    DatabaseSettings.AddParameter(command, "pCountry", this.User.Country);

                                    using (var reader = command.ExecuteReader())
                                        while (reader.Read())
                                        {
                                            // Each option row is added, as one shared EnumOption
                                            // object, to every enum whose Id equals its
                                            // DatapointType. Rows come in SortOrder, so options
                                            // keep that order after any built-in ones.
                                            var option = new EnumOption {Id = reader.GetInt64(reader.GetOrdinal("ID")), Label = reader.GetString(reader.GetOrdinal(Resources.ApiKeyText))};
                                            var datapointType = reader.GetInt64(reader.GetOrdinal("DatapointType"));

                                            foreach (var group in groupList)
                                                foreach (var item in group.Items)
                                                    foreach (var datapoint in item.Datapoints)
                                                        if (datapoint is EnumDatapoint && ((EnumDatapoint) datapoint).Id == datapointType)
                                                            ((EnumDatapoint) datapoint).Options.Add(option);
                                        }
                                }
                        }

                        // After the connection is closed, each node gets one value subscription.
                        // References are deduplicated by node id, so two fields with the same node
                        // id share one reference.
                        foreach (var subscription in this.subscriptions)
                        {
                            var context = new NotifyContext();
                            context.Session = this;
                            context.Key = subscription.Key;

                            var references = new List<OpcUaNodeBase.NodeReference>();
                            foreach (var field in subscription.Fields)
                            {
                                var found = false;

                                foreach (var reference in references)
                                    if (reference.attributes.nodeId == field.nodeId)
                                    {
                                        found = true;
                                        break;
                                    }

                                if (!found)
                                    references.Add(new OpcUaNodeBase.NodeReference {attributes = field});
                            }

                            // The context's OnValuesChangedAsync becomes the change callback, so
                            // later notifications for this node run under the gate.
                            var valueSubscription = new OpcUaNodeBase.ValueSubscription {onChange = context.OnValuesChangedAsync, sourceNodes = references};
                            subscription.Subscription = valueSubscription;
                            subscription.Key.Subscribe(valueSubscription);

                            // Each datapoint is bound to the reference for its node id so that
                            // TakeValues can attach its value.
                            foreach (var group in groupList)
                                foreach (var item in group.Items)
                                    for (var i = 0; i < item.Datapoints.Length; ++i)
                                        if (item.Datapoints[i] != null)
                                            foreach (var reference in references)
                                                if (reference.attributes.nodeId == item.Fields[i].nodeId)
                                                    item.Datapoints[i].TakeValues(reference, this.User.Texts);
                        }

                        // Images and groups are merged by their order values. A group goes first
                        // unless its Order is greater than the image's order. Both lists must
                        // already be sorted for the merge to hold.
                        var imageIndex = 0;
                        // Example: an image with order 3 and groups with orders 1 and 5 come out
                        // as group 1, image 3, group 5; on equal orders the group goes first.
                        var groupIndex = 0;
                        while (imageIndex < images.Count || groupIndex < groupList.Count)
                            if (imageIndex < images.Count && (groupIndex >= groupList.Count || groupList[groupIndex].Order > images[imageIndex].Order))
                            {
                                var image = images[imageIndex++];
                                var imageEntry = new JObject(
                                    new JProperty(Resources.ApiKeyMessageSubclass, Resources.Msg_ViewDatapoints_Subscribe_synopticImage),
                                    new JProperty(Resources.ApiKeyName, image.Label),
                                    new JProperty(Resources.ApiKeyDispCommandCommandType, image.Id.ToString(CultureInfo.InvariantCulture)));
                                entries.Add(imageEntry);
                            }
                            else
                            {
                                // Group and item ids are sent as strings, and Update parses them
                                // back with the invariant culture.
                                var group = groupList[groupIndex++];
                                var itemArray = new JArray();
                                var groupEntry = new JObject(
                                    new JProperty(Resources.ApiKeyMessageSubclass, Resources.Msg_ViewDatapoints_Subscribe_synoptic),
                                    new JProperty(Resources.ApiKeyName, group.Name),
                                    new JProperty(Resources.ApiKeySynoptic, itemArray),
                                    new JProperty(Resources.ApiKeyDispCommandCommandType, group.Id.ToString(CultureInfo.InvariantCulture)),
                                    new JProperty(Resources.ApiKeyDispCommandTextEmbedded, group.TextEmbedded),
                                    new JProperty(Resources.ApiKeyDisplayActionsVisible, group.DisplayActionsVisible));
                                entries.Add(groupEntry);
                                // Each item row always has three value entries, with null for an
                                // empty slot, so slot positions stay fixed for the client.
                                for (var i = 0; i < group.Items.Count; ++i)
                                {
                                    var item = group.Items[i];
                                    var valueArray = new JArray();
                                    var itemEntry = new JObject(
                                        new JProperty(Resources.ApiKeyDispCommandCommandType, item.Id.ToString(CultureInfo.InvariantCulture)),
                                        new JProperty(Resources.ApiKeyName, item.Name),
                                        new JProperty(Resources.ApiKeyDispCmdTypes, item.DatapointTypes()),
                                        new JProperty(Resources.ApiKeySynopticRow, valueArray));
                                    itemArray.Add(itemEntry);
                                    for (var j = 0; j < item.Datapoints.Length; ++j)
                                    {
                                        var datapoint = item.Datapoints[j];
                                        if (datapoint == null)
                                        {
                                            valueArray.Add(null);
                                            continue;
                                        }
                                        // Every entry carries kind and category. The value is
                                        // added only when no error is known, and a failure while
                                        // picking the value becomes this entry's error instead of
                                        // failing the whole reply.
                                        var valueEntry = new JObject();
                                        valueArray.Add(valueEntry);
                                        valueEntry.Add(new JProperty(Resources.ApiKeyArgType, datapoint.Kind));
                                        valueEntry.Add(new JProperty(Resources.ApiKeyEnumType, datapoint.Category));
                                        var error = datapoint.ErrorMessage;
                                        if (datapoint is StringDatapoint)
                                        {
                                            var stringDatapoint = (StringDatapoint) datapoint;
                                            if (stringDatapoint.ErrorMessage == null)
                                                try
                                                {
                                                    valueEntry.Add(
                                                        new JProperty(Resources.ApiKeyValue, ValueAt(stringDatapoint.Strings, item.Ranks[j])));
                                                }
                                                catch (Exception e)
                                                {
                                                    if (TaskRunner.IsFatal(e))
                                                        throw;
                                                    error = e.Message ?? e.GetType().ToString();
                                                }
                                            // The string length is sent whether or not a value
                                            // could be added.
                                            valueEntry.Add(new JProperty(Resources.ApiKeyDispStringLength, stringDatapoint.MaxLength));
                                        }
                                        else if (datapoint is EnumDatapoint)
                                        {
                                            var enumDatapoint = (EnumDatapoint) datapoint;
                                            if (error == null)
                                                try
                                                {
                                                    valueEntry.Add(new JProperty(Resources.ApiKeyValue, ValueAt(enumDatapoint.Values, item.Ranks[j])));
                                                }
                                                catch (Exception e)
                                                {
                                                    if (TaskRunner.IsFatal(e))
                                                        throw;
                                                    error = e.Message ?? e.GetType().ToString();
                                                }
                                            // DefaultId and Level go out under the max-events and
                                            // max-args keys before DefaultId may be cleared below,
                                            // so the client sees the stored value.
                                            valueEntry.Add(
                                                new JProperty(Resources.ApiKeyMaxEvents, enumDatapoint.DefaultId.HasValue ? (object) enumDatapoint.DefaultId.Value : null));
                                            valueEntry.Add(
                                                new JProperty(Resources.ApiKeyMaxArgs, enumDatapoint.Level.HasValue ? (object) enumDatapoint.Level.Value : null));
                                            var optionArray = new JArray();
                                            valueEntry.Add(Resources.ApiKeySelectorEvents, optionArray);
                                            var notselect = true;

                                            for (var k = 0; k < enumDatapoint.Options.Count; ++k)
                                            {
                                                var option = enumDatapoint.Options[k];
                                                if (enumDatapoint.DefaultId.HasValue && option.Id == enumDatapoint.DefaultId.Value)
                                                    notselect = false;
                                                optionArray.Add(
                                                    new JObject(
                                                        new JProperty(Resources.ApiKeyValue, option.Id),
                                                        new JProperty(Resources.ApiKeyText, option.Label)));
                                            }
                                            // After the options are sent, DefaultId is kept only
                                            // when it matches an option and there are exactly two.
                                            // Default 1 with options 0 and 1 stays; default 1 with
                                            // three options, or default 7 with options 0 and 1,
                                            // becomes null, and Update then treats that enum as a
                                            // plain selector.
                                            if (enumDatapoint.DefaultId.HasValue)
                                                if (notselect || enumDatapoint.Options.Count != 2)
                                                    enumDatapoint.DefaultId = null;
                                        }
                                        else if (datapoint is RealDatapoint)
                                        {
                                            var realDatapoint = (RealDatapoint) datapoint;
                                            valueEntry.Add(
                                                new JProperty(Resources.ApiKeyMinValue, realDatapoint.MinValue.HasValue ? (object) realDatapoint.MinValue.Value : null));
                                            valueEntry.Add(
                                                new JProperty(Resources.ApiKeyMaxValue, realDatapoint.MaxValue.HasValue ? (object) realDatapoint.MaxValue.Value : null));
                                            valueEntry.Add(
                                                new JProperty(Resources.ApiKeyDecimalPlaces, realDatapoint.DecimalPlaces.HasValue ? (object) realDatapoint.DecimalPlaces.Value : null));
                                            // The unit text is sent under the format-string key.
                                            valueEntry.Add(new JProperty(Resources.ApiKeyFormatString, realDatapoint.Unit));
                                            if (error == null)
                                                try
                                                {
                                                    object value;
                                                    // Slot 1 values are formatted for the user's
                                                    // culture, slot 0 with category 2 with the invariant
                                                    // culture, and everything else sends the raw
                                                    // samples.
                                                    if (j == 1)
                                                        value = realDatapoint.FormatSamples(this.User.UserCulture);
                                                    else if (j == 0 && realDatapoint.Category == 2)
                                                        value = realDatapoint.FormatSamples(CultureInfo.InvariantCulture);
                                                    else
                                                        value = realDatapoint.Samples;
                                                    valueEntry.Add(
                                                        new JProperty(Resources.ApiKeyValue, ValueAt(value, item.Ranks[j])));
                                                }
                                                catch (Exception e)
                                                {
                                                    if (TaskRunner.IsFatal(e))
                                                        throw;
                                                    error = e.Message ?? e.GetType().ToString();
                                                }
                                        }
                                        // The error key is always present and null when nothing
                                        // failed; the description flag is added only alongside an
                                        // error.
                                        valueEntry.Add(new JProperty(Resources.ApiKeyError, error));
                                        if (error != null)
                                            valueEntry.Add(new JProperty(Resources.ApiKeyDescription, datapoint.HasError));
                                    }
                                }
                            }

                        // The reply is sent only after every step above has succeeded; any
                        // non-fatal failure sends the error reply instead.
                        this.SendReply(reply);
                    }
                    catch (Exception e)
                    {
                        if (TaskRunner.IsFatal(e))
                            throw;
                        string errorText;
                        // A StorageException is shown as the HTMLWatchListNoneDefined text; other
                        // failures show their own message.
                        if (e is StorageException)
                            errorText = this.User.Texts[UserTextKey.HTMLWatchListNoneDefined];
                        else
                            errorText = e.Message;
                        var errorReply = new JObject(
                            new JProperty(Resources.ApiKeyReplyClass, Resources.Msg_ViewDatapoints),
                            new JProperty(Resources.ApiKeyReplySubclass, Resources.Reply_Subscribe),
                            new JProperty(Resources.ApiKeyWatch, this.watchId),
                            new JProperty(Resources.ApiKeyErrorText, errorText));
                        this.SendReply(errorReply);
                    }
                }
                else if (messageClass == Resources.Msg_ViewDatapoints_Cancel)
                {
                    // Cancel drops the view and sends no reply.
                    this.DropView();
                }
                else if (messageClass == Resources.Msg_ViewDatapoints_Update && this.groups != null)
                {
                    // Update is ignored, with no reply, until a view exists. update and groupId
                    // are read before the try so that the finally can echo them; a missing or
                    // malformed synoptic id throws here and reaches the outer catch without an
                    // update reply.
                    var update = (JObject) request[Resources.ApiKeyUpdates];
                    var groupId = long.Parse((string) update[Resources.ApiKeySynopticID], CultureInfo.InvariantCulture);
                    DatapointGroup group = null;
                    foreach (var candidate in this.groups)
                        if (candidate.Id == groupId)
                        {
                            group = candidate;
                            break;
                        }

                    // A missing group throws, but the finally still sends the update reply and the
                    // outer catch then sends an error reply, so the client gets two replies.
                    try
                    {
                        if (group == null)
                            throw new ArgumentException(this.User.Texts[UserTextKey.HTMLWatchListNotFound]);
                        var changed = new List<DatapointItem>();
                        // Only slot 0 of each row is written. A row whose id matches no item is
                        // skipped; for a matching item, every break below leaves the item loop and
                        // moves on to the next row.
                        foreach (var token in update[Resources.ApiKeySynoptic])
                        {
                            var row = (JObject) token;
                            var itemId = long.Parse((string) row[Resources.ApiKeyDispCommandCommandType], CultureInfo.InvariantCulture);

                            foreach (var item in group.Items)
                            {
                                var binding = new DatapointBinding();
                                binding.Session = this;
                                binding.Datapoint = item;
                                if (binding.Datapoint.Id == itemId)
                                {
                                    const int index = 0;
                                    if (binding.Datapoint.Fields[index] == null)
                                        break;

                                    // The item is queued before its value is checked. When a value
                                    // is refused below, the item is still written, carrying the
                                    // value it already held.
                                    changed.Add(binding.Datapoint);

                                    var datapoint = binding.Datapoint.Datapoints[index];
                                    if (datapoint is EnumDatapoint)
                                    {
                                        var context = new EnumWriteContext();
                                        context.Binding = binding;
                                        context.Enum = (EnumDatapoint) datapoint;
                                        context.Index = context.Binding.Datapoint.Ranks[index];
                                        // Only the first element of the value array is used. A
                                        // selected id that is not one of the options leaves the
                                        // enum unchanged.
                                        var selected = (long) row[Resources.ApiKeyValue][0];
                                        var known = false;
                                        foreach (var option in context.Enum.Options)
                                            if (option.Id == selected)
                                            {
                                                known = true;
                                                break;
                                            }
                                        if (!known)
                                            break;
                                        // Momentary path: with a default, exactly two options and
                                        // a delay, only the default option is accepted. With
                                        // options 0 and 1, default 1 and Level 500, selecting 1
                                        // writes 1 now and 0 once the delay ends, while selecting
                                        // 0 is ignored.
                                        if (context.Enum.DefaultId.HasValue)
                                        {
                                            if (context.Enum.Options.Count == 2)
                                                if (context.Enum.Level.HasValue)
                                                {
                                                    if (selected != context.Enum.DefaultId.Value)
                                                        break;

                                                    // The item id is inserted into the sorted static
                                                    // list only when it is absent. BinarySearch returns
                                                    // the bitwise complement of the insertion point, so
                                                    // for [3, 9] and id 5 it returns -2, and -(-2) - 1 =
                                                    // 1 puts 5 between them. A press while the id is
                                                    // listed is dropped.
                                                    var added = false;
                                                    lock (pendingWrites)
                                                    {
                                                        var position = pendingWrites.BinarySearch(context.Binding.Datapoint.Id);
                                                        if (position < 0)
                                                        {
                                                            added = true;
                                                            pendingWrites.Insert(-position - 1, context.Binding.Datapoint.Id);
                                                        }
                                                    }
                                                    if (!added)
                                                        break;

                                                    var write = new WriteClosure();
                                                    write.Context = context;
                                                    write.Key = write.Context.Binding.Datapoint.Handles[index].ResolveTyped();
                                                    write.Update = new OpcUaNodeBase.NodeReference {attributes = write.Context.Binding.Datapoint.Fields[index]};
                                                    // other is whichever of the two options is not the
                                                    // default.
                                                    var other = (write.Context.Enum.Options[0].Id == write.Context.Enum.DefaultId.Value
                                                        ? write.Context.Enum.Options[1]
                                                        : write.Context.Enum.Options[0]).Id;
                                                    // Values is switched to the other option only
                                                    // long enough for PutValues to serialise the
                                                    // reset payload into write.Update. It is then
                                                    // set back to the pressed value, so the
                                                    // immediate write below sends the press.
                                                    write.Context.Enum.Values[write.Context.Index] = other;
                                                    write.Context.Enum.PutValues(write.Update, this.User.Texts);
                                                    write.Context.Enum.Values[write.Context.Index] = selected;
                                                    // The reset runs off the gate, so this message
                                                    // handler returns before the delay ends.
                                                    // AppEnvironment.TrackHandled takes the task.
                                                    AppEnvironment.TrackHandled(Task.Run(write.WriteAsync));
                                                    // The break skips the assignment below this block;
                                                    // Values already holds the pressed value from the
                                                    // restore above.
                                                    break;
                                                }
                                        }
                                        // Enums that are not momentary just store the selection at
                                        // the item's rank.
                                        context.Enum.Values[context.Index] = selected;
                                    }
                                    else if (datapoint is RealDatapoint)
                                    {
                                        var realDatapoint = (RealDatapoint) datapoint;
                                        var rank = binding.Datapoint.Ranks[index];
                                        // The first value is cast to double; a token that cannot
                                        // be converted throws, so the finally and the outer catch
                                        // both reply.
                                        var value = (double) row[Resources.ApiKeyValue][0];

                                        var valid = true;
                                        // NaN and infinities are refused, and the bounds are
                                        // inclusive: with Min 0 and Max 100, the value 100 is
                                        // accepted and 100.5 is refused.
                                        if (double.IsNaN(value) || double.IsInfinity(value))
                                            valid = false;
                                        else
                                        {
                                            if (realDatapoint.MinValue.HasValue)
                                                valid = valid && value >= realDatapoint.MinValue.Value;
                                            if (realDatapoint.MaxValue.HasValue)
                                                valid = valid && value <= realDatapoint.MaxValue.Value;
                                        }
                                        if (!valid)
                                            break;

                                        realDatapoint.Samples[rank] = value;
                                    }
                                    else if (datapoint is StringDatapoint)
                                    {
                                        var rank = binding.Datapoint.Ranks[index];
                                        var text = (string) row[Resources.ApiKeyValue][0];

                                        var stringDatapoint = (StringDatapoint) datapoint;
                                        // A null text, or a text longer than MaxLength, is dropped.
                                        // MaxLength is 0 unless the field carries a string length,
                                        // so in that case any non-empty text is refused.
                                        if (text == null || text.Length > stringDatapoint.MaxLength)
                                            break;

                                        stringDatapoint.Strings[rank] = text;
                                    }
                                    // The first item whose id matches ends the search, so only
                                    // that one item is updated.
                                    break;
                                }
                            }
                        }

                        // Writes are grouped per node, so each node gets one Write call with all of
                        // its changed items. The keys are compared by reference.
                        var pending = new List<SubscriptionGroup>();
                        foreach (var item in changed)
                        {
                            if (item.Fields[0] == null)
                                continue;
                            SubscriptionGroup target = null;
                            foreach (var candidate in pending)
                                if (candidate.Key == item.Nodes[0])
                                {
                                    target = candidate;
                                    break;
                                }
                            if (target == null)
                            {
                                target = new SubscriptionGroup
                                {
                                    Key = item.Nodes[0],
                                    Pending = new List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>>()
                                };
                                pending.Add(target);
                            }

                            // A fresh reference per item carries its slot 0 descriptor; the rank
                            // goes beside it as the index of the write.
                            var reference = new OpcUaNodeBase.NodeReference {attributes = item.Fields[0]};
                            // PutValues serialises the datapoint's current value into the reference
                            // before it is queued.
                            item.Datapoints[0].PutValues(reference, this.User.Texts);
                            target.Pending.Add(new KeyValuePair<OpcUaNodeBase.NodeReference, int?>(reference, item.Ranks[0]));
                        }

                        // Write is called once per distinct node. If it throws, the later nodes
                        // are not written, the update reply still goes out, and the error reply
                        // follows.
                        foreach (var target in pending)
                            target.Key.Write(target.Pending);
                    }
                    finally
                    {
                        // Echoes the client's update tag and the group id, and is sent after both
                        // success and failure.
                        var updateReply = new JObject(
                            new JProperty(Resources.ApiKeyReplyClass, Resources.Msg_ViewDatapoints),
                            new JProperty(Resources.ApiKeyWatch, this.watchId),
                            new JProperty(Resources.ApiKeyReplySubclass, Resources.Reply_Update),
                            new JProperty(Resources.ApiKeyUpdateTag, update[Resources.ApiKeyUpdateTag]),
                            new JProperty(Resources.ApiKeySynopticID, groupId.ToString(CultureInfo.InvariantCulture)));
                        this.SendReply(updateReply);
                    }
                }
            }
            catch (Exception e)
            {
                // Non-fatal errors from any branch become a generic reply with success false and
                // the message, or the exception's type name when the message is null.
                if (TaskRunner.IsFatal(e))
                    throw;
                var errorReply = new JObject(
                    new JProperty(Resources.ApiKeySuccess, false),
                    new JProperty(Resources.ApiKeyErrorDescription, e.Message ?? e.GetType().ToString()));
                this.SendReply(errorReply);
            }
        }

        /// <summary>
        /// Applies a delayed write that returns a momentary button to its default. Waits up to
        /// timeoutMs on a semaphore that is handed to AppEnvironment.AddDelay first, so that side can
        /// release it early, writes the single value, disposes the node, and finally removes the
        /// key from pendingWrites, also when the write fails. The removal assumes the key is still
        /// present. A negative BinarySearch result would make RemoveAt throw.
        /// </summary>
        private async Task DeliverAfterDelayAsync(long key, OpcUaNodeBase target, OpcUaNodeBase.NodeReference update, int? index, int timeoutMs)
        {
            try
            {
                using (target)
                {
                    // The semaphore starts empty, so WaitAsync returns false after timeoutMs
                    // unless it is released through AddDelay's side first. The write follows in
                    // either case.
                    using (var delay = new SemaphoreSlim(0))
                    {
                        AppEnvironment.AddDelay(delay);
                        await delay.WaitAsync(timeoutMs);
                        AppEnvironment.RemoveDelay(delay);
                    }
                    // The second value is written alone, with the rank as its index.
                    var updates = new List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>>();
                    updates.Add(new KeyValuePair<OpcUaNodeBase.NodeReference, int?>(update, index));
                    target.Write(updates);
                }
            }
            finally
            {
                // The lock is taken only after the write has been sent or has failed. Until then
                // the datapoint id stays in pendingWrites, and any new press of the same button is
                // ignored.
                lock (pendingWrites)
                {
                    var position = pendingWrites.BinarySearch(key);
                    pendingWrites.RemoveAt(position);
                }
            }
        }

        /// <summary>
        /// Starts the session under the gate. Unlike the message handler, it neither checks
        /// IsClosing nor catches a disposed gate.
        /// </summary>
        private async Task OnConnectionOpenAsync(string message)
        {
            await this.gate.WaitAsync();
            try
            {
                this.BeginSession(message);
            }
            finally
            {
                this.gate.Release();
            }
        }

        /// <summary>
        /// Every client message is handled while holding the gate, so message handling never
        /// overlaps with value notifications or with close. A message that gets the gate after
        /// close, or finds it disposed, is dropped as in RunExclusiveAsync.
        /// </summary>
        private async Task OnMessageAsync(string message)
        {
            try
            {
                await this.gate.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (this.IsClosing)
                return;
            try
            {
                // ProcessMessageAsync is awaited with the gate held, so the next message waits
                // even while a util request is awaiting.
                await this.ProcessMessageAsync(message);
            }
            finally
            {
                this.gate.Release();
            }
        }

        /// <summary>
        /// Close waits for any running handler or notification to finish before EndSession runs,
        /// and it is the only place in the code that sets IsClosing.
        /// </summary>
        private async Task OnCloseAsync()
        {
            await this.gate.WaitAsync();
            try
            {
                this.EndSession();
            }
            finally
            {
                this.IsClosing = true;
                // The release hands a slot to every queued waiter before Dispose, which would
                // leave them waiting forever. Their IsClosing checks make them back out.
                this.gate.Release(int.MaxValue);
                this.gate.Dispose();
            }
        }
    }
}
