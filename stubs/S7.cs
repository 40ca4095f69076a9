// Stand-in for the S7 PLC library (IPS7Lnk.Advanced). A PLC is a device that these machines lack,
// so this is a plain stand-in: the enums and PlcAddress the project names, and an in-memory data
// area per PLC host that PlcConnection reads and writes.
using System;
using System.Collections.Generic;

namespace IPS7Lnk.Advanced
{
    internal enum SiemensDeviceType
    {
        Automatic = 0,
        S7300_400 = 1,
        S71200 = 2,
        S71500 = 3,
    }

    internal enum PlcDeviceConnectionType
    {
        PG = 1,
        OP = 2,
        S7Basic = 3,
    }

    internal struct PlcAddress : IComparable<PlcAddress>
    {
        public int DataBlock { get; }

        public int ByteOffset { get; }

        public int CompareTo(PlcAddress other)
        {
            int result = DataBlock.CompareTo(other.DataBlock);
            return result != 0 ? result : ByteOffset.CompareTo(other.ByteOffset);
        }
    }

    // The data area of one PLC, found by its host: values by address. An address never written
    // holds nothing; Read and Write copy, so no caller shares the stored values.
    internal class PlcDataArea
    {
        private static readonly Dictionary<string, PlcDataArea> areas = new Dictionary<string, PlcDataArea>();

        private readonly Dictionary<string, Array> values = new Dictionary<string, Array>();

        public static PlcDataArea Of(string host)
        {
            lock (areas)
            {
                PlcDataArea area;
                if (!areas.TryGetValue(host, out area))
                    areas.Add(host, area = new PlcDataArea());
                return area;
            }
        }

        public Array Read(string address)
        {
            lock (values)
            {
                Array data;
                return values.TryGetValue(address, out data) ? (Array)data.Clone() : null;
            }
        }

        public void Write(string address, Array data)
        {
            lock (values)
                values[address] = (Array)data.Clone();
        }
    }
}
