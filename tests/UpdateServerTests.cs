/*
 * Runs Client against the update server from UpdateServer.Start, on a loopback port the system
 * picks. The last test also runs the built Update_Installer.exe under Mono against it. Each test
 * starts its own server, and Dispose stops it. The ping, download and install tests share the
 * sample patches folder, while the query test writes its own patches.xml and patch files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Rennenor.RennenorClient;
using Xunit;

namespace Tests
{
    // The client and the installer against the update server stand-in, on a free loopback port.
    public class UpdateServerTests : IDisposable
    {
        /// <summary>
        /// Goes from the test output folder four levels up, then into the sample patches folder.
        /// </summary>
        static readonly string samplePatches = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/UpdateServer/patches"));
        TcpListener server;
        string serverUrl;

        Client StartServer(string patchesFolder)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint to
            // build the URL.
            server = UpdateServer.UpdateServer.Start(0, patchesFolder);
            serverUrl = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
            return new Client(serverUrl + "ClientInterface/");
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the server's accept
            // loop.
            server.Stop();
        }

        [Fact]
        public void PingServerAnswersWhileTheServerRuns()
        {
            PingReply reply = StartServer(samplePatches).PingServer();
            Assert.True(reply.result);
            Assert.Equal("Update server is up.", reply.message);

            server.Stop();
            // With the listener stopped the connection fails, and the client reports this through
            // result and message instead of throwing.
            reply = new Client(serverUrl).PingServer();
            Assert.False(reply.result);
            Assert.Equal("Unable to communicate with server.", reply.message);
        }

        [Fact]
        public void QueryPatchGivesTheNewerPatchesThatTheVersionMayTake()
        {
            string dir = TestFiles.NewDir();
            string list = "";
            // The fields are id, app, platform, version, min_ver_req and public. From version 1,
            // patches 1 (version 3, minimum 1) and 2 (version 2, minimum 1) qualify. Patch 3 needs
            // version 2, patches 4 and 5 are for another platform and app, and patch 6 is not
            // newer. Ordered by version this gives 2, then 1, and asking for public patches only
            // drops patch 1.
            foreach (string patch in new[] { "1 FragmentSync win32 3 1 0", "2 FragmentSync win32 2 1 1", "3 FragmentSync win32 4 2 1",
                "4 FragmentSync linux 2 1 1", "5 Other win32 2 1 1", "6 FragmentSync win32 1 0 1" })
            {
                string[] f = patch.Split(' ');
                list += "<patch><id>" + f[0] + "</id><app_name>" + f[1] + "</app_name><platform>" + f[2] + "</platform><version>" + f[3]
                    + "</version><version_user_readable>v" + f[3] + "</version_user_readable><file>p" + f[0] + ".rex</file><min_ver_req>"
                    + f[4] + "</min_ver_req><public>" + f[5] + "</public></patch>";
                File.WriteAllText(Path.Combine(dir, "p" + f[0] + ".rex"), "patch " + patch);
            }
            File.WriteAllText(Path.Combine(dir, "patches.xml"), "<patches>" + list + "</patches>");
            Client client = StartServer(dir);

            PatchReply reply = client.QueryPatch("FragmentSync", "win32", 1, false);

            Assert.Equal(new[] { 2, 1 }, reply.patches.Select(p => p.id));
            Patch first = reply.patches[0];
            string file = Path.Combine(dir, "p2.rex");
            Assert.Equal(serverUrl + "files/p2.rex", first.patchURL);
            // Size and hash are strings: the byte count in decimal and the MD5 of the file.
            Assert.Equal(new FileInfo(file).Length.ToString(), first.patchFileSize);
            Assert.Equal(Md5Helper.ComputeMD5HashOnFile(file), first.patchHash);
            Assert.Equal(new[] { 2 }, client.QueryPatch("FragmentSync", "win32", 1, true).patches.Select(p => p.id));
        }

        [Fact]
        public void DownloadPatchWritesThePatchBytes()
        {
            Client client = StartServer(samplePatches);
            Assert.True(client.PingServer().result);
            // The first patch offered to version 1 from the sample list.
            Patch patch = client.QueryPatch("FragmentSync", "win32", 1, false).patches[0];
            string target = Path.Combine(TestFiles.NewDir(), "2", "patch.rex");

            Assert.True(client.DownloadPatch(patch, target));
            Assert.Equal(patch.patchHash, Md5Helper.ComputeMD5HashOnFile(target));

            // The changed URL gets a 404, so the download reports false.
            patch.patchURL += ".absent";
            Assert.False(client.DownloadPatch(patch, target + ".absent"));
        }

        [Fact]
        public void InstallerAppliesTheDownloadedPatchAndExits()
        {
            string dir = TestFiles.NewDir();
            string appDir = Path.Combine(dir, "app");
            string updatesDir = Path.Combine(dir, "updates");
            Directory.CreateDirectory(appDir);
            File.WriteAllText(Path.Combine(appDir, "readme.txt"), "Fragment Sync 1.0\n");
            File.WriteAllText(Path.Combine(appDir, "obsolete.txt"), "no longer used\n");
            Client client = StartServer(samplePatches);
            PatchReply reply = client.QueryPatch("FragmentSync", "win32", 1, false);
            string replyFile = updatesDir + "-reply.xml";
            // The raw reply XML is saved for the installer, which gets this file as its last
            // argument.
            File.WriteAllText(replyFile, reply.xmlReply);
            Patch patch = reply.patches[0];
            Assert.True(client.DownloadPatch(patch, Path.Combine(updatesDir, patch.version.ToString(), Path.GetFileName(patch.patchURL))));
            // FragmentSync is still running when the installer starts, and ends a moment later
            Process fragmentSync = Process.Start("sleep", "2");

            // The arguments, each quoted, are the installer, the id of the process it waits for,
            // the app folder, the updates folder, 1 and the saved reply file.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update_Installer.exe"),
                fragmentSync.Id.ToString(), appDir, updatesDir, "1", replyFile }.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono map backslash paths and file-name case onto a Unix file
            // system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The client's requests go through this proxy, so they reach the local server whatever
            // host they name.
            start.EnvironmentVariables["http_proxy"] = serverUrl;
            Process installer = Process.Start(start);
            // An installer that hangs is killed after 60 seconds so it does not outlive the test,
            // which then fails.
            bool exited = installer.WaitForExit(60000);
            if (!exited)
            {
                installer.Kill();
            }

            Assert.True(exited);
            // After the sample patch, readme.txt is updated, obsolete.txt is deleted and the
            // version folder is removed.
            Assert.Equal("Fragment Sync 2.0\n", File.ReadAllText(Path.Combine(appDir, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "obsolete.txt")));
            Assert.False(Directory.Exists(Path.Combine(updatesDir, patch.version.ToString())));
        }
    }
}
