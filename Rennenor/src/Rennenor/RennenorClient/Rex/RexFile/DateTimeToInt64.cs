/*
 * Packs a DateTime into 64 bits with the most significant field highest: two-digit year, month,
 * day, hour, minute and second take 8 bits each, and milliseconds the low 16 bits.
 */
using System;

namespace Rennenor.RennenorClient.Rex.RexFile
{
    class DateTimeToInt64
    {
        public static UInt64 Convert(System.DateTime dt)
        {
            string yearShort = dt.Year.ToString();
            // Keeps the third and fourth digits of the year; a year written with fewer than four
            // digits throws.
            yearShort = yearShort.Substring(2, 2);
            byte year = System.Convert.ToByte(yearShort, 10);
            byte month = (byte)dt.Month; // 1 - 12
            byte day = (byte)dt.Day; // 1 - 31
            byte hour = (byte)dt.Hour; // 0 - 23
            byte minute = (byte)dt.Minute; // 0 - 59
            byte second = (byte)dt.Second; // 0 - 59
            UInt16 millisecond = (UInt16)dt.Millisecond; // 0 - 999
            UInt64 retVal = 0;
            retVal |= (UInt64)year;
            retVal <<= 8;
            retVal |= (UInt64)month;
            retVal <<= 8;
            retVal |= (UInt64)day;
            retVal <<= 8;
            retVal |= (UInt64)hour;
            retVal <<= 8;
            retVal |= (UInt64)minute;
            retVal <<= 8;
            retVal |= (UInt64)second;
            retVal <<= 16;
            // For example 250 milliseconds sets the low 16 bits to 0x00FA.
            retVal |= millisecond;

            return retVal;
        }
    }
}
