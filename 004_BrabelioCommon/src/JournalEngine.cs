/*
 * Moves files and directories into and out of an install folder under a write-ahead journal, and
 * clears leftovers from the staging folder. DoStep appends a step to the caller's Journal, writes
 * the journal into staging, moves the entry, then marks the step done and writes again. As a
 * result the file on disk lists every move that may have started. Rollback walks that same list
 * backwards and moves each finished entry back. SweepStaleArtifacts runs before a download and
 * reads the journal to spare an old-version folder that an unfinished run still needs.
 * BestEffortSweep clears staging after success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Brabelio.Common
{
    /// <summary>
    /// 更新器的预写式替换 journal：每步先记录并落盘再动手，失败时按记录倒序回滚；另含 staging 清扫。
    /// </summary>
    public static class JournalEngine
    {
        /// <summary>
        /// The whole journal overwrites the file each time, as UTF-8 without a BOM, so the file
        /// always holds the latest full state.
        /// </summary>
        public static void PersistJournal(string stagingDir, Journal journal)
        {
            File.WriteAllText(Path.Combine(stagingDir, Constants.JournalFile), JsonUtil.Serialize(journal.ToMap()), new UTF8Encoding(false));
        }

        /// <summary>记录一步（rename/move）并落盘，再移动文件或目录；最终失败抛异常。</summary>
        public static void DoStep(Journal journal, string stagingDir, string installDir, string op, string from, string to, FileLogger log)
        {
            var step = new JournalStep { Op = op, From = from, To = to };
            journal.Steps.Add(step);
            // Write-ahead: the step is on disk before anything moves, so a crash mid-move still
            // leaves a record that rollback can read.
            PersistJournal(stagingDir, journal);
            MoveWithRetry(from, to, log);
            // Done is set only after the move returned; if MoveWithRetry throws, the step stays on
            // disk as not done and the exception reaches the caller.
            step.Done = true;
            PersistJournal(stagingDir, journal);
        }

        /// <summary>倒序撤销已完成的步骤，使安装目录恢复旧版；不抛异常，结果记入 journal 的 phase。</summary>
        public static void Rollback(Journal journal, string oldDir, string installDir, FileLogger log)
        {
            if (journal == null) return;
            if (log != null) log.Warn("开始回滚：共 " + journal.Steps.Count + " 步");
            int failed = 0;
            // Newest first, so an entry moved into a path that an earlier step emptied leaves it
            // before the earlier step moves its entry back. For example, the new exe leaves the
            // main exe path before the old exe returns there.
            for (int i = journal.Steps.Count - 1; i >= 0; i--)
            {
                JournalStep s = journal.Steps[i];
                // A step not marked done still counts when its source is gone and its target is
                // there: the move finished but the mark was never written.
                if (!s.Done && !(Exists(s.To) && !Exists(s.From))) continue;
                // Undo moves To back to From. A failed undo is counted and the loop goes on, so as
                // much of the old version as possible comes back.
                try { MoveWithRetry(s.To, s.From, log); }
                catch (Exception ex)
                {
                    failed++;
                    if (log != null) log.Error("回滚一步失败: " + ex.Message);
                }
            }
            // 落位前预置的 .new.exe 不属于旧版
            ShellFs.RobustDeleteFile(Path.Combine(installDir, Constants.NewExeName));
            journal.Phase = failed == 0 ? "rolledback" : "rollback-failed";
            // The phase is written beside oldDir, which is the staging folder when oldDir sits
            // directly in it; a failed write is swallowed so Rollback never throws.
            try { PersistJournal(Path.GetDirectoryName(oldDir), journal); } catch { }
            if (log != null)
            {
                if (failed == 0) log.Ok("回滚完成，安装目录已恢复旧版");
                else log.Error("回滚未完成：" + failed + " 步失败，旧版文件保留在 " + oldDir);
            }
        }

        /// <summary>
        /// 目录根下的主程序 exe 名：mainExe 存在即返回；allowFallback 时退回根下最大的非辅助 exe；都没有返回 null。
        /// </summary>
        public static string FindRootExe(string dir, string[] auxNames, bool allowFallback, string mainExe)
        {
            if (!string.IsNullOrEmpty(mainExe) && File.Exists(Path.Combine(dir, mainExe))) return mainExe;
            // Only a new package may name its main exe differently; the install folder is never
            // guessed, so another tool there (such as 7za.exe) is not started as the app.
            if (!allowFallback) return null;
            string best = null;
            long bestLen = -1;
            string[] files;
            try { files = Directory.GetFiles(dir, "*.exe"); }
            catch { return null; }
            foreach (string f in files)
            {
                string leaf = Path.GetFileName(f);
                if (auxNames != null && Array.Exists(auxNames, a => string.Equals(a, leaf, StringComparison.OrdinalIgnoreCase))) continue;
                long len = new FileInfo(f).Length;
                // Strictly greater, so among equal sizes the first file listed keeps the place;
                // with no candidate best stays null.
                if (len > bestLen) { best = leaf; bestLen = len; }
            }
            return best;
        }

        /// <summary>
        /// 下载前清扫上次遗留：app-/hop-/diff- 目录、分跳 diff 下载、无未完成 journal 需要的 .old- 目录。
        /// 保留任务文件、存活标记、日志与可续传的 *.part。返回删除数。
        /// </summary>
        public static int SweepStaleArtifacts(string stagingDir, FileLogger log)
        {
            Journal j = Journal.Load(Path.Combine(stagingDir, Constants.JournalFile));
            // An old-version folder is needed only while a journal exists whose phase is neither
            // done nor rolledback; a missing or unreadable journal needs none.
            string neededOld = j != null && j.Phase != "done" && j.Phase != "rolledback" ? j.OldDir : null;
            if (!string.IsNullOrEmpty(neededOld) && log != null) log.Warn("存在未完成的 journal，保留旧版目录: " + neededOld);
            var keep = new List<string> { Constants.TaskFile, Constants.ReadyFile, Constants.UpdaterLogFile, Constants.LogsDirName, Constants.JournalFile };
            return ShellFs.Sweep(stagingDir, n =>
            {
                if (n.StartsWith("app-") || n.StartsWith("hop-") || n.StartsWith(Constants.DiffUnpackDirPrefix + "-")) return true;
                // With the journal naming .old-4, a leftover .old-5 is deleted and .old-4 stays.
                if (n.StartsWith(Constants.OldDirPrefix + "-")) return !ShellFs.IsSamePath(Path.Combine(stagingDir, n), neededOld);
                // download-diff.zip.<i> is a finished hop download; download-diff.zip.part.<i>
                // is kept for resuming.
                string hop = Constants.DownloadDiffName + ".";
                if (!n.StartsWith(hop) || n.Length == hop.Length) return false;
                // Every character after the dot must be a digit, so a .part name fails here and is
                // kept; a name equal to the bare prefix was already rejected above.
                foreach (char c in n.Substring(hop.Length)) if (!char.IsDigit(c)) return false;
                return true;
            }, keep);
        }

        /// <summary>更新成功后清掉 staging 内的更新残留（keepNames、日志与 journal 记录除外）；不抛异常。</summary>
        public static void BestEffortSweep(string stagingDir, IEnumerable<string> keepNames, FileLogger log)
        {
            try
            {
                var keep = new List<string>(keepNames ?? new string[0]);
                keep.Add(Constants.UpdaterLogFile);
                keep.Add(Constants.LogsDirName);
                keep.Add(Constants.JournalFile);
                // Archived chain logs (update-chain-<ts>.log) stay with the current one.
                int n = ShellFs.Sweep(stagingDir, name => !(name.StartsWith("update-chain-") && name.EndsWith(".log")), keep);
                if (log != null) log.Log("staging 收尾清扫 " + n + " 项");
            }
            catch (Exception ex)
            {
                if (log != null) log.Warn("staging 收尾清扫异常（忽略）: " + ex.Message);
            }
        }

        private static bool Exists(string p)
        {
            return File.Exists(p) || Directory.Exists(p);
        }

        // 被占用的条目每 RetryIntervalMs 重试，最多 RetryMax 次
        private static void MoveWithRetry(string from, string to, FileLogger log)
        {
            Exception last = null;
            // The loop sleeps after every failure, including the last, then throws carrying the
            // last error; only the first failure is logged.
            for (int attempt = 1; attempt <= Constants.RetryMax; attempt++)
            {
                try { MoveOnce(from, to); return; }
                catch (Exception ex) { last = ex; }
                if (attempt == 1 && log != null) log.Warn("移动失败，重试中: " + from + "（" + last.Message + "）");
                Thread.Sleep(Constants.RetryIntervalMs);
            }
            throw new IOException("移动失败（已重试 " + Constants.RetryMax + " 次）: " + from + " → " + to + "：" + last.Message);
        }

        private static void MoveOnce(string from, string to)
        {
            // isDir is read before the move, since the source is gone afterwards; a path that is
            // neither file nor directory takes the file branch.
            bool isDir = Directory.Exists(from);
            ShellFs.EnsureDir(Path.GetDirectoryName(to));
            // Across volumes the delete of the source is checked, so a half-done move throws and
            // MoveWithRetry tries again; the copy overwrites, so a retry can copy over its own
            // earlier target.
            if (PathRules.SameVolume(from, to))
            {
                if (isDir) Directory.Move(from, to); else File.Move(from, to);
                return;
            }
            // 跨卷：先复制，再删源
            if (isDir)
            {
                string err = ShellFs.CopyDirRecursive(from, to);
                if (err != null) throw new IOException(err);
                ShellFs.RobustDeleteDir(from);
                if (Directory.Exists(from)) throw new IOException("源目录删除失败: " + from);
            }
            else
            {
                File.Copy(from, to, true);
                if (!ShellFs.RobustDeleteFile(from)) throw new IOException("源文件删除失败: " + from);
            }
        }
    }
}
