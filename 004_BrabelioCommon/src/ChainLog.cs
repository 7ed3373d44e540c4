/*
 * Manages the updater's chain log inside a staging directory. ResolveFromStaging builds the log's
 * path. ArchiveOld renames a non-empty log to update-chain-<timestamp>.log in the same folder and
 * then prunes the older archives.
 */
using System;
using System.IO;

namespace Brabelio.Common
{
    public static class ChainLog
    {
        private const string ArchivePrefix = "update-chain-";
        private const string ArchiveSuffix = ".log";

        public static string ResolveFromStaging(string stagingDir)
        {
            return Path.Combine(stagingDir, Constants.UpdaterLogFile);
        }

        public static void ArchiveOld(string chainLogPath)
        {
            try
            {
                if (string.IsNullOrEmpty(chainLogPath)) return;
                if (!File.Exists(chainLogPath)) return;
                var fi = new FileInfo(chainLogPath);
                if (fi.Length <= 0) return;
                string dir = Path.GetDirectoryName(chainLogPath);
                // The timestamp goes down to milliseconds, so two archives made within the same
                // second still get different names.
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
                string dest = Path.Combine(dir, ArchivePrefix + ts + ArchiveSuffix);
                File.Move(chainLogPath, dest);
                string[] logs = Directory.GetFiles(dir, "update-chain-*.log");
                // Sorts the archives newest first by last-write time. The loop then deletes
                // everything from index 1 on, keeping a single archive. Every failure is
                // swallowed, so archiving never throws to the caller.
                Array.Sort(logs, delegate(string a, string b) { return File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)); });
                for (int i = 1; i < logs.Length; i++)
                {
                    try { File.Delete(logs[i]); } catch { }
                }
            }
            catch { }
        }
    }
}
