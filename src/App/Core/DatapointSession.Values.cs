using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using App.Core.Properties;
using IPS7Lnk.Advanced;
using Newtonsoft.Json.Linq;

namespace App.Core
{
    internal partial class DatapointSession
    {
        internal static INamedEntity<OpcUaNodeBase> GetProcessorDescription(DbDataReader reader, string table)
        {
            return ReadProcessor(reader, "", "");
        }

        internal static OpcUaNodeBase.VariableDescriptor GetSlaveVarDescription(DbDataReader reader, string table)
        {
            return ReadVariable(reader, "ID", "Sign", "");
        }

        private INamedEntity<OpcUaNodeBase> ReadItemProcessor(DbDataReader reader, string num)
        {
            return ReadProcessor(reader, "DPS", num);
        }

        private OpcUaNodeBase.VariableDescriptor ReadItemVariable(DbDataReader reader, string num)
        {
            return ReadVariable(reader, "DatapointID", "DPName", num);
        }

        /// <summary>
        /// A Processor row's connection settings, from the columns named prefix + column + num.
        /// </summary>
        private static PlcDevice ReadProcessor(DbDataReader reader, string prefix, string num)
        {
            return new PlcDevice
            {
                ID = reader.GetInt64(reader.GetOrdinal(prefix + "ID" + num)),
                Name = reader.GetString(reader.GetOrdinal(prefix + "Name" + num)),
                ipAddress = reader[prefix + "Hostname" + num] as string,
                rack = reader.GetInt32(reader.GetOrdinal(prefix + "Rack" + num)),
                slot = reader.GetInt32(reader.GetOrdinal(prefix + "Slot" + num)),
                deviceType = (SiemensDeviceType)reader.GetInt32(reader.GetOrdinal(prefix + "DeviceType" + num)),
                connectionType = (PlcDeviceConnectionType)reader.GetInt32(reader.GetOrdinal(prefix + "ConnectionType" + num))
            };
        }

        /// <summary>
        /// A SlaveVar row's datapoint: its address, DPLength its array length, DPStringLength its
        /// string length and its refresh interval.
        /// </summary>
        private static OpcUaNodeBase.VariableDescriptor ReadVariable(DbDataReader reader, string id, string name, string num)
        {
            var length = reader.GetInt32(reader.GetOrdinal("DPLength" + num));
            return new OpcUaNodeBase.VariableDescriptor
            {
                nodeId = reader.GetInt64(reader.GetOrdinal(id + num)),
                displayName = reader.GetString(reader.GetOrdinal(name + num)),
                address = reader["DPAddress" + num] as string,
                dataType = (OpcUaNodeBase.RawType)reader.GetInt32(reader.GetOrdinal("DPRawType" + num)),
                arrayLength = length,
                isArray = length > 1,
                stringLength = reader.IsDBNull(reader.GetOrdinal("DPStringLength" + num)) ? (int?)null : reader.GetInt32(reader.GetOrdinal("DPStringLength" + num)),
                encoding = (OpcUaNodeBase.IntegerEncoding)reader.GetInt32(reader.GetOrdinal("DPIntegerEncoding" + num)),
                refreshInterval = reader.IsDBNull(reader.GetOrdinal("RefreshIntervalMilliseconds" + num)) ? ServerConfiguration.DefaultPollInterval : reader.GetInt32(reader.GetOrdinal("RefreshIntervalMilliseconds" + num)),
                isReadOnly = reader.GetBoolean(reader.GetOrdinal("ReadOnly" + num)),
                isReadable = reader.GetBoolean(reader.GetOrdinal("IsActive" + num))
            };
        }

        /// <summary>
        /// The value at rank of a datapoint's values, as the one-element array that clients send
        /// back in an update; null while no value was read.
        /// </summary>
        internal static object ValueAt(object values, int rank)
        {
            if (values == null)
                return null;
            return new JArray(((Array) values).GetValue(rank));
        }

        /// <summary>
        /// A datapoint's value for a reply, chosen as the Subscribe reply chooses it.
        /// </summary>
        private object ValueOf(DatapointItem item, int j)
        {
            var datapoint = item.Datapoints[j];
            object values;
            if (datapoint is StringDatapoint)
                values = ((StringDatapoint) datapoint).Strings;
            else if (datapoint is EnumDatapoint)
                values = ((EnumDatapoint) datapoint).Values;
            else if (j == 1)
                values = ((RealDatapoint) datapoint).FormatSamples(this.User.UserCulture);
            else if (j == 0 && datapoint.Category == 2)
                values = ((RealDatapoint) datapoint).FormatSamples(CultureInfo.InvariantCulture);
            else
                values = ((RealDatapoint) datapoint).Samples;
            return ValueAt(values, item.Ranks[j]);
        }

        public abstract partial class DatapointBase
        {
            /// <summary>
            /// Takes the reference's values as the datapoint's own: samples, option ids or texts.
            /// A reference without a value leaves them as they are.
            /// </summary>
            internal void TakeValues(OpcUaNodeBase.NodeReference reference, UserTexts strings)
            {
                var data = reference.value.data;
                if (data == null)
                    return;
                if (this is RealDatapoint)
                    ((RealDatapoint) this).Samples = Values<double>(data);
                else if (this is EnumDatapoint)
                    ((EnumDatapoint) this).Values = Values<long>(data);
                else
                    ((StringDatapoint) this).Strings = Values<string>(data);
            }

            /// <summary>
            /// Puts a copy of the datapoint's values into the reference, so later changes to the
            /// datapoint do not reach it.
            /// </summary>
            internal void PutValues(OpcUaNodeBase.NodeReference reference, UserTexts strings)
            {
                Array values;
                if (this is RealDatapoint)
                    values = ((RealDatapoint) this).Samples;
                else if (this is EnumDatapoint)
                    values = ((EnumDatapoint) this).Values;
                else
                    values = ((StringDatapoint) this).Strings;
                reference.value.data = (Array) values.Clone();
            }

            private static T[] Values<T>(Array data)
            {
                var values = new T[data.Length];
                for (var i = 0; i < values.Length; ++i)
                    values[i] = (T) Convert.ChangeType(data.GetValue(i), typeof(T), CultureInfo.InvariantCulture);
                return values;
            }
        }

        public partial class RealDatapoint
        {
            /// <summary>
            /// The samples as texts in the culture, formatted with Format. They are scaled by Gain
            /// and Offset unless the datapoint has no display parameters (Offset double.MaxValue,
            /// Gain double.MinValue).
            /// </summary>
            internal object FormatSamples(CultureInfo culture)
            {
                if (this.Samples == null)
                    return null;
                var scaled = this.Offset != double.MaxValue || this.Gain != double.MinValue;
                return this.Samples.Select(sample => (scaled ? sample * this.Gain + this.Offset : sample).ToString(this.Format, culture)).ToArray();
            }
        }

        public partial class DatapointItem
        {
            /// <summary>
            /// The datapoint types of the row's three columns, null for an empty column.
            /// </summary>
            internal object DatapointTypes()
            {
                return new JArray(this.Datapoints.Select(datapoint => datapoint == null ? null : (object) datapoint.Id));
            }
        }

        private sealed partial class NotifyClosure
        {
            /// <summary>
            /// The changed values reach the datapoints of the view that read them from this node;
            /// each row with a change is sent with all its values, chosen as in the Subscribe
            /// reply.
            /// </summary>
            public void NotifyChanges()
            {
                var session = this.Context.Session;
                if (session.groups == null)
                    return;
                var rows = new JArray();
                foreach (var group in session.groups)
                    foreach (var item in group.Items)
                    {
                        var changed = false;
                        for (var i = 0; i < item.Datapoints.Length; ++i)
                            if (item.Datapoints[i] != null && item.Nodes[i] == this.Context.Key)
                                foreach (var reference in this.Updates)
                                    if (reference.attributes.nodeId == item.Fields[i].nodeId)
                                    {
                                        item.Datapoints[i].TakeValues(reference, session.User.Texts);
                                        changed = true;
                                    }
                        if (!changed)
                            continue;
                        var values = new JArray();
                        for (var j = 0; j < item.Datapoints.Length; ++j)
                            values.Add(item.Datapoints[j] == null ? null : new JObject(new JProperty(Resources.ApiKeyValue, session.ValueOf(item, j))));
                        rows.Add(new JObject(
                            new JProperty(Resources.ApiKeyDispCommandCommandType, item.Id.ToString(CultureInfo.InvariantCulture)),
                            new JProperty(Resources.ApiKeySynopticRow, values)));
                    }
                if (rows.Count > 0)
                    session.SendReply(new JObject(
                        new JProperty(Resources.ApiKeyReplyClass, Resources.Msg_ViewDatapoints),
                        new JProperty(Resources.ApiKeyReplySubclass, Resources.Reply_Update),
                        new JProperty(Resources.ApiKeyWatch, session.watchId),
                        new JProperty(Resources.ApiKeySynoptic, rows)));
            }
        }
    }

    internal static class Marker
    {
        /// <summary>
        /// The linear scaling of a raw value to its display value, offset + gain * raw: raw 0 to
        /// rangeFullStop spans lowLimit to highLimit, and scaleFactor multiplies the result.
        /// </summary>
        internal static void Compute(double lowLimit, double highLimit, double rangeFullStop, double scaleFactor, out double offset, out double gain)
        {
            gain = (highLimit - lowLimit) / rangeFullStop * scaleFactor;
            offset = lowLimit * scaleFactor;
        }
    }
}
