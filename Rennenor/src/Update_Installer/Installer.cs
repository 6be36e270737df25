/*
 * Applies a downloaded update on a background thread and exposes progress through two flags. Start
 * launches Run, which pings the update server, reads the local patch description, checks that the
 * patch file is present and then applies the first patch. Every exit path shows a message on
 * failure and sets IsFinished, with OverallResult holding the outcome. Callers poll IsFinished
 * before trusting OverallResult, which starts true.
 */
using System;
using Rennenor.RennenorClient;
using System.Windows.Forms;
using Update_Installer.Properties;
using System.Threading;

namespace Update_Installer
{
    class Installer
    {
        Client rennenorClient;
        Thread installThread;
        bool overallResult = true;
        bool isFinished = false;
        string appRootDir;
        string updatesDir;
        int curVersion;
        string patchXmlFilePath;

        public Installer(
            string _appRootDir,
            string _updatesDir,
            int _curVersion,
            string _patchXmlFilePath
            )
        {
            appRootDir = _appRootDir;
            updatesDir = _updatesDir;
            curVersion = _curVersion;
            patchXmlFilePath = _patchXmlFilePath;

            try
            {
                // Later relative paths resolve against the application root; a missing directory
                // only shows a message and construction continues.
                System.Environment.CurrentDirectory = appRootDir;
            }
            catch (Exception e)
            {
                MessageBox.Show("Directory not found: " + appRootDir, "Fragment Sync Update Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public bool OverallResult
        {
            get
            {
                return overallResult;
            }
        }

        public bool IsFinished
        {
            get
            {
                return isFinished;
            }
        }

        public void Start()
        {
            installThread = new Thread(this.Run);
            installThread.Start();
        }

        protected void Run()
        {
            rennenorClient = new Client("http://updates.example/ClientInterface/");

            if (!rennenorClient.PingServer().result)
            {
                MessageBox.Show("Ping failed.");
                overallResult = false;
                isFinished = true;
                return;
            }

            PatchReply patchReply = rennenorClient.QueryPatchLocal(patchXmlFilePath);
            if (!patchReply.IsPatchAvailable())
            {
                // Deleting the updates directory makes the next attempt download the update again;
                // a failed delete is ignored.
                MessageBox.Show("QueryPatchLocal failed. Update will be re-downloaded, please try installing again.");
                overallResult = false;
                isFinished = true;
                try
                {
                    System.IO.Directory.Delete(updatesDir, true);
                }
                catch (Exception e)
                {
                    // do nothing; it's already deleted
                }
                return;
            }

            try
            {
                // Only the first patch of the reply is applied.
                Patch patch = patchReply.patches[0];
                string patchFileName = rennenorClient.HavePatch(updatesDir, patch);
                // A null name is treated as failure.
                if (patchFileName == null)
                {
                    MessageBox.Show("HavePatch check failed.");
                    overallResult = false;
                    isFinished = true;
                    return;
                }

                Client.PatchApplyResult patchApplyResult = null;
                try
                {
                    // The patch's version names the subfolder, e.g. version 12 under C:\Updates
                    // gives C:\Updates\12.
                    patchApplyResult = rennenorClient.ApplyPatch(patch, appRootDir, updatesDir + "\\" + patch.version);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    overallResult = false;
                    isFinished = true;
                    return;
                }
                // The overall result follows the apply result and is assigned before isFinished.
                overallResult = patchApplyResult.overallResult;

                isFinished = true;

                return;
			}
			catch (Exception e)
			{
                // Catches failures outside ApplyPatch, such as from HavePatch or reading the patch
                // list.
                MessageBox.Show(e.Message);
                overallResult = false;
                isFinished = true;
			}
        }
    }
}
