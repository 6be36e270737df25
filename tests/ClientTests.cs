/*
 * Tests Client without a server: it reads a saved reply file, finds an already downloaded patch,
 * and applies patch archives that TestFiles.MakePatch builds. Each apply test creates a fresh app
 * folder with old copies of app.txt, old.txt and installer.txt. The archive ships new app.txt,
 * new.txt and installer.txt. The test then checks the file contents, the result flags and whether
 * the version folder is still there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rennenor.RennenorClient;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        readonly Client client = new Client("http://updates.example/ClientInterface/");
        /// <summary>
        /// Version 2 makes the apply tests look in updatesDir\2, where MakeAppAndPatch writes the
        /// archive.
        /// </summary>
        readonly Patch patch = new Patch(1, "FragmentSync", "win32", 2, "1.2", "http://updates.example/files/patch.rex", "0", "", 1);
        string appDir;
        string updatesDir;

        /// <summary>
        /// Derives every value from the version: PatchXml(8, 3) gives version 3, "1.3", file
        /// p3.rex, size 103, hash3 and min_ver_req 2, which is what the first test expects of its
        /// second patch.
        /// </summary>
        static string PatchXml(int id, int version)
        {
            return "<patch><id>" + id + "</id><app_name>FragmentSync</app_name><platform>win32</platform>"
                + "<version>" + version + "</version><version_user_readable>1." + version + "</version_user_readable>"
                + "<patch_file_url>http://updates.example/files/p" + version + ".rex</patch_file_url>"
                + "<patch_file_size>" + (100 + version) + "</patch_file_size><patch_file_hash>hash" + version + "</patch_file_hash>"
                + "<min_ver_req>" + (version - 1) + "</min_ver_req></patch>";
        }

        [Fact]
        public void QueryPatchLocalGivesEveryPatchOfTheSavedReplyInOrder()
        {
            string replyFile = Path.Combine(TestFiles.NewDir(), "reply.xml");
            File.WriteAllText(replyFile, "<rennenor_reply><result>true</result><data>" + PatchXml(7, 2) + PatchXml(8, 3) + "</data></rennenor_reply>");

            PatchReply reply = client.QueryPatchLocal(replyFile);

            Assert.True(reply.IsPatchAvailable());
            Assert.Equal(new[] { 7, 8 }, reply.patches.Select(p => p.id));
            Patch second = reply.patches[1];
            Assert.Equal(new object[] { "FragmentSync", "win32", 3, "1.3", "http://updates.example/files/p3.rex", "103", "hash3", 2 },
                new object[] { second.appName, second.platform, second.version, second.userReadableVersion, second.patchURL, second.patchFileSize, second.patchHash, second.minVerReq });

            // A false result hides the patch that is still listed, and a missing reply file also
            // reads as no patch instead of throwing.
            File.WriteAllText(replyFile, "<rennenor_reply><result>false</result><data>" + PatchXml(7, 2) + "</data></rennenor_reply>");
            Assert.False(client.QueryPatchLocal(replyFile).IsPatchAvailable());
            Assert.False(client.QueryPatchLocal(replyFile + ".missing").IsPatchAvailable());
        }

        [Fact]
        public void HavePatchFindsTheDownloadedPatchOfThatVersion()
        {
            updatesDir = TestFiles.NewDir();
            // Nothing has been downloaded yet, so no path comes back.
            Assert.Null(client.HavePatch(updatesDir, patch));

            Directory.CreateDirectory(Path.Combine(updatesDir, "2"));
            File.WriteAllText(Path.Combine(updatesDir, "2", "patch.rex"), "");
            // HavePatch finds <updatesDir>\<version>\ plus the file name from patchURL; full paths
            // are compared because the returned path may be written differently.
            Assert.Equal(Path.GetFullPath(Path.Combine(updatesDir, "2", "patch.rex")), Path.GetFullPath(client.HavePatch(updatesDir, patch)));
        }

        /// <summary>
        /// Each op is { type, target, file inside the archive }; the app and updates folders are
        /// kept in fields for AppFile and the test bodies.
        /// </summary>
        void MakeAppAndPatch(params string[][] ops)
        {
            string dir = TestFiles.NewDir();
            appDir = Path.Combine(dir, "app");
            updatesDir = Path.Combine(dir, "updates");
            Directory.CreateDirectory(appDir);
            foreach (string name in new[] { "app.txt", "old.txt", "installer.txt" })
            {
                File.WriteAllText(Path.Combine(appDir, name), "old " + name);
            }

            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach (string name in new[] { "app.txt", "new.txt", "installer.txt" })
            {
                files[name] = "new " + name;
            }
            TestFiles.MakePatch(Path.Combine(updatesDir, "2", "patch.rex"), ops, files);
        }

        string AppFile(string name)
        {
            string path = Path.Combine(appDir, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void ApplyPatchReplacesDeletesAndAddsThenRemovesThePatchFolder()
        {
            // The delete takes "null" as its archive file, and replacing new.txt, which the app
            // lacks, adds it.
            MakeAppAndPatch(new[] { "replace", "app.txt", "app.txt" }, new[] { "delete", "old.txt", "null" }, new[] { "replace", "new.txt", "new.txt" });

            Client.PatchApplyResult result = client.ApplyPatch(patch, appDir, updatesDir + "\\" + patch.version);

            Assert.True(result.overallResult);
            Assert.Equal(new[] { "new app.txt", null, "new new.txt", "old installer.txt" },
                new[] { AppFile("app.txt"), AppFile("old.txt"), AppFile("new.txt"), AppFile("installer.txt") });
            // A successful apply removes the version folder together with its archive.
            Assert.False(Directory.Exists(Path.Combine(updatesDir, "2")));
        }

        [Fact]
        public void ApplyPatchRollsBackWhenALaterOperationFails()
        {
            // The third op names absent.txt, which the archive lacks, so it fails after the first
            // two have succeeded.
            MakeAppAndPatch(new[] { "replace", "app.txt", "app.txt" }, new[] { "delete", "old.txt", "null" }, new[] { "replace", "installer.txt", "absent.txt" });

            Client.PatchApplyResult result = client.ApplyPatch(patch, appDir, updatesDir + "\\" + patch.version);

            Assert.False(result.overallResult);
            Assert.False(result.rollbackFailed);
            Assert.EndsWith("installer.txt", result.targetFileFailed);
            // Both earlier operations are undone: app.txt is old again and old.txt is back.
            Assert.Equal(new[] { "old app.txt", "old old.txt", "old installer.txt" },
                new[] { AppFile("app.txt"), AppFile("old.txt"), AppFile("installer.txt") });
        }

        [Fact]
        public void ApplyInstallerPatchAppliesOnlyInstallerOperationsAndKeepsThePatchFolder()
        {
            MakeAppAndPatch(new[] { "replace", "app.txt", "app.txt" }, new[] { "ui-replace", "installer.txt", "installer.txt" });

            // Only the ui-replace op runs; the plain replace of app.txt is skipped and the archive
            // stays in place.
            Client.PatchApplyResult result = client.ApplyInstallerPatch(patch, appDir, updatesDir + "\\" + patch.version);

            Assert.True(result.overallResult);
            Assert.Equal(new[] { "old app.txt", "new installer.txt" }, new[] { AppFile("app.txt"), AppFile("installer.txt") });
            Assert.True(File.Exists(Path.Combine(updatesDir, "2", "patch.rex")));
        }
    }
}
