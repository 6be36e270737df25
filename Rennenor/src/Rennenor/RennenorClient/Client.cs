/*
 * Client side of an update service. It pings and queries a server by appending script names and
 * query strings to rennenorUrl, turns the XML replies into PingReply and PatchReply objects, finds
 * or downloads patch archives, and applies them. ApplyPatch opens a Rex archive, reads the
 * rennenor.xml manifest out of it and runs each delete or replace operation against the
 * application root. Every completed operation is pushed onto one shared OperationLog together with
 * the path of the original's backup, so the first failure can be undone by popping that log. I/O
 * failures are appended to update_fail.log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Rennenor.RennenorClient.SlashXML;
using Rennenor.RennenorClient.SlashXML.StringTreeUtility;
using Rennenor.RennenorClient.Rex;

namespace Rennenor.RennenorClient
{
    class Client
    {
        /// <summary>
        /// Base address that script names are appended to directly, so it must already end with a
        /// separator for the request paths to be formed.
        /// </summary>
        protected string rennenorUrl;

        public Client(string _rennenorUrl)
        {
            rennenorUrl = _rennenorUrl;
        }

        public PingReply PingServer()
        {
            // An empty reply is treated as the server being unreachable.
            string xml = ServerRequest.GetXML(rennenorUrl + "Ping.php");
            if (xml == "")
            {
                return new PingReply(false, "Unable to communicate with server.");
            }

            // Any parse failure gives the same failed reply as an empty one, including a result
            // value that Convert.ToBoolean does not accept, such as "1".
            try
            {
                SlashXMLReader reader = new SlashXMLReader();
                StringTree tree = reader.LoadXMLString(xml);
                bool result = Convert.ToBoolean(tree.GetDataAt("rennenor_reply/result"));
                string message = tree.GetDataAt("rennenor_reply/data/message");

                return new PingReply(result, message);
            }
            catch (Exception)
            {
                return new PingReply(false, "Unable to communicate with server.");
            }
        }

        /// <summary>
        /// Reads a saved reply from disk as UTF-8 and parses it exactly like a server reply; a
        /// missing file or malformed content gives a failed reply with no patches and empty XML.
        /// </summary>
        public PatchReply QueryPatchLocal(string xmlFilePath)
        {
            try
            {
                string xml = File.ReadAllText(xmlFilePath, Encoding.UTF8);
                return PatchReplyFromXml(xml);
            }
            catch (Exception)
            {
                return new PatchReply(false, new List<Patch>(), "");
            }
        }

        public PatchReply QueryPatch(string appName, string platform, int curVersion, bool publicOnly)
        {
            try
            {
                string _publicOnly = "0";
                if (publicOnly)
                    _publicOnly = "1";

                // For appName "App", platform "win", curVersion 3 and publicOnly true, the request
                // ends in QueryPatch.php?app_name=App&platform=win&cur_version=3&public_only=1;
                // values are inserted as given.
                string xml = ServerRequest.GetXML(rennenorUrl + "QueryPatch.php?"
                    + "app_name="     + appName
                    + "&platform="    + platform
                    + "&cur_version=" + curVersion
                    + "&public_only=" + _publicOnly
                );
                return PatchReplyFromXml(xml);
            }
            catch (Exception)
            {
                return new PatchReply(false, new List<Patch>(), "");
            }
        }

        /// <summary>
        /// Shared parser for both query paths. An empty string or a false result gives a failed
        /// reply that still carries the raw XML; otherwise every patch child of rennenor_reply/data
        /// becomes a Patch. Exceptions from parsing or number conversion are not caught here, so
        /// the callers catch them.
        /// </summary>
        protected PatchReply PatchReplyFromXml(string xmlReply)
        {
            if (xmlReply == "")
                return new PatchReply(false, new List<Patch>(), xmlReply);
            
            SlashXMLReader reader = new SlashXMLReader();
            StringTree tree = reader.LoadXMLString(xmlReply);

            bool result = Convert.ToBoolean(tree.GetDataAt("rennenor_reply/result"));
            if (!result)
                return new PatchReply(false, new List<Patch>(), xmlReply);

            List<Patch> patches = new List<Patch>();

            int numPatches = reader.GetNumChildren("rennenor_reply/data", "patch");
            for (int i = 0; i < numPatches; i++)
            {
                // Indexed path for one patch, e.g. i = 2 gives rennenor_reply/data/patch[2]/
                // followed by the field name.
                string head = "rennenor_reply/data/patch[" + i + "]/";

                int Id = Convert.ToInt32(tree.GetDataAt(head + "id"));
                string appName = tree.GetDataAt(head + "app_name");
                string platform = tree.GetDataAt(head + "platform");
                int version = Convert.ToInt32(tree.GetDataAt(head + "version"));
                string version_userReadable = tree.GetDataAt(head + "version_user_readable");
                string patchUrl = tree.GetDataAt(head + "patch_file_url");
                string patchSize = tree.GetDataAt(head + "patch_file_size");
                string patchHash = tree.GetDataAt(head + "patch_file_hash");
                int minVerReq = Convert.ToInt32(tree.GetDataAt(head + "min_ver_req"));

                Patch newPatch = new Patch(
                    Id, appName, platform, version, version_userReadable, patchUrl, 
                    patchSize, patchHash, minVerReq
                );

                patches.Add(newPatch);
            }

            return new PatchReply(result, patches, xmlReply);
        }

        public string HavePatch(string updatesDir, Patch patch)
        {
            // slash-terminate
            if (!updatesDir.EndsWith("\\") && !updatesDir.EndsWith("/"))
                updatesDir = updatesDir + "\\";

            if (Directory.Exists(updatesDir + patch.version))
            {
                string patchFilePath = updatesDir + patch.version + "\\" + Path.GetFileName(patch.patchURL);
                if (File.Exists(patchFilePath))
                {
                    return patchFilePath;
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches the whole archive into memory, creates the target folder if needed and writes
        /// the bytes. A null download or an IOException gives false, while other exceptions reach
        /// the caller.
        /// </summary>
        public bool DownloadPatch(Patch patch, string toFilePath)
        {
            byte[] patchData = ServerRequest.Get(patch.patchURL);
            if (patchData != null)
            {
                try
                {
                    string dir = Path.GetDirectoryName(toFilePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    
                    File.WriteAllBytes(toFilePath, patchData);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// rootDir is concatenated without a separator, so it must already end with one; ApplyPatch
        /// guarantees this. Only files directly inside the backup folder are deleted, and the
        /// returned path has no trailing separator.
        /// </summary>
        protected string ResetBackupDirectory(string rootDir)
        {
            string backupDir = rootDir + "rennenor_backup";
            if (!Directory.Exists(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }
            else
            {
                string[] filenames = Directory.GetFiles(backupDir);
                foreach (string filename in filenames)
                {
                    File.Delete(filename);
                }
            }

            return backupDir;
        }

        /// <summary>
        /// Undoes logged operations by popping entries until PopOp returns null. For each entry the
        /// current target is deleted and, when a backup was recorded, the backup is moved back into
        /// its place; entries without a backup (adds, and deletes of already missing files) only
        /// have their target deleted. An IOException is logged and the loop keeps going, so one
        /// failed restore does not stop the rest; the result is false if any entry failed.
        /// </summary>
        protected bool PerformRollback(string appRootDir, OperationLog opLog)
        {
            bool success = true;
            while (true)
            {
                OperationEntry opEntry = opLog.PopOp();
                if (opEntry == null)
                    break;

                try
                {
                    if (File.Exists(opEntry.opTarget))
                        File.Delete(opEntry.opTarget);

                    if (opEntry.backupFile != null)
                        File.Move(opEntry.backupFile, opEntry.opTarget);
                }
                catch (IOException e)
                {
                    // Each failure is appended to update_fail.log in the application root, after a
                    // separator of blank lines and dashes.
                    FileStream fileStream = File.Open(appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fileStream);
                    sw.Write("\r\n\r\n----\r\n\r\n");
                    sw.Write(e.ToString());
                    sw.Close();

                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Moves the target into the backup folder rather than deleting it, so rollback can move it
        /// back. A target that is already missing counts as success and is logged with no backup;
        /// other IOExceptions are logged and return false without adding a log entry.
        /// </summary>
        protected bool PerformDeleteOp(PatchOpParams opParams)
        {
            bool success = true;

            string targetFileHash = Md5Helper.ComputeMD5HashOnFile(opParams.targetFilePath);

            // make sure we have a unique filename
            string backupPath = opParams.backupDir + targetFileHash + "." + DateTime.Now.Ticks;

            try
            {
                File.Move(opParams.appRootDir + opParams.opTarget, backupPath);
                success = true;
            }
            catch (FileNotFoundException)
            {
                backupPath = null; // nothing to restore on rollback
                success = true; // nothing to do since file is already gone
            }
            catch (IOException e)
            {
                FileStream fileStream = File.Open(opParams.appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.Write("\r\n\r\n----\r\n\r\n");
                sw.Write(e.ToString());
                sw.Close();

                success = false;
            }

            if (success)
            {
                opParams.opLog.PushOp(
                    new OperationEntry(
                        opParams.opType, 
                        opParams.targetFilePath, 
                        opParams.patchFilePath,
                        backupPath
                    )
                );
            }
            
            return success;
        }

        /// <summary>
        /// Copies the extracted patch file over the target, overwriting it. The log entry has no
        /// backup, so rollback just deletes the copied file. Only IOException is caught.
        /// </summary>
        protected bool PerformAddOp(PatchOpParams opParams)
        {
            bool success = true;

            try
            {
                File.Copy(opParams.patchFilePath, opParams.targetFilePath, true);
                success = true;
            }
            catch (IOException e)
            {
                FileStream fileStream = File.Open(opParams.appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.Write("\r\n\r\n----\r\n\r\n");
                sw.Write(e.ToString());
                sw.Close();

                success = false;
            }

            if (success)
            {
                opParams.opLog.PushOp(
                    new OperationEntry(opParams.opType, opParams.targetFilePath, opParams.patchFilePath, null)
                );
            }
            
            return success;
        }

        /// <summary>
        /// Creates the target's folder first. A target that does not exist yet is handled as an
        /// add, and opType is changed to "add" so that the log entry records it as one.
        /// </summary>
        protected bool PerformReplaceOp(PatchOpParams opParams)
        {
            if (!Directory.Exists(Path.GetDirectoryName(opParams.targetFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(opParams.targetFilePath));
            }

            if (!File.Exists(opParams.appRootDir + opParams.opTarget))
            {
                opParams.opType = "add";
                return PerformAddOp(opParams);
            }

            string targetFileHash = Md5Helper.ComputeMD5HashOnFile(opParams.targetFilePath);

            // make sure we have a unique filename
            string backupFile = opParams.backupDir + targetFileHash + "." + DateTime.Now.Ticks;

            try
            {
                File.Move(opParams.appRootDir + opParams.opTarget, backupFile);
            }
            catch (IOException e)
            {
                FileStream fileStream = File.Open(opParams.appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.Write("\r\n\r\n----\r\n\r\n");
                sw.Write(e.ToString());
                sw.Close();

                return false;
            }

            // The entry is pushed as soon as the original has been moved away and before the copy,
            // so if the copy fails, the rollback still moves the original back.
            opParams.opLog.PushOp(
                new OperationEntry(opParams.opType, opParams.targetFilePath, opParams.patchFilePath, backupFile)
            );
            
            try
            {
                File.Copy(opParams.patchFilePath, opParams.targetFilePath, true);
            }
            catch (IOException e)
            {
                FileStream fileStream = File.Open(opParams.appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.Write("\r\n\r\n----\r\n\r\n");
                sw.Write(e.ToString());
                sw.Close();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Recursive delete of the patch folder. An IOException is ignored, so leftover files do
        /// not turn an applied patch into a failure.
        /// </summary>
        protected void PerformCleanUp(string patchDir)
        {
            try
            {
                Directory.Delete(patchDir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Installer mode: only operations whose type starts with "ui-" are run, and the patch
        /// folder is kept afterwards.
        /// </summary>
        public PatchApplyResult ApplyInstallerPatch(Patch thePatch, string appRootDir, string patchDir)
        {
            return ApplyPatch(thePatch, appRootDir, patchDir, true);
        }

        public PatchApplyResult ApplyPatch(Patch thePatch, string appRootDir, string patchDir)
        {
            return ApplyPatch(thePatch, appRootDir, patchDir, false);
        }

        /// <summary>
        /// Expects the archive at patchDir plus the file name of patchURL, which is where HavePatch
        /// looks when patchDir is the version folder. It empties patchDir\rennenor_backup, extracts
        /// the manifest and runs the listed operations in order. The first failure stops the run
        /// and triggers a rollback of everything logged so far.
        /// </summary>
        public PatchApplyResult ApplyPatch(Patch thePatch, string appRootDir, string patchDir, bool updateInstallerOnly)
        {
            OperationLog opLog = new OperationLog();

            if (!appRootDir.EndsWith("\\") && !appRootDir.EndsWith("/"))
                appRootDir = appRootDir + "\\";

            if (!patchDir.EndsWith("\\") && !patchDir.EndsWith("/"))
                patchDir = patchDir + "\\";

            string patchRexFile = patchDir + Path.GetFileName(thePatch.patchURL);
            string backupDir = ResetBackupDirectory(patchDir);

            // ResetBackupDirectory returns the folder without a trailing separator; adding one
            // makes backupDir plus a hash name a file inside it.
            backupDir += "\\";

            RexFileManager rfManager = new RexFileManager(patchDir);
            rfManager.OpenFromDisk(patchRexFile, null);

            // The manifest rennenor.xml sits in the archive's root\files folder and lists the
            // operations under rennenor/client_operations.
            string plistFilePath = rfManager.ExtractFileToLocalTemp("root\\files", "rennenor.xml");
            SlashXMLReader reader = new SlashXMLReader();
            StringTree tree = reader.LoadXMLFile(plistFilePath);

            int numOps = reader.GetNumChildren("rennenor/client_operations", "op");

            bool success = true;
            string failedOnFile = null;

            for (int i = 0; i < numOps; i++)
            {
                string head = "rennenor/client_operations/op[" + i.ToString() + "]/";

                string opType = tree.GetDataAt(head + "type");
                string opTarget = tree.GetDataAt(head + "target");

                string opPatch = tree.GetDataAt(head + "patch");
                string targetFilePath = appRootDir + opTarget;

                string extractedPatchFile = null;
                // A missing patch element, or the literal text "null", means the operation takes
                // no file from the archive.
                if (opPatch != null && opPatch != "null")
                {
                    string dirName = "root\\files";
                    string fileName = opPatch;
                    // A leading separator marks a path inside the archive: "\bin\a.dll" gives
                    // dirName root\files\bin and fileName a.dll. Without one, the whole value is a
                    // file name in root\files.
                    if (opPatch[0] == '\\' || opPatch[0] == '/')
                    {
                        dirName = "root\\files" + Path.GetDirectoryName(opPatch);
                        fileName = Path.GetFileName(opPatch);
                    }

                    extractedPatchFile = rfManager.ExtractFileToLocalTemp(dirName, fileName);

                    // A failed extraction is only logged with the folder and name tried; the loop
                    // carries on and the operation runs with that value as its patch path.
                    if (extractedPatchFile == null || extractedPatchFile == "null")
                    {
                        FileStream fileStream = File.Open(appRootDir + "update_fail.log", FileMode.Append, FileAccess.Write);
                        StreamWriter sw = new StreamWriter(fileStream);
                        sw.Write("\r\n\r\n---- FAILED TO EXTRACT ----\r\n\r\n");
                        sw.WriteLine("dir = " + dirName);
                        sw.WriteLine("filename = " + fileName);
                        sw.Close();
                    }
                }

                // In installer mode "ui-replace" becomes "replace", and types without the prefix
                // are skipped. In normal mode ui- types reach the checks below unchanged, match
                // neither delete nor replace, and so do nothing.
                if (updateInstallerOnly)
                {
                    // prefix with ui is installer
                    if (opType.Substring(0, 3) != "ui-")
                    {
                        continue;
                    }
                    else
                    {
                        opType = opType.Substring(3);
                    }
                }

                // new up parameters
                PatchOpParams opParams = new PatchOpParams();
                opParams.opLog = opLog;
                opParams.thePatch = thePatch;
                opParams.appRootDir = appRootDir;
                opParams.patchDir = patchDir;
                opParams.backupDir = backupDir;
                opParams.opType = opType;
                opParams.opTarget = opTarget;
                opParams.targetFilePath = targetFilePath;
                opParams.patchFilePath = extractedPatchFile;

                // Types are compared case-insensitively; any type other than delete or replace,
                // including a plain add, is skipped.
                if (opType.ToLower() == "delete")
                {
                    bool deleteOpSuccess = PerformDeleteOp(opParams);
                    if (deleteOpSuccess)
                        continue;
                    else
                    {
                        failedOnFile = targetFilePath;
                        success = false;
                        break;
                    }
                }
                else if (opType.ToLower() == "replace")
                {
                    bool replaceOpSuccess = PerformReplaceOp(opParams);
                    if (!replaceOpSuccess)
                    {
                        failedOnFile = targetFilePath;
                        success = false;
                        break;
                    }
                }
            }

            // The archive is closed before rolling back. The result reports failure, whether the
            // rollback itself failed, and the target path that stopped the run.
            if (!success)
            {
                rfManager.CleanUpAndClose();
                bool rollBackSuccess = PerformRollback(appRootDir, opLog);
                return new PatchApplyResult(false, !rollBackSuccess, failedOnFile);
            }

            // manually dispose and release, so we can delete files
            rfManager.CleanUpAndClose();
            rfManager = null;

            // only keep update directory when did an installer patch (it just updated the installer's code itself)
            if (!updateInstallerOnly)
                PerformCleanUp(patchDir);

            return new PatchApplyResult(true, false, null);
        }

        /// <summary>
        /// Outcome of ApplyPatch. rollbackFailed and targetFileFailed are only set when
        /// overallResult is false; on success they are false and null.
        /// </summary>
        public class PatchApplyResult
        {
            public bool overallResult;
            public bool rollbackFailed;
            public string targetFileFailed;

            public PatchApplyResult(
                bool _overallResult,
                bool _rollbackFailed,
                string _targetFileFailed)
            {
                overallResult = _overallResult;
                rollbackFailed = _rollbackFailed;
                targetFileFailed = _targetFileFailed;
            }
        }

        /// <summary>
        /// One instance per operation. opLog is the single log shared by every operation of one
        /// ApplyPatch run, and the Perform methods may change opType before it is logged.
        /// </summary>
        public class PatchOpParams
        {
            public OperationLog opLog;
            public Patch thePatch;
            public string appRootDir;
            public string patchDir;
            public string backupDir;
            public string opType;
            public string opTarget;
            public string targetFilePath;
            public string patchFilePath;
        }
    }
}
