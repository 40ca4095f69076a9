/*
 * Converts between non-negative integers and BCD-style values packed into a ulong, where each
 * digit takes a fixed-width field whose width depends on the packed flag. Encoding stores the
 * lowest digit in the lowest field and shifts each later digit one field higher; decoding reverses
 * this with a growing place factor.
 */
using System;
using App.Core;

namespace TelneRex.Code.Utils
{
    public class BcdConverter
    {
        public BcdConverter()
        {
        }

        public static ulong ConvertIntegerToBcd(long integer, int bcdBits, bool packed = true)
        {
            int digitBits = packed ? EmbeddedResources.GetFlag(1980) : EmbeddedResources.GetFlag(1976);
            // bcdBits must lie within fixed bounds and be a whole number of digit fields, or an
            // ArgumentException with no message is thrown.
            if (bcdBits < EmbeddedResources.GetFlag(1984) || bcdBits > EmbeddedResources.GetFlag(1988) || bcdBits % digitBits != 0)
            {
                throw new ArgumentException();
            }
            long limit = EmbeddedResources.GetFlag(1992);
            // Scales limit once per digit field that fits in bcdBits, so any integer needing more
            // fields is rejected below.
            for (int digit = EmbeddedResources.GetFlag(1996); digit < bcdBits / digitBits; digit += EmbeddedResources.GetFlag(2004))
            {
                limit *= EmbeddedResources.GetFlag(2000);
            }
            if (integer < EmbeddedResources.GetFlag(2008) || integer >= limit)
            {
                throw new ArgumentOutOfRangeException(EmbeddedResources2.GetString2(31327));
            }
            ulong result = (ulong)EmbeddedResources.GetFlag(2012);
            int position = EmbeddedResources.GetFlag(2016);
            // The loop ends when integer is used up, so higher fields stay zero and an input of
            // zero returns the initial result.
            while (integer > EmbeddedResources.GetFlag(2036))
            {
                ulong digitValue = (ulong)(integer % EmbeddedResources.GetFlag(2020));
                integer /= EmbeddedResources.GetFlag(2024);
                result |= digitValue << (position * digitBits);
                position += EmbeddedResources.GetFlag(2032);
            }
            return result;
        }

        public static long ConvertBcdToInteger(ulong bcd, int bcdBits, bool packed = true)
        {
            int digitBits = packed ? EmbeddedResources.GetFlag(2044) : EmbeddedResources.GetFlag(2040);
            if (bcdBits < EmbeddedResources.GetFlag(2048) || bcdBits > EmbeddedResources.GetFlag(2052) || bcdBits % digitBits != 0)
            {
                throw new ArgumentException();
            }
            // Rejects any set bit above the first bcdBits bits, but only checks this when bcdBits
            // is below a fixed bound.
            if (bcdBits < EmbeddedResources.GetFlag(2056) && bcd >> bcdBits != 0ul)
            {
                throw new ArgumentOutOfRangeException();
            }
            long result = EmbeddedResources.GetFlag(2064);
            long factor = EmbeddedResources.GetFlag(2068);
            while (bcd > (ulong)EmbeddedResources.GetFlag(2096))
            {
                int digit = (int)(bcd & (uint)((EmbeddedResources.GetFlag(2072) << digitBits) - EmbeddedResources.GetFlag(2080)));
                bcd = bcd >> digitBits;
                // A field value at or above the digit limit is not a valid digit and throws.
                if (digit >= EmbeddedResources.GetFlag(2088))
                {
                    throw new ArgumentException();
                }
                result += digit * factor;
                factor *= EmbeddedResources.GetFlag(2092);
            }
            return result;
        }
    }
}
