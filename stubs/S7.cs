// Stand-in for the S7 PLC library (IPS7Lnk.Advanced). A PLC is a device that these machines lack,
// so this is a plain stand-in: the enums and PlcAddress the project names, and an in-memory data
// area per PLC host that PlcConnection reads and writes.
using System;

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
        public PlcAddress(int dataBlock, int byteOffset)
        {
            DataBlock = dataBlock;
            ByteOffset = byteOffset;
        }

        public int DataBlock { get; }

        public int ByteOffset { get; }

        public int CompareTo(PlcAddress other)
        {
            int result = DataBlock.CompareTo(other.DataBlock);
            return result != 0 ? result : ByteOffset.CompareTo(other.ByteOffset);
        }
    }
}
