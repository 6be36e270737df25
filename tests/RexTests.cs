/*
 * Tests RexFileManager archives, which hold files under backslash-separated directory paths.
 * Archives are built from files in a per-test temporary folder and saved. A second manager,
 * working on its own new folder, then reopens them, and the test checks their listings, extracted
 * bytes and edits. PathString.OverwriteFragment and GenCatalog are checked on their own inputs.
 */
using System;
using System.IO;
using System.Linq;
using Rennenor.RennenorClient.Rex;
using Xunit;

namespace Tests
{
    public class RexTests
    {
        readonly string dir = TestFiles.NewDir();

        // Files larger than one 8192-byte copy buffer, so that moving them is done in several chunks.
        byte[] MakeFile(string name, int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size makes each file's bytes repeatable, and different between the
            // 20000-byte and 17000-byte files.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(Path.Combine(dir, name), data);
            return data;
        }

        /// <summary>
        /// Directories are added in the given order; AddDirectory does not create missing parents,
        /// since root\b is never listed in the rename test.
        /// </summary>
        RexFileManager NewArchive(params string[] dirs)
        {
            RexFileManager rex = new RexFileManager(dir);
            rex.StartNewRexFile();
            foreach (string path in dirs)
            {
                rex.AddDirectory(path);
            }
            return rex;
        }

        RexFileManager Open(string archive)
        {
            RexFileManager rex = new RexFileManager(TestFiles.NewDir());
            // A non-null result is taken as a successful open.
            Assert.NotNull(rex.OpenFromDisk(archive, null));
            return rex;
        }

        [Fact]
        public void SavedArchiveOpensWithItsDirectoriesAndFiles()
        {
            byte[] big = MakeFile("big.bin", 20000);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha\n");
            File.WriteAllText(Path.Combine(dir, "c.txt"), "gamma");
            RexFileManager rex = NewArchive("root", "root\\docs", "root\\docs\\deep");
            rex.AddFile("root\\docs", Path.Combine(dir, "big.bin"), false, null);
            rex.AddFile("root\\docs", Path.Combine(dir, "a.txt"), false, null);
            rex.AddFile("root\\docs\\deep", Path.Combine(dir, "c.txt"), false, null);
            rex.SaveAsToDisk(Path.Combine(dir, "test.rex"), null);

            RexFileManager opened = Open(Path.Combine(dir, "test.rex"));

            // GetAllSubDirectories reaches every depth below root without root itself, while
            // GetLocalSubDirectories gives only direct children.
            Assert.Equal(new[] { "root\\docs", "root\\docs\\deep" }, opened.GetAllSubDirectories("root"));
            Assert.Equal(new[] { "root\\docs" }, opened.GetLocalSubDirectories("root"));
            // Names come back in name order here, not in the order added: big.bin went in first.
            Assert.Equal(new[] { "a.txt", "big.bin" }, opened.GetFilesInDir("root\\docs"));
            Assert.Equal(big, File.ReadAllBytes(opened.ExtractFileToLocalTemp("root\\docs", "big.bin")));
            // GetFileData and GetTextFileData take directory and file as one joined path and
            // return readers, whereas ExtractFileToLocalTemp takes them apart and returns a file
            // path.
            Assert.Equal("gamma", new string(opened.GetFileData("root\\docs\\deep\\c.txt").ReadChars(5)));
            Assert.Equal("alpha", opened.GetTextFileData("root\\docs\\a.txt").ReadLine());
            // A name that climbs out of its directory yields the string "null" rather than a null
            // reference, as a missing file does.
            Assert.Equal("null", opened.ExtractFileToLocalTemp("root\\docs", "..\\a.txt"));
            Assert.Equal("null", opened.ExtractFileToLocalTemp("root\\docs", "absent.txt"));
        }

        [Fact]
        public void EditedArchiveIsCompactedAndKeepsTheRemainingFilesIntact()
        {
            File.WriteAllText(Path.Combine(dir, "x.txt"), "x");
            File.WriteAllText(Path.Combine(dir, "y.txt"), "yy");
            byte[] first = MakeFile("first.bin", 20000);
            byte[] second = MakeFile("second.bin", 17000);
            RexFileManager rex = NewArchive("root", "root\\keep", "root\\old");
            rex.AddFile("root\\old", Path.Combine(dir, "x.txt"), false, null);
            rex.AddFile("root\\keep", Path.Combine(dir, "first.bin"), false, null);
            rex.AddFile("root\\old", Path.Combine(dir, "y.txt"), false, null);
            rex.AddFile("root\\keep", Path.Combine(dir, "second.bin"), false, null);
            string archive = Path.Combine(dir, "edit.rex");
            rex.SaveAsToDisk(archive, null);
            long fullSize = new FileInfo(archive).Length;

            RexFileManager opened = Open(archive);
            Assert.True(opened.DeleteFile("root\\old", "x.txt"));
            Assert.False(opened.DeleteFile("root\\old", "absent.txt"));
            // A directory that still holds y.txt cannot be removed; after it is emptied, the
            // removal succeeds.
            Assert.False(opened.RemoveDirectory("root\\old"));
            opened.RemoveAllFilesInDir("root\\old");
            Assert.True(opened.RemoveDirectory("root\\old"));
            // The rename carries the directory's files along, as the reopened archive shows.
            Assert.True(opened.RenameDirectory("root\\keep", "root\\kept"));
            // SaveToDisk writes back to the path the archive was opened from.
            opened.SaveToDisk(null);

            RexFileManager reopened = Open(archive);
            Assert.Equal(new[] { "root\\kept" }, reopened.GetAllSubDirectories("root"));
            Assert.Equal(new[] { "first.bin", "second.bin" }, reopened.GetFilesInDir("root\\kept"));
            Assert.Equal(first, File.ReadAllBytes(reopened.ExtractFileToLocalTemp("root\\kept", "first.bin")));
            Assert.Equal(second, File.ReadAllBytes(reopened.ExtractFileToLocalTemp("root\\kept", "second.bin")));
            // The removed data is only 3 bytes (x.txt and y.txt), so shrinking by more than that
            // shows their entries were dropped from the file too.
            Assert.True(new FileInfo(archive).Length < fullSize - 3);
        }

        [Fact]
        public void RenameThatMeetsAnExistingDirectoryChangesNothing()
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            RexFileManager rex = NewArchive("root", "root\\a", "root\\a\\sub", "root\\b\\sub");
            rex.AddFile("root\\a", Path.Combine(dir, "a.txt"), false, null);

            // Renaming root\a would turn root\a\sub into root\b\sub, which already exists, so the
            // call fails and the asserts below check that nothing moved.
            Assert.False(rex.RenameDirectory("root\\a", "root\\b"));

            Assert.Equal(new[] { "root\\a", "root\\a\\sub", "root\\b\\sub" }, rex.GetAllSubDirectories("root"));
            Assert.Equal(new[] { "a.txt" }, rex.GetFilesInDir("root\\a"));
        }

        [Fact]
        public void OverwriteFragmentPutsTheNewFragmentInPlaceOfTheOld()
        {
            // The index counts the fragments after the first one: 0 is "docs" and 1 is "deep"; an
            // empty fragment removes "docs" along with one separator.
            Assert.Equal("root\\documents\\deep", PathString.OverwriteFragment("root\\docs\\deep", "documents", 0));
            Assert.Equal("root\\docs\\deeper", PathString.OverwriteFragment("root\\docs\\deep", "deeper", 1));
            Assert.Equal("root\\deep", PathString.OverwriteFragment("root\\docs\\deep", "", 0));
        }

        [Fact]
        public void CatalogListsTheFilesOfAnExtensionAcrossSubdirectories()
        {
            foreach (string name in new[] { "a.txt", "b.bin", "c.txt" })
            {
                File.WriteAllText(Path.Combine(dir, name), name);
            }
            RexFileManager rex = NewArchive("root", "root\\docs", "root\\docs\\deep");
            rex.AddFile("root", Path.Combine(dir, "a.txt"), false, null);
            rex.AddFile("root\\docs", Path.Combine(dir, "b.bin"), false, null);
            rex.AddFile("root\\docs\\deep", Path.Combine(dir, "c.txt"), false, null);

            // The extension is given without a dot and matches in root and in nested directories
            // alike, leaving out b.bin.
            FileCatalog catalog = rex.GenCatalog("root", "txt");

            // fileList can be longer than the count, so only the first numFiles entries are
            // compared.
            Assert.Equal(new[] { "root\\a.txt", "root\\docs\\deep\\c.txt" }, catalog.fileList.Take(catalog.numFiles));
        }
    }
}
