/*
 * Models one directory record of an archive: a path held both as a string and as a zero-padded
 * 1024-byte UTF-8 buffer, a file count, and a list of FileIndex entries pointing into the
 * archive's file list. The stream constructor parses a record, checking counts and indices against
 * the stream and the given file list, and ToByteArr writes the same layout back. Name lookups use
 * binary search, so they depend on the list being sorted.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Rennenor.RennenorClient.Rex.RexFile
{
    public class Directory : IComparable
    {
        string pathStr = "";
        byte[] path = new byte[pathArrLength];
        public UInt64 numFiles;
        private ArrayList fileIndexList = new ArrayList();

        const int numReservedBytes = 32;
        const int pathArrLength = 1024;

        public Directory()
        {
            Path = "";
            numFiles = 0;
        }

        public Directory(FileStream fs, ArrayList fileList)
        {
            Path = FileStreamHelper.ReadUTF8String(fs, 512);
            numFiles = FileStreamHelper.ReadUInt64(fs);
            // Each listed file needs 8 index bytes, so a count above the remaining bytes divided
            // by 8 is rejected before looping; e.g. 40 bytes left allows at most 5.
            long remainingBytes = Math.Max(0, fs.Length - fs.Position);
            if (numFiles > (UInt64)(remainingBytes / 8))
            {
                throw new InvalidDataException("Directory entry lists more files than the archive contains.");
            }
            for (long i = 0; i < (long)numFiles; ++i)
            {
                Int64 indexInFileList = FileStreamHelper.ReadInt64(fs);
                if (indexInFileList < 0 || indexInFileList >= fileList.Count)
                {
                    throw new InvalidDataException("Directory entry refers to a file index outside the file list.");
                }
                // Entries of fileList must be File objects; the FileIndex takes the name of the
                // file at that index.
                FileIndex fileIndex = new FileIndex(indexInFileList, ((File)fileList[(int)indexInFileList]).Name);
                fileIndexList.Add(fileIndex);
            }
            // Skipping the 32 reserved bytes leaves the stream at the next record. Index entries
            // stay in stream order here, so ReSortFileIndex must run before name lookups.
            for (int i = 0; i < numReservedBytes; ++i)
            {
                fs.ReadByte();
            }
        }

        public string Path
        {
            get { return pathStr; }
            set
            {
                pathStr = value;
                int i;
                for (i = 0; i < pathArrLength; ++i)
                {
                    path[i] = 0;
                }
                UTF8Encoding e = new UTF8Encoding();
                byte[] pathBytes = e.GetBytes(pathStr);
                // Throws if the UTF-8 encoding exceeds 1024 bytes; shorter paths keep the zero
                // padding from the loop above.
                pathBytes.CopyTo(path, 0);
            }
        }

        public int GetByteLength()
        {
            // 1032 is the 1024-byte path plus the 8-byte count; e.g. three indices give 1032 + 24
            // + 32 = 1088 bytes.
            return 1032 + fileIndexList.Count * 8 + numReservedBytes;
        }


        public byte[] ToByteArr()
        {
            /*
             *  byte[1024] path
             *  UInt64 numFiles
             *  UInt64 * numFiles listOfIndices
             *  byte[32] unused;
             *
             */
            byte[] arr = new byte[GetByteLength()];
            int counter = 0;
            Basic.AddToByteArr(arr, path, ref counter);

            // numFiles is written as stored, not taken from fileIndexList.Count; AddFileIndex
            // leaves it unchanged while RemoveFile decrements it.
            byte[] numFilesBytes = BitConverter.GetBytes(numFiles);
            for (int i = 0; i < 8; ++i)
            {
                arr[counter++] = numFilesBytes[i];
            }

            for (int i = 0; i < fileIndexList.Count; ++i)
            {
                byte[] fileIndexBytes = BitConverter.GetBytes(GetFileIndex(i).index);
                for (int j = 0; j < 8; ++j)
                {
                    arr[counter++] = fileIndexBytes[j];
                }
            }

            for (int i = 0; i < numReservedBytes; ++i)
            {
                arr[counter++] = 0;
            }

            return arr;
        }

        public int GetFileIndexListCount()
        {
            return fileIndexList.Count;
        }

        public FileIndex GetFileIndex(string filename)
        {
            // Searches with the bare name string, so each entry is compared against a string;
            // returns null when not found.
            int index = fileIndexList.BinarySearch(filename);
            if (index < 0)
            {
                return null;
            }
            else
            {
                return (FileIndex)fileIndexList[index];
            }
        }

        public FileIndex GetFileIndex(int i)
        {
            return (FileIndex)fileIndexList[i];
        }

        public string GetFileName(int i)
        {
            return ((FileIndex)fileIndexList[i]).filename;
        }

        public void ReSortFileIndex()
        {
            fileIndexList.Sort();
        }

        public void AddFileIndex(Int64 index, string filename)
        {
            FileIndex fileIndex = new FileIndex(index, filename);
            fileIndexList.Add(fileIndex);
            fileIndexList.Sort();
        }

        public bool RemoveFile(string filename)
        {
            int index = fileIndexList.BinarySearch(filename);
            if (index < 0)
            {
                // search for the filename failed
                return false;
            }
            fileIndexList.RemoveAt(index);
            fileIndexList.Sort();
            numFiles--;
            return true;
        }

        public int GetFileFromFileList(string filename)
        {
            // Linear scan with exact string equality, so it works on an unsorted list; returns the
            // position in this list, not the archive index, or -1.
            for (int i = 0; i < fileIndexList.Count; i++)
            {
                if (((FileIndex)fileIndexList[i]).filename == filename)
                {
                    return i;
                }
            }
            return -1;
        }

        public int CompareTo(Object rhs)
        {
            // Accepting a string lets a sorted collection of directories be binary-searched by
            // path.
            if (rhs is Directory)
            {
                return this.Path.CompareTo(((Directory)rhs).Path);
            }
            else if (rhs is string)
            {
                return this.Path.CompareTo(rhs);
            }
            else
            {
                throw new ArgumentException("object is not of type Directory or string");
            }
        }
    }
}
