/*
 * Reads fixed-size fields from an archive stream, advancing its position by each field's size.
 * Integers are decoded with BitConverter in the machine's byte order, the same order
 * BitConverter.GetBytes uses when the records are written by ToByteArr.
 */
using System;
using System.Text;
using System.IO;
using Rennenor.RennenorClient.SlashXML.StringUtility;

namespace Rennenor.RennenorClient.Rex
{
    class FileStreamHelper
    {
        public static Int64 ReadInt64(FileStream fs)
        {
            byte[] temp = new byte[8];
            fs.Read(temp, 0, 8);
            return BitConverter.ToInt64(temp, 0);
        }

        public static UInt64 ReadUInt64(FileStream fs)
        {
            byte[] temp = new byte[8];
            fs.Read(temp, 0, 8);
            return BitConverter.ToUInt64(temp, 0);
        }

        public static Int32 ReadInt32(FileStream fs)
        {
            byte[] temp = new byte[4];
            fs.Read(temp, 0, 4);
            return BitConverter.ToInt32(temp, 0);
        }

        public static UInt32 ReadUInt32(FileStream fs)
        {
            byte[] temp = new byte[4];
            fs.Read(temp, 0, 4);
            return BitConverter.ToUInt32(temp, 0);
        }

        public static string ReadUTF8String(FileStream fs, int length)
        {
            // length counts pairs of bytes, so 512 reads a 1024-byte field, the size of the name
            // and path buffers.
            byte[] name = new byte[length * 2];
            fs.Read(name, 0, length * 2);
            UTF8Encoding e = new UTF8Encoding();
            // The full byte count is decoded as UTF-8, including any zero padding.
            string retVal = e.GetString(name, 0, length * 2);
            retVal = Basic.CharArrToString(retVal.ToCharArray());
            return retVal;
        }
    }
}
