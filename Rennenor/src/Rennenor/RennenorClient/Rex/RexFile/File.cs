/*
 * Models one file record of an archive: a name kept as a string and as a zero-padded 1024-byte
 * UTF-8 buffer, the parent directory index, compression type, data offset, size, 16-byte MD5 hash
 * and packed modification time. The stream constructor reads the fields in the order ToByteArr
 * writes them, giving a fixed 1105-byte record, and CompareTo orders records by name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Rennenor.RennenorClient.Rex.RexFile
{
    class File : IComparable
    {
        const int numReservedBytes = 32;
        const int nameArrLength = 1024;
        public UInt64 indexParentDir;
        public byte compressionType;
        public UInt64 offsetFileStart;
        public UInt64 fileSize;
        public byte[] md5hash;
        public UInt64 lastModDT;

        // variables not contained in the binary
        public string dir;

        public int CompareTo(Object rhs)
        {
            if (rhs is File)
            {
                return this.Name.CompareTo(((File)rhs).Name);
            }
            else if (rhs is string)
            {
                // Comparing against a string lets a sorted list of files be binary-searched by
                // name.
                return this.Name.CompareTo(rhs);
            }
            else
            {
                throw new ArgumentException("object is not of type File or string");
            }
        }

        private string nameStr = "";
        private byte[] name = new byte[nameArrLength];

        /// <summary>
        /// Defaults give an empty name and a zeroed 16-byte hash, so ToByteArr works without
        /// further setup.
        /// </summary>
        public File()
        {
            Name = "";
            indexParentDir = 0;
            compressionType = 0;
            offsetFileStart = 0;
            fileSize = 0;
            md5hash = new byte[16];
            lastModDT = 0;
        }

        public File(FileStream fs)
        {
            Name = FileStreamHelper.ReadUTF8String(fs, 512);
            indexParentDir = FileStreamHelper.ReadUInt64(fs);
            // ReadByte returns -1 at end of stream, which this cast turns into 255.
            compressionType = (byte)fs.ReadByte();
            offsetFileStart = FileStreamHelper.ReadUInt64(fs);
            fileSize = FileStreamHelper.ReadUInt64(fs);
            md5hash = new byte[16];
            fs.Read(md5hash, 0, 16);
            lastModDT = FileStreamHelper.ReadUInt64(fs);
            // Skipping the reserved bytes leaves the stream at the next record.
            for (int i = 0; i < numReservedBytes; ++i)
            {
                fs.ReadByte();
            }
        }

        public int GetByteLength()
        {
            // 1024 + 8 + 1 + 8 + 8 + 16 + 8 + 32 = 1105 bytes, whatever the name's length.
            return 1105;
        }

        public byte[] ToByteArr()
        {
            /*
             *  byte[1024] name
             *  UInt64 indexParentDir
             *  byte   compressionType
             *  UInt64 offsetFileStart
             *  UInt64 fileSize
             *  byte[16] md5hash
             *  UInt64 lastModDT
             *  byte[32] unused
             *
             */
            byte[] arr = new byte[GetByteLength()];
            int counter = 0;
            Basic.AddToByteArr(arr, name, ref counter);
            Basic.AddToByteArr(arr, BitConverter.GetBytes(indexParentDir), ref counter);
            Basic.AddToByteArr(arr, new byte[1] { compressionType }, ref counter);
            Basic.AddToByteArr(arr, BitConverter.GetBytes(offsetFileStart), ref counter);
            Basic.AddToByteArr(arr, BitConverter.GetBytes(fileSize), ref counter);
            // md5hash must hold exactly 16 bytes to fill its slot in the record.
            Basic.AddToByteArr(arr, md5hash, ref counter);
            Basic.AddToByteArr(arr, BitConverter.GetBytes(lastModDT), ref counter);

            for (int i = 0; i < numReservedBytes; ++i)
            {
                arr[counter++] = 0;
            }

            return arr;
        }

        public string Name
        {
            get { return nameStr; }
            set
            {
                nameStr = value;
                int i;
                for (i = 0; i < nameArrLength; ++i)
                {
                    name[i] = 0;
                }
                UTF8Encoding e = new UTF8Encoding();
                byte[] nameBytes = e.GetBytes(nameStr);
                // Throws if the name encodes to more than 1024 bytes; shorter names keep the zero
                // padding from the loop above.
                nameBytes.CopyTo(name, 0);
            }
        }
    }
}
