/*
 * Records file operations, each naming an operation type, its target, a patch file and a backup
 * file, on a last-in, first-out log that hands them back newest first.
 */
using System;
using System.Collections.Generic;
using Rennenor.RennenorClient.Rex;
using Rennenor.RennenorClient.Rex.RexFile;
using Rennenor.RennenorClient.SlashXML.StringUtility;
using Rennenor.RennenorClient.SlashXML;
using System.Windows.Forms;

namespace Rennenor.RennenorClient
{
    class OperationEntry
    {
        public string opType;
        public string opTarget;
        public string patchFile;
        public string backupFile;

        public OperationEntry(
            string _opType,
            string _opTarget,
            string _patchFile,
            string _backupFile)
        {
            opType = _opType;
            opTarget = _opTarget;
            patchFile = _patchFile;
            backupFile = _backupFile;
        }
    }

    class OperationLog
    {
        /// <summary>
        /// Kept in push order; the last element is the top of the stack.
        /// </summary>
        protected List<OperationEntry> opEntries = new List<OperationEntry>();

        public void PushOp(OperationEntry op)
        {
            opEntries.Add(op);
        }

        /// <summary>
        /// Returns the most recently pushed entry and removes it, or null once the log is empty.
        /// </summary>
        public OperationEntry PopOp()
        {
            if (opEntries.Count <= 0)
            {
                return null;
            }
            OperationEntry op = opEntries[opEntries.Count - 1];
            opEntries.RemoveAt(opEntries.Count - 1);
            return op;
        }
    }
}
