/*
 * Holds helpers for the tests. NewDir makes a new empty folder under the system temp path.
 * MakePatch builds a patch archive from a list of operations and named file contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rennenor.RennenorClient.Rex;

namespace Tests
{
    static class TestFiles
    {
        public static string NewDir()
        {
            // A GUID in "N" form, 32 hex digits without hyphens, gives every call its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "rennenor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A patch archive as the update server ships it: root\files holds rennenor.xml, listing the
        // operations as { type, target, patch }, and the files that they name.
        public static void MakePatch(string archivePath, string[][] ops, Dictionary<string, string> files)
        {
            string xml = "<rennenor><client_operations>";
            foreach (string[] op in ops)
            {
                xml += "<op><type>" + op[0] + "</type><target>" + op[1] + "</target><patch>" + op[2] + "</patch></op>";
            }
            // Copied so that adding rennenor.xml leaves the caller's dictionary unchanged.
            files = new Dictionary<string, string>(files);
            files["rennenor.xml"] = xml + "</client_operations></rennenor>";

            string srcDir = NewDir();
            RexFileManager rex = new RexFileManager(srcDir);
            rex.StartNewRexFile();
            rex.AddDirectory("root");
            rex.AddDirectory("root\\files");
            foreach (KeyValuePair<string, string> file in files)
            {
                // Each file is written under its key name in a fresh source folder, then added to
                // root\files.
                File.WriteAllText(Path.Combine(srcDir, file.Key), file.Value);
                rex.AddFile("root\\files", Path.Combine(srcDir, file.Key), false, null);
            }
            // Creates the version folder, such as updates\2, when it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(archivePath));
            rex.SaveAsToDisk(archivePath, null);
            rex.CleanUpAndClose();
        }
    }
}
