/*
 * Maintains an editable archive of directories and files. The file bytes live in a temp file laid
 * out as a fixed header followed by appended file data, while the directory and file records stay
 * in memory in two ArrayLists. Directories are kept sorted so binary searches can find them, and
 * each file record stores its parent directory's position, so every sort or removal is followed by
 * a reindex. Deleting a file leaves a gap recorded in memHoleManager; saving compacts those gaps,
 * copies the temp file to its target, then appends the directory and file records after the data.
 * StartNewRexFile or OpenFromDisk must run before anything that touches tempFileStream.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

namespace Rennenor.RennenorClient.Rex
{
	/// <summary>
	/// Pairs a directory's parent path with its last path fragment; OpenFromDisk returns one per
	/// directory it reads.
	/// </summary>
	internal struct PathData
	{
		public string path;
		public string data;
	}

	internal class RexFileManager
	{
		/// <summary>
		/// Written at offset 0 of the temp file; its counts and offsets are recomputed on every
		/// WriteHeaderToTemp call.
		/// </summary>
		private RexFile.Header header = new RexFile.Header();
		/// <summary>
		/// Kept sorted; file records refer to entries by position (indexParentDir), so any change
		/// in order needs ReIndexParentDirOfFiles.
		/// </summary>
		private ArrayList dirList = new ArrayList();
		/// <summary>
		/// Directory file indices hold positions in this list, so removals must be followed by
		/// AdjustFileIndicesForFileListRemovalAt.
		/// </summary>
		private ArrayList fileList = new ArrayList();
		private MD5 md5HashMaker = MD5.Create();
		private string tempFile = "rextemp.temp";
		/// <summary>
		/// Working copy holding the header at 0 and file data after it; the directory and file
		/// records are never kept here, only appended to the saved copy.
		/// </summary>
		private FileStream tempFileStream;
		private string curRexFileName = "";
		private string localWorkingDir = "";
		/// <summary>
		/// Byte ranges of deleted file data, consumed by CompactFileDataSpace.
		/// </summary>
		private MemoryHoleManager memHoleManager = new MemoryHoleManager();
		private bool fileHasChanged = false;

		public bool RexFileHasBeenChanged { get { return fileHasChanged; } }
		public string RexFileName { get { return this.curRexFileName; } }

		public RexFileManager(string workingDir)
		{
			// The tick count makes the temp name differ between managers created at different
			// moments; temp_extract is where ExtractFileToLocalTemp writes.
			tempFile = "rextemp" + DateTime.Now.Ticks.ToString() + ".temp";
			localWorkingDir = workingDir;
			tempFile = localWorkingDir + "\\" + tempFile;

			if (!Directory.Exists(localWorkingDir + "\\temp_extract"))
			{
				Directory.CreateDirectory(localWorkingDir + "\\temp_extract");
			}
		}

		public RexFileManager()
		{
			tempFile = "rextemp" + DateTime.Now.Ticks.ToString() + ".temp";
			// Same setup as the other constructor, rooted at the current directory.
			localWorkingDir = Directory.GetCurrentDirectory();
			tempFile = localWorkingDir + "\\" + tempFile;

			if (!Directory.Exists(localWorkingDir + "\\temp_extract"))
			{
				Directory.CreateDirectory(localWorkingDir + "\\temp_extract");
			}
		}

		public void CleanUpAndClose()
		{
			// Removes extracted copies recursively, then closes and deletes the temp file.
			Directory.Delete(localWorkingDir + "\\temp_extract", true);
			TempFileCleanUp();
		}

		private void TempFileCleanUp()
		{
			// The stream is closed first because it still holds the temp file open, which would
			// stop File.Delete.
			if (tempFileStream != null)
			{
				tempFileStream.Close();
				tempFileStream = null;
			}

			if (File.Exists(tempFile))
			{
				File.Delete(tempFile); // Delete the old version of the temp file
			}
		}

		public void StartNewRexFile()
		{
			// Resets all in-memory state and recreates an empty temp file; the header is not
			// written until the first WriteHeaderToTemp call, so the temp stays zero length until
			// then.
			fileHasChanged = false;
			curRexFileName = "";
			header = new RexFile.Header();
			dirList.Clear();
			fileList.Clear();

			TempFileCleanUp();

			// FileShare.Read lets other readers open the temp file while this stream holds it.
			tempFileStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
		}

		/// <summary>
		/// Returns false on an exact-path duplicate; otherwise adds, re-sorts, refreshes every
		/// file's parent index and rewrites the header so numDirs and the offsets match. On an
		/// empty temp file this header write is what reserves the header block ahead of any file
		/// data.
		/// </summary>
		public bool AddDirectory(string path)
		{
			fileHasChanged = true;
			
			// Don't allow duplicate directories to be added
			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];

				if (curDir.Path == path)
				{
					return false;
				}
			}
			
			RexFile.Directory newDir = new RexFile.Directory();
				
			newDir.Path = path;
			newDir.numFiles = 0;
				
			dirList.Add(newDir);
			
			// BinarySearch calls on dirList elsewhere depend on the list being sorted here.
			dirList.Sort();

			ReIndexParentDirOfFiles();

			WriteHeaderToTemp();

			return true;
		}

		/// <summary>
		/// Sorting or removing directories shifts their positions, so each file's indexParentDir is
		/// looked up again from its dir path.
		/// </summary>
		private void ReIndexParentDirOfFiles()
		{
			for (int fileCounter = 0; fileCounter < fileList.Count; fileCounter++)
			{
				RexFile.File curFile = (RexFile.File)fileList[fileCounter];

				// indexParentDir is set to the index of the parent dir within the list of directories
				curFile.indexParentDir = (UInt64)dirList.BinarySearch(curFile.dir);
			}
		}

		private bool DoesDirListContain(string path)
		{
			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];

				if (curDir.Path == path)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Uses the same predicate as GetAllSubDirectories, so that method can size its array
		/// exactly.
		/// </summary>
		public int GetNumSubDirectories(string path)
		{
			int numSubDirs = 0;

			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];
				string dirPath = curDir.Path;

				if (PathString.IsSubDirectoryOf(path, dirPath))
				{
					numSubDirs++;
				}
			}

			return numSubDirs;
		}

		/// <summary>
		/// Uses the same predicate as GetLocalSubDirectories, so that method can size its array
		/// exactly.
		/// </summary>
		public int GetNumLocalSubDirectories(string path)
		{
			int numSubDirs = 0;

			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];
				string dirPath = curDir.Path;

				if (PathString.IsLocalSubDirectoryOf(path, dirPath))
				{
					numSubDirs++;
				}
			}

			return numSubDirs;
		}

		/// <summary>
		/// Two passes: count first to size the array, then fill it in dirList order, which is
		/// sorted order.
		/// </summary>
		public string[] GetAllSubDirectories(string path)
		{
			string[] subDirArr = new string[GetNumSubDirectories(path)];
			int arrCounter = 0;

			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];
				string dirPath = curDir.Path;

				if (PathString.IsSubDirectoryOf(path, dirPath))
				{
					subDirArr[arrCounter++] = dirPath;
				}
			}

			return subDirArr;
		}

		public string[] GetLocalSubDirectories(string path)
		{
			string[] subDirArr = new string[GetNumLocalSubDirectories(path)];
			int arrCounter = 0;

			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];
				string dirPath = curDir.Path;

				if (PathString.IsLocalSubDirectoryOf(path, dirPath))
				{
					subDirArr[arrCounter++] = dirPath;
				}
			}

			return subDirArr;
		}

		/// <summary>
		/// Returns false when the path is missing, still has files or has any subdirectory, so no
		/// file record is left pointing at a removed directory.
		/// </summary>
		public bool RemoveDirectory(string path)
		{
			fileHasChanged = true;
			int index = dirList.BinarySearch(path);

			if (index < 0)
			{
				return false;
			}

			if (((RexFile.Directory)dirList[index]).numFiles > 0)
			{
				return false;
			}

			if (GetNumSubDirectories(path) > 0)
			{
				return false;
			}
			
			dirList.RemoveAt(index);

			ReIndexParentDirOfFiles();

			return true;
		}

		/// <summary>
		/// Names are copied before deleting because DeleteFile edits the directory's file index
		/// while the loop runs; an unknown directory gives null and nothing is deleted.
		/// </summary>
		public void RemoveAllFilesInDir(string path)
		{
			// Cache list of directory files
			string[] paths = GetFilesInDir(path);
			
			if (paths != null)
			{
				foreach (string filename in paths)
				{
					DeleteFile(path, filename);
				}
			}
		}
		
		/// <summary>
		/// Returns null when the path is not in the sorted directory list.
		/// </summary>
		public RexFile.Directory GetDirectory(string path)
		{
			int index = dirList.BinarySearch(path);

			if (index < 0)
			{
				return null;
			}

			return ((RexFile.Directory)dirList[index]);
		}

		/// <summary>
		/// Renames oldPath and every directory below it by swapping the oldPath prefix for newPath,
		/// e.g. oldPath a\b and newPath x turn a\b\c into x\c; files whose dir string matches move
		/// along. The first loop checks every target before anything changes, so a clash leaves the
		/// list untouched; afterwards the list is re-sorted and parent indices rebuilt.
		/// </summary>
		public bool RenameDirectory(string oldPath, string newPath)
		{
			fileHasChanged = true;
			
			// Refuse before anything is renamed when a renamed path already exists.
			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				string curPath = ((RexFile.Directory)dirList[dirCounter]).Path;

				// For oldPath itself the suffix is empty, so the target checked is newPath.
				if ((curPath == oldPath || PathString.IsSubDirectoryOf(oldPath, curPath)) && DoesDirListContain(newPath + curPath.Substring(oldPath.Length)))
				{
					// New directory already exists.
					return false;
				}
			}

			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];
				
				if (curDir.Path == oldPath)
				{
					if (DoesDirListContain(newPath))
					{
						// New directory already exists.
						return false;
					}

					// File records are reached through the directory's file index, which holds
					// positions in fileList.
					for (int curDirFileNum = 0; curDirFileNum < (int)curDir.numFiles; curDirFileNum++)
					{
						RexFile.File curFile = ((RexFile.File)fileList[(int)curDir.GetFileIndex(curDirFileNum).index]);
						if (curFile.dir == curDir.Path)
						{
							curFile.dir = newPath;
						}
					}

					((RexFile.Directory)dirList[dirCounter]).Path = newPath;
				}
				else if (PathString.IsSubDirectoryOf(oldPath, curDir.Path))
				{
					// Keeps the part below oldPath, e.g. \c from a\b\c.
					string newSubPath = curDir.Path.Substring(oldPath.Length);

					newSubPath = newPath + newSubPath;
					if (DoesDirListContain(newSubPath))
					{
						// New directory already exists.
						return false;
					}
					
					for (int curDirFileNum = 0; curDirFileNum < (int)curDir.numFiles; curDirFileNum++)
					{
						RexFile.File curFile = ((RexFile.File)fileList[(int)curDir.GetFileIndex(curDirFileNum).index]);
						if (curFile.dir == curDir.Path)
						{
							curFile.dir = newSubPath;
						}
					}

					((RexFile.Directory)dirList[dirCounter]).Path = newSubPath;
				}
			}
			
			dirList.Sort();
			ReIndexParentDirOfFiles();

			return true;
		}

		/// <summary>
		/// Matches by name only, across all directories, so equal names in different directories
		/// both count.
		/// </summary>
		public bool DoesFileListContain(string name)
		{
			for (int fileCounter = 0; fileCounter < fileList.Count; fileCounter++)
			{
				RexFile.File curFile = (RexFile.File)fileList[fileCounter];

				if (curFile.Name == name)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Appends the whole stream to the end of the temp file, reporting progress against
		/// fs.Length. The header is written before the copy so it exists ahead of the data, and
		/// again after so offsetDirList equals the new temp length.
		/// </summary>
		private void WriteNewDataToTemp(FileStream fs, FileOpCallback cb)
		{
			if (cb != null)
			{
				cb.Start();
			}

			WriteHeaderToTemp();

			byte[] buf = new byte[8192];
			long bytesCopied = 0;

			while (true)
			{
				int bytesread = fs.Read(buf, 0, 8192);

				if (bytesread <= 0)
				{
					break;
				}

				tempFileStream.Write(buf, 0, bytesread);

				bytesCopied += bytesread;

				if (cb != null)
				{
					cb.Report(bytesCopied, fs.Length);
				}
			}

			if (cb != null)
			{
				cb.End();
			}

			WriteHeaderToTemp();
		}
		
		/// <summary>
		/// Same as the stream overload, without progress reporting.
		/// </summary>
		private void WriteNewDataToTemp(byte[] data)
		{
			WriteHeaderToTemp();

			tempFileStream.Write(data, 0, data.Length);

			WriteHeaderToTemp();
		}

		/// <summary>
		/// Rewrites the header in place at offset 0, then leaves the position at the end so later
		/// writes append. offsetDirList is the temp length, where the saved copy's directory
		/// records start; offsetFileList adds each directory record's byte length, e.g. a 1000-byte
		/// temp with records of 40 and 60 bytes gives 1000 and 1100.
		/// </summary>
		private void WriteHeaderToTemp()
		{
			header.numDirs = (ulong)dirList.Count;
			header.numFiles = (ulong)fileList.Count;

			header.offsetFileData = RexFile.Header.GetByteLength();
			header.offsetDirList = (ulong)tempFileStream.Length;

			// this is necessary for the blank rex file case
			if (header.offsetDirList == 0)
			{
				// An empty temp is exactly header length once this write completes, so that is
				// where the directory records go.
				header.offsetDirList = RexFile.Header.GetByteLength();
			}

			header.offsetFileList = header.offsetDirList;
			for (int i = 0; i < dirList.Count; i++)
			{
				header.offsetFileList += (ulong)((RexFile.Directory)dirList[i]).GetByteLength();
			}

			tempFileStream.Position = 0;
			
			// Field order and widths must match what OpenFromDisk reads back: a 4-byte magic
			// number, seven 8-byte values, then the 4096 reserved bytes.
			tempFileStream.Write(BitConverter.GetBytes(header.magicNum), 0, 4);

			tempFileStream.Write(BitConverter.GetBytes(header.majorVersion), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.minorVersion), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.numFiles), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.numDirs), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.offsetDirList), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.offsetFileList), 0, 8);
			tempFileStream.Write(BitConverter.GetBytes(header.offsetFileData), 0, 8);

			tempFileStream.Write(header.reserved, 0, 4096);

			tempFileStream.Position = tempFileStream.Length;
		}

		/// <summary>
		/// Unlinks the file from its directory and from fileList and records its byte range as a
		/// hole; the bytes stay in the temp file until CompactFileDataSpace. Returns false when the
		/// directory or the name is not found.
		/// </summary>
		public bool DeleteFile(string dirpath, string filename)
		{
			fileHasChanged = true;
			int dirIndex = dirList.BinarySearch(dirpath);

			if (dirIndex < 0)
			{
				return false;
			}

			RexFile.FileIndex fileIndexData = ((RexFile.Directory)dirList[dirIndex]).GetFileIndex(filename);

			if (fileIndexData == null)
			{
				return false;
			}

			int fileIndex = (int)fileIndexData.index;

			if (fileIndex < 0)
			{
				return false;
			}

			RexFile.File curFile = (RexFile.File)fileList[fileIndex];
			
			((RexFile.Directory)dirList[dirIndex]).RemoveFile(curFile.Name);

			// The hole spans start to start + size, e.g. start 500 and size 200 give 500 to 700.
			MemoryHole hole = new MemoryHole((long)curFile.offsetFileStart, (long)(curFile.offsetFileStart+curFile.fileSize));
			memHoleManager.Add(hole);

			fileList.RemoveAt(fileIndex);
			// RemoveAt shifted later entries down, so stored indices above the removed slot must
			// drop by one.
			AdjustFileIndicesForFileListRemovalAt(fileIndex);

			header.numFiles--;

			return true;
		}

		/// <summary>
		/// For example removing index 2 turns stored indices 3 and 4 into 2 and 3; index 2 itself
		/// was already removed from its directory by DeleteFile.
		/// </summary>
		private void AdjustFileIndicesForFileListRemovalAt(int index)
		{
			// Shifts all directory file lists down to adjust for
			// the deletion of an entry in the fileList.
			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];

				for (int fileCounter = 0; fileCounter < curDir.GetFileIndexListCount(); fileCounter++)
				{
					RexFile.FileIndex fileIndex = curDir.GetFileIndex(fileCounter);

					if (fileIndex != null)
					{
						if (fileIndex.index > index)
						{
							fileIndex.index--;
						}
					}
				}
			}
		}

		/// <summary>
		/// dir must already be in dirList: a negative BinarySearch result makes dirList[indexDir]
		/// throw ArgumentOutOfRangeException. New data always goes at the end of the temp file, so
		/// its start is the current length. An existing file of the same name is deleted first when
		/// overwriting is allowed, leaving a hole; otherwise false is returned and nothing is
		/// added.
		/// </summary>
		public bool AddFile(string dir, string path, bool overwriteIfNecessary, FileOpCallback cb)
		{
			fileHasChanged = true;
			long originalFileStreamLength = tempFileStream.Length;
			string filename = PathString.GetLastFragment(path);

			FileStream fs = File.OpenRead(path);
			RexFile.File newFile = new RexFile.File();

			newFile.Name = filename;
			newFile.dir = dir;
			newFile.offsetFileStart = (UInt64)originalFileStreamLength;
			newFile.fileSize = (UInt64)new FileInfo(path).Length;
			newFile.compressionType = 0;
			// ComputeHash reads fs to its end, which is why the stream is rewound before copying.
			newFile.md5hash = md5HashMaker.ComputeHash(fs);
			newFile.lastModDT = RexFile.DateTimeToInt64.Convert(DateTime.Now);

			int indexDir = dirList.BinarySearch(dir);
			
			// The file path of a directory for the RexFile.File struct is held as an offset index
			// for the directory list
			newFile.indexParentDir = (UInt64)indexDir;

			RexFile.Directory directory = (RexFile.Directory)dirList[indexDir];

			if (directory.GetFileFromFileList(filename) >= 0)
			{
				if (overwriteIfNecessary)
				{
					DeleteFile(dir, filename);	// The new file will replace this deleted file.
				}
				else
				{
					// The file already exists and overwriting was not requested.
					fs.Close();
					return false;
				}
			}
			
			fileList.Add(newFile);
			header.numFiles++;

			// The new record is the last one in fileList, so its index is Count - 1.
			directory.AddFileIndex(fileList.Count-1, filename);
			directory.numFiles++;

			fs.Seek(0, SeekOrigin.Begin);

			WriteNewDataToTemp(fs, cb);

			fs.Close();

			return true;
		}

		/// <summary>
		/// Returns null for an unknown directory, otherwise the names in the directory's own index
		/// order.
		/// </summary>
		public string[] GetFilesInDir(string dirpath)
		{
			int dirIndex = dirList.BinarySearch(dirpath);

			if (dirIndex < 0)
			{
				return null;
			}

			RexFile.Directory curDir = (RexFile.Directory)dirList[dirIndex];
			string[] resArr = new string[curDir.numFiles];

			for (int i = 0; i < (long)curDir.numFiles; i++)
			{
				resArr[i] = curDir.GetFileName(i);
			}

			return resArr;
		}
		
		/// <summary>
		/// Returns null, leaving current state untouched, when the first four bytes differ from the
		/// header's magic number. Otherwise resets, reads the header, then the file records at
		/// offsetFileList and the directory records at offsetDirList; files come first because each
		/// Directory is built with fileList. Finally the whole disk file is copied into the temp
		/// file and cut at offsetDirList, so the temp holds only header and data while the records
		/// stay in memory.
		/// </summary>
		public PathData[] OpenFromDisk(string filename, FileOpCallback cb)
		{
			FileStream diskFileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			uint fileMagicNum = FileStreamHelper.ReadUInt32(diskFileStream);

			if (header.magicNum != fileMagicNum)
			{
				diskFileStream.Close();
				return null;
			}

			StartNewRexFile();

			header.majorVersion = FileStreamHelper.ReadUInt64(diskFileStream);
			header.minorVersion = FileStreamHelper.ReadUInt64(diskFileStream);
			header.numFiles = FileStreamHelper.ReadUInt64(diskFileStream);
			header.numDirs = FileStreamHelper.ReadUInt64(diskFileStream);
			header.offsetDirList = FileStreamHelper.ReadUInt64(diskFileStream);
			header.offsetFileList = FileStreamHelper.ReadUInt64(diskFileStream);
			header.offsetFileData = FileStreamHelper.ReadUInt64(diskFileStream);

			// A directory list at offset 44 is treated as a version 1 file and rejected after
			// resetting to an empty archive.
			if (header.offsetDirList == 44)
			{
				System.Windows.Forms.MessageBox.Show("This is a version 1 rex file. Only version 2 files can be opened by RexUtil.", "Error!");
				diskFileStream.Close();
				this.StartNewRexFile();
				return null;
			}
			
			diskFileStream.Position = (long)header.offsetFileList;

			for (int i = 0; i < (int)header.numFiles; i++)
			{
				RexFile.File newFile = new RexFile.File(diskFileStream);
				fileList.Add(newFile);
			}

			PathData[] pathArr = new PathData[header.numDirs];
			diskFileStream.Position = (long)header.offsetDirList;

			for (int i = 0; i < (int)header.numDirs; i++)
			{
				RexFile.Directory newDir = new RexFile.Directory(diskFileStream, fileList);
				dirList.Add(newDir);

				pathArr[i].path = PathString.RemoveLastFragment(newDir.Path);
				pathArr[i].data = PathString.GetLastFragment(newDir.Path);
			}

			diskFileStream.Close();
			tempFileStream.Close();

			if (cb != null)
			{
				cb.Start();
			}

			FileStream fs = File.OpenRead(filename);
			// The temp file already exists from StartNewRexFile, so Open succeeds; copying starts
			// at position 0 and overwrites it.
			tempFileStream = new FileStream(tempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

			byte[] buf = new byte[8192];
			long bytesCopied = 0;

			while (true)
			{
				int bytesread = fs.Read(buf, 0, 8192);

				if (bytesread <= 0)
				{
					break;
				}

				tempFileStream.Write(buf, 0, bytesread);

				bytesCopied += bytesread;

				if (cb != null)
				{
					cb.Report(bytesCopied, fs.Length);
				}
			}
			
			fs.Close();
			tempFileStream.SetLength((long)header.offsetDirList);

			if (cb != null)
			{
				cb.End();
			}

			curRexFileName = filename;

			return pathArr;
		}

		/// <summary>
		/// Order matters: compaction updates the header to the compacted length, the copy carries
		/// header and data, and the records are then appended at the temp length, which is the
		/// offsetDirList just written.
		/// </summary>
		public void SaveAsToDisk(string filename, FileOpCallback cb)
		{
			CompactFileDataSpace();
			FileCopy.Copy(tempFile, filename, cb);
			this.WriteFooterDataToFile(filename, tempFileStream.Length);
			curRexFileName = filename;
			fileHasChanged = false;
		}

		/// <summary>
		/// Same steps as SaveAsToDisk, but relies on RexFileName having been set by OpenFromDisk or
		/// SaveAsToDisk.
		/// </summary>
		public void SaveToDisk(FileOpCallback cb)
		{
			CompactFileDataSpace();
			FileCopy.Copy(tempFile, RexFileName, cb);
			this.WriteFooterDataToFile(RexFileName, tempFileStream.Length);
			fileHasChanged = false;
		}

		/// <summary>
		/// Linear scan; null when no file starts exactly at pos.
		/// </summary>
		private RexFile.File FindFileThatStartsAt(long pos)
		{
			for (int i = 0; i < fileList.Count; i++)
			{
				RexFile.File file = (RexFile.File)fileList[i];

				if ((long)file.offsetFileStart == pos)
				{
					return file;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the file with the smallest start not below pos, or null; an exact match ends the
		/// search early. For starts 300, 500 and 900 and pos 400 it returns the one at 500.
		/// </summary>
		private RexFile.File FindFirstFileThatStartsAtOrAfter(long pos)
		{
			RexFile.File foundFile = null;
			long closestStartPos = long.MaxValue;

			for (int i = 0; i < fileList.Count; i++)
			{
				RexFile.File file = (RexFile.File)fileList[i];

				if ((long)file.offsetFileStart == pos)
				{
					return file;
				}

				if ((long)file.offsetFileStart > pos && (long)file.offsetFileStart < closestStartPos)
				{
					closestStartPos = (long)file.offsetFileStart;
					foundFile = file;
				}
			}

			return foundFile;
		}

		/// <summary>
		/// Copies within one stream in 8192-byte chunks, seeking before each read and write because
		/// both share one position. With the destination below the source, as in compaction, each
		/// write covers only bytes already read, so overlapping ranges copy correctly. Returns
		/// false if the stream ends early.
		/// </summary>
		private bool TransferBytesWithinStream(FileStream fs, long numBytesToTransfer, long startRead, long startWrite)
		{
			byte[] buf = new byte[8192];
			long bytesTransfered = 0;

			while (bytesTransfered < numBytesToTransfer)
			{
				fs.Position = startRead;
				int bytesread = fs.Read(buf, 0, (int)Math.Min(numBytesToTransfer - bytesTransfered, 8192));

				if (bytesread <= 0)
				{
					return false;
				}

				fs.Position = startWrite;
				fs.Write(buf, 0, bytesread);

				bytesTransfered += bytesread;
				startRead += bytesread;
				startWrite += bytesread;
			}

			return true;
		}
		
		/// <summary>
		/// Slides the file that starts right after a hole down to the hole's start, records the
		/// space from that file's new end to the next file (or the stream end) as a new hole, and
		/// repeats; when no file follows a hole, the stream is cut at the hole's start. Example:
		/// hole 100 to 200, file B at 200 of size 50, nothing after: B moves to 100, the new hole
		/// is 150 to 250, and the next pass truncates to 150.
		/// </summary>
		private void CompactFileDataSpace()
		{
			MemoryHole hole = memHoleManager.Pop();

			if (hole != null)
			{
				RexFile.File file = this.FindFileThatStartsAt(hole.end);
				FileStream fs = tempFileStream;

				long origStart = hole.end;
				long newStart = hole.start;

				while (true)
				{
					
					if (file == null)
					{
						fs.SetLength(hole.start);
						fs.Position = hole.start;

						break;
					}
					else
					{
						origStart = hole.end;
						// The record takes its new start before the bytes move; origStart still
						// holds the old position.
						file.offsetFileStart = (UInt64)hole.start;

						TransferBytesWithinStream(fs, (long)file.fileSize, origStart, newStart);

						origStart += (long)file.fileSize;
						newStart += (long)file.fileSize;

						RexFile.File nextFile = FindFirstFileThatStartsAtOrAfter(origStart);
						long newHoleEnd = hole.start + (long)file.fileSize;
						long newHoleStart = fs.Length;

						if (nextFile != null)
						{
							newHoleStart = (long)nextFile.offsetFileStart;
						}

						MemoryHole newHole = new MemoryHole(newHoleEnd, newHoleStart);
						memHoleManager.Add(newHole);			

						hole = memHoleManager.Pop();
						file = nextFile;
					}
				}
			}

			// Rewritten after compaction so the header offsets reflect the shortened temp file.
			WriteHeaderToTemp();
		}

		/// <summary>
		/// Returns null when the directory, the name or the stored index cannot be resolved.
		/// </summary>
		public RexFile.File GetFile(string dir, string filename)
		{
			int indexDir = dirList.BinarySearch(dir);
			RexFile.FileIndex fileIndexData = null;
			int indexFile = -1;

			// If the directory is indexed out of range, something is wrong...
			if (indexDir < 0)
			{
				return null;
			}

			// Save struct in variable to reduce array indexing
			fileIndexData = ((RexFile.Directory)dirList[indexDir]).GetFileIndex(filename);

			// If the file is not found in the directory, return null.
			if (fileIndexData == null)
			{
				return null;
			}

			indexFile = (int)fileIndexData.index;

			// This is an internal error, since this shouldn't happen once the
			// directory is found.
			if (indexFile < 0)
			{
				return null;
			}

			return ((RexFile.File)fileList[indexFile]);
		}

		public RexFile.File GetFile(string path)
		{
			// Splits path into parent directory and last fragment for the two-argument lookup.
			return GetFile(PathString.RemoveLastFragment(path), PathString.GetLastFragment(path));
		}

		/// <summary>
		/// The reader wraps the shared temp stream at the file's start and is not bounded by
		/// fileSize: reading beyond it runs into the next file's data, and closing the reader
		/// closes tempFileStream.
		/// </summary>
		public BinaryReader GetFileData(string path)
		{
			RexFile.File file = GetFile(PathString.RemoveLastFragment(path), PathString.GetLastFragment(path));

			if (file == null)
			{
				return null;
			}

			tempFileStream.Position = (long)file.offsetFileStart;
			BinaryReader fileReader = new BinaryReader(tempFileStream);

			return fileReader;
		}

		/// <summary>
		/// Same as GetFileData, wrapping the shared stream in a StreamReader with the same limits.
		/// </summary>
		public StreamReader GetTextFileData(string path)
		{
			RexFile.File file = GetFile(PathString.RemoveLastFragment(path), PathString.GetLastFragment(path));

			if (file == null)
			{
				return null;
			}

			tempFileStream.Position = (long)file.offsetFileStart;

			StreamReader textReader = new StreamReader(tempFileStream);

			return textReader;
		}
		
		/// <summary>
		/// Collects root\name paths whose extension equals "." + extension, from root and then
		/// every directory GetAllSubDirectories returns. The array is sized to the total file
		/// count, so numFiles tells how many slots are filled. For extension xml, a.xml matches but
		/// a.XML does not, since the comparison is case-sensitive.
		/// </summary>
		public FileCatalog GenCatalog(string root, string extension)
		{
			FileCatalog fileCat = new FileCatalog();

			fileCat.fileList = new string[fileList.Count];
			fileCat.numFiles = 0;

			GenCatalogRec(root, extension, fileCat);

			string[] subDirArr = GetAllSubDirectories(root);

			foreach (string curDirPath in subDirArr)
			{
				GenCatalogRec(curDirPath, extension, fileCat);
			}
	
			return fileCat;
		}

		/// <summary>
		/// Does nothing when root is not a known directory.
		/// </summary>
		public void GenCatalogRec(string root, string extension, FileCatalog fileCat)
		{
			int indexDir = dirList.BinarySearch(root);
			
			if (indexDir < 0)
			{
				return;
			}

			for (int i = 0; i < (int)((RexFile.Directory)dirList[indexDir]).numFiles; i++)
			{
				string curFileName = ((RexFile.Directory)dirList[indexDir]).GetFileName(i);
				string fullPathName = root + "\\" + curFileName;

				if (Path.GetExtension(curFileName) == "." + extension)
				{
					fileCat.fileList[fileCat.numFiles++] = fullPathName;
				}
			}
		}

		/// <summary>
		/// Writes one file's bytes into temp_extract under its own name and returns that path, or
		/// the string "null" (not a null reference) when the name would resolve outside
		/// temp_extract or the file is not found. The whole file is buffered in memory, and an
		/// existing extracted copy is overwritten.
		/// </summary>
		public string ExtractFileToLocalTemp(string dir, string filename)
		{
			string saveName = localWorkingDir+"\\temp_extract\\"+filename;

			if (!IsInsideExtractDir(saveName))
			{
				return "null";
			}

			RexFile.File lFile = GetFile(dir, filename);

			if (lFile == null)
			{
				return "null";
			}

			tempFileStream.Position = (long)lFile.offsetFileStart;

			byte[] buf = new byte[lFile.fileSize];
			tempFileStream.Read(buf, 0, (int)lFile.fileSize);

			// Moves the position back to the end so later appends to the temp file land after the
			// data.
			tempFileStream.Position = tempFileStream.Length;

			FileStream fs = File.Create(saveName);
			fs.Write(buf, 0, (int)lFile.fileSize);
			fs.Close();

			return saveName;
		}

		/// <summary>
		/// GetFullPath resolves segments such as .., so a name like ..\x lands above temp_extract
		/// and fails; the added trailing separator keeps a sibling such as temp_extract2 from
		/// passing the prefix test. Comparison ignores case.
		/// </summary>
		private bool IsInsideExtractDir(string candidate)
		{
			string extractDir = Path.GetFullPath(localWorkingDir + "\\temp_extract").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(candidate);

			return fullPath.StartsWith(extractDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Appends all directory records, then all file records, from footerStart; this order is
		/// what offsetDirList and offsetFileList in the header assume.
		/// </summary>
		private void WriteFooterDataToFile(string _filename, long footerStart)
		{
			FileStream fs = File.Open(_filename, FileMode.Open, FileAccess.Write, FileShare.Read);

			fs.Position = footerStart;
			
			// Write all directory structures
			for (int dirCounter = 0; dirCounter < dirList.Count; dirCounter++)
			{
				RexFile.Directory curDir = (RexFile.Directory)dirList[dirCounter];

				fs.Write(curDir.ToByteArr(), 0, curDir.GetByteLength());
			}

			// Write all file structures
			for (int fileCounter = 0; fileCounter < fileList.Count; fileCounter++)
			{
				RexFile.File curFile = (RexFile.File)fileList[fileCounter];

				fs.Write(curFile.ToByteArr(), 0, curFile.GetByteLength());
			}
			
			fs.Close();
		}
	}
}
