using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Core.Properties;
using Newtonsoft.Json.Linq;

namespace App.Core
{
    internal partial class PlcMessages
    {
        /// <summary>
        /// The user edited messages: the last seen index is forgotten, so the next request starts
        /// over.
        /// </summary>
        internal void ForgetLastSeen()
        {
            // With lastSeen at 0, the next request's Config is applied unless its FbeDataIndex is
            // itself 0.
            this.lastSeen = 0;
        }

        /// <summary>
        /// A Util request for the Processor row of its "Processor" ID: its "Config" (FbeDataIndex
        /// and Commands) is applied unless that index was the last one seen, then the reply gives
        /// the PLC's name, the applied index and the values of the row's datapoints by ID, once
        /// each has one.
        /// </summary>
        internal Task HandleUtilRequest( JObject request )
        {
            // Start runs MoveNext at once on this thread until the first await that has not
            // completed. State -1 marks the machine as running. The task completes once every
            // datapoint of the row has a value, or it faults with the exception that stopped it.
            var stateMachine = new RequestStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, Request = request, State = -1 };
            stateMachine.Builder.Start( ref stateMachine );
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// The commands name SlaveVar rows by ID, each with the values to write to its datapoint.
        /// </summary>
        private async Task ApplyCommandsAsync( JObject commands )
        {
            // One connection and one command serve all the commands. The pID parameter is added
            // and cleared again for each item.
            using ( DbConnection connection = DatabaseSettings.CreateConnection() )
            {
                await connection.OpenAsync();
                using ( DbCommand command = connection.CreateCommand() )
                    foreach ( JProperty item in commands.Properties() )
                    {
                        var reference = new OpcUaNodeBase.NodeReference();
                        // Each value must be a JValue, so a nested array or object throws
                        // InvalidCastException.
                        reference.value.data = item.Value.Select( value => ( (JValue)value ).Value ).ToArray();
                        // The property name is the SlaveVar ID, parsed as an invariant integer. A
                        // name such as "12a" throws FormatException.
                        DatabaseSettings.AddParameter( command, "pID", long.Parse( item.Name, CultureInfo.InvariantCulture ) );
                        command.CommandText = "select * from SlaveVar where ID = :pID";
                        using ( DbDataReader reader = command.ExecuteReader() )
                        {
                            reader.Read();
                            reference.attributes = DatapointSession.GetSlaveVarDescription( reader, "Processor" );
                        }
                        // The processor is the one that owns that SlaveVar, found with the same
                        // pID.
                        command.CommandText = "select * from Processor where ID = (select Device_ID from SlaveVar where ID = :pID)";
                        using ( DbDataReader reader = command.ExecuteReader() )
                        {
                            reader.Read();
                            // The processor is resolved for one write per command and disposed
                            // right after it.
                            using ( OpcUaNodeBase processor = DatapointSession.GetProcessorDescription( reader, "Processor" ).ResolveTyped() )
                                processor.Write( new List<KeyValuePair<OpcUaNodeBase.NodeReference, int?>> { new KeyValuePair<OpcUaNodeBase.NodeReference, int?>( reference, null ) } );
                        }
                        // Cleared so that each item starts with only its own pID.
                        command.Parameters.Clear();
                    }
            }
        }

        private Task ApplyConfig( JObject payload )
        {
            var stateMachine = new ConfigApplyStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, Payload = payload, State = -1 };
            stateMachine.Builder.Start( ref stateMachine );
            return stateMachine.Builder.Task;
        }

        private static Task SyncDevices( DeviceSyncState owner, List<OpcUaNodeBase.NodeReference> source )
        {
            // The owner is the request's sync state. Source holds the references the subscription
            // reports as changed.
            var stateMachine = new DeviceSyncState.SyncDevicesStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = owner, Source = source, State = -1 };
            stateMachine.Builder.Start( ref stateMachine );
            return stateMachine.Builder.Task;
        }

        private partial struct RequestStateMachine
        {
            void IAsyncStateMachine.MoveNext()
            {
                // States: -1 is running or not started, 0 awaits ApplyConfig, 1 awaits the name, 2
                // awaits the gate, and -2 is finished.
                int num = this.State;
                PlcMessages owner = this.Owner;
                try {
                    TaskAwaiter awaiter;
                    TaskAwaiter<string> awaiter2;
                    switch ( num ) {
                        case 0:
                            awaiter = this.voidAwaiter;
                            // The stored awaiter is cleared so the machine keeps no reference to a
                            // finished task.
                            this.voidAwaiter = default( TaskAwaiter );
                            this.State = num = -1;
                            goto ConfigApplied;
                        case 1:
                            awaiter2 = this.stringAwaiter;
                            this.stringAwaiter = default( TaskAwaiter<string> );
                            this.State = num = -1;
                            goto NameRead;
                        case 2:
                            awaiter = this.voidAwaiter;
                            this.voidAwaiter = default( TaskAwaiter );
                            this.State = num = -1;
                            goto ValueReceived;
                    }
                    // The reply starts with its class. Name, index and values are added in that
                    // order.
                    this.Response = new JObject( new JProperty( Resources.ApiKeyReplyClass, Resources.Msg_Util_Base ) );
                    // A request without "Config" gives null here, which skips the config step.
                    this.config = (JObject)this.Request[ "Config" ];
                    // The gate starts at zero, so every WaitAsync below waits for one Release.
                    this.deviceLock = new DeviceLockState { Gate = new SemaphoreSlim( 0 ), Devices = new DeviceList { Entries = new List<OpcUaNodeBase.NodeReference>() } };
                    // Ready stays unset until the entries without a value have been counted.
                    this.syncState = new DeviceSyncState { Ready = new ManualResetEventSlim(), Lock = this.deviceLock };
                    using ( DbConnection connection = DatabaseSettings.CreateConnection() ) {
                        connection.Open();
                        using ( DbCommand command = connection.CreateCommand() ) {
                            command.CommandText = "select * from Processor where ID = :pID";
                            // "Processor" must be present and numeric. The same pID serves both
                            // queries below.
                            DatabaseSettings.AddParameter( command, "pID", (long)this.Request[ "Processor" ] );
                            using ( DbDataReader reader = command.ExecuteReader() ) {
                                reader.Read();
                                this.client = DatapointSession.GetProcessorDescription( reader, "Processor" ).ResolveTyped();
                            }
                            command.CommandText = "select * from SlaveVar where Device_ID = :pID";
                            using ( DbDataReader reader = command.ExecuteReader() )
                                while ( reader.Read() )
                                    this.deviceLock.Devices.Entries.Add( new OpcUaNodeBase.NodeReference { attributes = DatapointSession.GetSlaveVarDescription( reader, "Processor" ) } );
                        }
                    }
                    // An index seen last time is a resent request, whose commands were applied.
                    if ( this.config == null || (long)this.config[ "FbeDataIndex" ] == owner.lastSeen )
                        goto ReadName;
                    // lastSeen is read for the reply only after this step. The reply shows the
                    // index as it stands once the config was applied or skipped.
                    awaiter = owner.ApplyConfig( this.config ).GetAwaiter();
                    if ( !awaiter.IsCompleted ) {
                        this.State = 0;
                        this.voidAwaiter = awaiter;
                        this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PlcMessages.RequestStateMachine>( ref awaiter, ref this );
                        return;
                    }
                ConfigApplied:
                    awaiter.GetResult();
                ReadName:
                    awaiter2 = this.client.ReadNameAsync().GetAwaiter();
                    if ( !awaiter2.IsCompleted ) {
                        this.State = 1;
                        this.stringAwaiter = awaiter2;
                        this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, PlcMessages.RequestStateMachine>( ref awaiter2, ref this );
                        return;
                    }
                NameRead:
                    this.Response.Add( Resources.ApiKeyName, awaiter2.GetResult() );
                    this.Response.Add( "FbeDataIndex", owner.lastSeen );
                    DeviceSyncState sync = this.syncState;
                    // The state goes through a local because a lambda inside a struct cannot
                    // capture this.
                    this.context = new OpcUaNodeBase.ValueSubscription { sourceNodes = this.deviceLock.Devices.Entries, onChange = source => SyncDevices( sync, source ) };
                    this.client.Subscribe( this.context );
                    // The entries still without a value are counted before any merge may run;
                    // each one's first value releases the gate once.
                    this.resumeState = this.deviceLock.Devices.Entries.Count( entry => !entry.State.HasValue );
                    this.syncState.Ready.Set();
                WaitValue:
                    if ( this.resumeState == 0 )
                        goto Done;
                    awaiter = this.deviceLock.Gate.WaitAsync().GetAwaiter();
                    if ( !awaiter.IsCompleted ) {
                        this.State = 2;
                        this.voidAwaiter = awaiter;
                        this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PlcMessages.RequestStateMachine>( ref awaiter, ref this );
                        return;
                    }
                ValueReceived:
                    awaiter.GetResult();
                    // Each Release accounts for one entry. With 2 entries lacking values, the loop
                    // waits twice.
                    this.resumeState--;
                    goto WaitValue;
                Done:
                    this.context.onChange = null;
                    // Values are keyed by node ID in invariant culture, and each is an array of
                    // the reference's data.
                    this.Response.Add( Resources.ApiKeyValue, new JObject( this.deviceLock.Devices.Entries.Select( entry => new JProperty( entry.attributes.nodeId.ToString( CultureInfo.InvariantCulture ), new JArray( entry.value.data ) ) ) ) );
                    // The reply is sent before the processor is released.
                    owner.session.SendReply( this.Response );
                    this.client.Dispose();
                } catch ( Exception exception ) {
                    // The subscription is detached and the processor released on a fault too.
                    if ( this.context != null )
                        this.context.onChange = null;
                    this.client?.Dispose();
                    // -2 marks the machine as finished, so it is never resumed.
                    this.State = -2;
                    this.Builder.SetException( exception );
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }
        }
    }

    internal class SmallKeyBlock
    {
    }

    internal class af
    {
    }
}
