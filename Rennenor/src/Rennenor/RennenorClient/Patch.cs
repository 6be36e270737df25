/*
 * Carries the outcome of a patch query: an inherited result flag, the parsed list of patches and
 * the raw XML reply text. Each Patch holds one update's metadata, with integer version and minimum
 * version fields beside string URL, size and hash fields.
 */
using System.Collections.Generic;

namespace Rennenor.RennenorClient
{
    class PatchReply : Reply
    {
        public List<Patch> patches;
        public string xmlReply;

        public PatchReply(bool _result, List<Patch> _patches, string _xmlReply)
        {
            result = _result;
            patches = _patches;
            xmlReply = _xmlReply;
        }

        /// <summary>
        /// True only when the list holds at least one patch; patches must be non-null.
        /// </summary>
        public bool IsPatchAvailable()
        {
            if (patches.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    class Patch
    {
        public int id;
        public string appName;
        public string platform;
        /// <summary>
        /// Integer build number; the installer uses it to name the subfolder of the updates
        /// directory passed to ApplyPatch.
        /// </summary>
        public int version;
        public string userReadableVersion;
        public string patchURL;
        public string patchFileSize;
        public string patchHash;
        public int minVerReq;

        public Patch(int _id, string _appName, string _platform, int _version, string _userReadableVersionNum, string _patchURL, string _patchFileSize, string _patchHash, int _minVerReq)
        {
            id = _id;
            appName = _appName;
            platform = _platform;
            version = _version;
            userReadableVersion = _userReadableVersionNum;
            patchURL = _patchURL;
            patchFileSize = _patchFileSize;
            patchHash = _patchHash;
            minVerReq = _minVerReq;
        }
    }
}
