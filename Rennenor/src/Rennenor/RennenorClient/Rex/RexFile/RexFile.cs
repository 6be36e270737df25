/*
 * Defines the fixed-layout archive header and a name-sorted file index entry. A new Header
 * describes an empty archive: version 2.1, zero counts and zero offsets, plus a 4096-byte reserved
 * block. GetByteLength reports its serialized size from the field widths. FileIndex pairs an index
 * with a filename, and compares by name either to another FileIndex or to a plain string.
 */
using System;
using Rennenor.RennenorClient.SlashXML;
using Rennenor.RennenorClient.SlashXML.StringTreeUtility;
using Rennenor.RennenorClient.Rex;

namespace Rennenor.RennenorClient.Rex.RexFile
{
    public class Header
    {
        public UInt32 magicNum;

        public UInt64 majorVersion;
        public UInt64 minorVersion;
        
        public UInt64 numFiles;
        public UInt64 numDirs;

        public UInt64 offsetDirList;
        public UInt64 offsetFileList;
        public UInt64 offsetFileData;

        public byte[] reserved;

        public Header()
        {
            magicNum = 0x72657831;

            majorVersion = 2;
            minorVersion = 1;

            numFiles = 0;
            numDirs = 0;

            offsetDirList = 0;
            offsetFileList = 0;
            offsetFileData = 0;

            reserved = new byte[4096];
        }

        public static UInt64 GetByteLength()
        {
            // 4 bytes for the UInt32 magic number, seven 8-byte UInt64 fields and 4096 reserved
            // bytes, 4156 in total. This must be updated if a field is added or resized.
            return (4 + 3*8 + 4*8 + 4096);
        }
    }

    public class FileIndex : IComparable
    {
        public Int64 index;
        public string filename;

        public FileIndex(Int64 _index, string _filename)
        {
            index = _index;
            filename = _filename;
        }

        /// <summary>
        /// Accepting a bare string lets a name be used directly as the key when this entry is
        /// compared, as in a search of a sorted list.
        /// </summary>
        public int CompareTo(object rhs)
        {
            if (rhs is FileIndex)
            {
                return filename.CompareTo(((FileIndex)rhs).filename);
            }
            else if (rhs is string)
            {
                return filename.CompareTo((string)rhs);
            }
            else
            {
                throw new ArgumentException("object is not of type FileIndex or string");
            }
        }
    }
}
