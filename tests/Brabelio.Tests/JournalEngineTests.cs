/*
 * Exercises JournalEngine on real folders under the test root. The tests cover a replacement that
 * fails midway and is rolled back, main exe lookup with and without fallback, the pre-download
 * sweep under an unfinished and a finished journal, and the closing sweep. The rollback test uses
 * the update's order of moves: old entries into the old-version folder, the new exe into place,
 * then new resources from the unpacked package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabelio.Common;
using Xunit;

namespace Brabelio.Tests
{
    public class JournalEngineTests : TestEnv
    {
        [Fact]
        public void Rollback_AfterFailedStep_RestoresOldVersionFromOldDir()
        {
            string install = Dir("install"), staging = Dir("staging"), app = Dir("staging/app-1");
            Write(Path.Combine(install, "brabelio.exe"), "old-exe");
            Write(Path.Combine(install, "res", "a.txt"), "old-a");
            Write(Path.Combine(install, ".new.exe"), "new-exe");
            Write(Path.Combine(app, "brabelio.exe"), "new-exe");
            Write(Path.Combine(app, "res", "a.txt"), "new-a");
            // The listing excludes the pre-placed .new.exe, since rollback deletes it instead of
            // restoring it.
            string[] before = Tree(install).Where(s => !s.StartsWith(".new.exe")).ToArray();
            string oldDir = Path.Combine(staging, ".old-1");
            var j = new Journal { InstallDir = install, OldDir = oldDir };

            JournalEngine.DoStep(j, staging, install, "rename", Path.Combine(install, "res"), Path.Combine(oldDir, "res"), null);
            JournalEngine.DoStep(j, staging, install, "rename", Path.Combine(install, "brabelio.exe"), Path.Combine(oldDir, "brabelio.exe"), null);
            // This rename stays inside the install folder; rollback must undo it before the old
            // exe returns to the same path.
            JournalEngine.DoStep(j, staging, install, "rename", Path.Combine(install, ".new.exe"), Path.Combine(install, "brabelio.exe"), null);
            JournalEngine.DoStep(j, staging, install, "move", Path.Combine(app, "res"), Path.Combine(install, "res"), null);
            Assert.Equal("new-a", File.ReadAllText(Path.Combine(install, "res", "a.txt")));
            // A step whose source is gone fails after the retries and stays not done.
            Assert.ThrowsAny<Exception>(() => JournalEngine.DoStep(j, staging, install, "move", Path.Combine(app, "gone"), Path.Combine(install, "gone"), null));
            Journal onDisk = Journal.Load(Path.Combine(staging, Constants.JournalFile));
            Assert.Equal(new[] { true, true, true, true, false }, onDisk.Steps.Select(s => s.Done).ToArray());

            // Rollback undoes steps four to one in reverse and skips the fifth, so the install
            // tree matches the earlier listing and the package's resources return to app-1.
            JournalEngine.Rollback(j, oldDir, install, null);
            Assert.Equal(before, Tree(install));
            Assert.Equal("new-a", File.ReadAllText(Path.Combine(app, "res", "a.txt")));
            // oldDir sits directly in staging, so the phase lands in the same journal file DoStep
            // wrote.
            Assert.Equal("rolledback", Journal.Load(Path.Combine(staging, Constants.JournalFile)).Phase);
        }

        [Fact]
        public void FindRootExe_PrefersMainExe_FallsBackOnlyWhenAllowed()
        {
            string d = Dir("pkg");
            Write(Path.Combine(d, "7za.exe"), "x");
            Write(Path.Combine(d, "renamed.exe"), "a much larger main program");
            Write(Path.Combine(d, Constants.UpdaterExeName), "an even larger updater program that is auxiliary");
            // mainExe is missing, so fallback picks renamed.exe: the updater file is larger but
            // auxiliary, and the other exe is smaller.
            Assert.Equal("renamed.exe", JournalEngine.FindRootExe(d, Constants.AuxExeNames, true, "brabelio.exe"));
            Assert.Null(JournalEngine.FindRootExe(d, Constants.AuxExeNames, false, "brabelio.exe"));
            Write(Path.Combine(d, "brabelio.exe"), "m");
            Assert.Equal("brabelio.exe", JournalEngine.FindRootExe(d, Constants.AuxExeNames, false, "brabelio.exe"));
        }

        [Fact]
        public void SweepStaleArtifacts_KeepsResumeFilesAndOldDirOfUnfinishedJournal()
        {
            string s = Dir("staging");
            foreach (var d in new[] { "app-1", "hop-2", "diff-3", ".old-4", ".old-5" }) Write(Path.Combine(s, d, "f"), "x");
            foreach (var f in new[] { "download-diff.zip.0", "download-diff.zip.part.0", "download.zip.part", "download-diff.zip.part",
                                      Constants.TaskFile, Constants.ReadyFile, Constants.UpdaterLogFile }) Write(Path.Combine(s, f), "x");
            JournalEngine.PersistJournal(s, new Journal { OldDir = Path.Combine(s, ".old-4"), Phase = "moving" });

            // Five entries go: app-1, hop-2, diff-3, .old-5 and download-diff.zip.0; .old-4
            // belongs to the unfinished journal, and the .part files, task, ready marker, log and
            // journal stay.
            Assert.Equal(5, JournalEngine.SweepStaleArtifacts(s, null));
            var left = Directory.GetFileSystemEntries(s).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { ".apply-ready", ".old-4", "download-diff.zip.part", "download-diff.zip.part.0", "download.zip.part",
                                 "journal.json", "update-chain.log", "update-task.json" }, left);

            JournalEngine.PersistJournal(s, new Journal { OldDir = Path.Combine(s, ".old-4"), Phase = "done" });
            // With the phase done no old folder is needed, so .old-4 is the one deletion left.
            Assert.Equal(1, JournalEngine.SweepStaleArtifacts(s, null));
        }

        [Fact]
        public void BestEffortSweep_KeepsOnlyLogsJournalAndKeepNames()
        {
            string s = Dir("staging");
            foreach (var f in new[] { Constants.TaskFile, Constants.ReadyFile, "download.zip", "keep.me", Constants.UpdaterLogFile,
                                      "update-chain-20260101.log", Constants.JournalFile }) Write(Path.Combine(s, f), "x");
            Write(Path.Combine(s, ".old-1", "brabelio.exe"), "x");
            // The task, ready marker, download and .old-1 folder go; the journal, keep.me and both
            // chain logs stay.
            JournalEngine.BestEffortSweep(s, new List<string> { "keep.me" }, null);
            var left = Directory.GetFileSystemEntries(s).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "journal.json", "keep.me", "update-chain-20260101.log", "update-chain.log" }, left);
            // A missing staging folder must not throw, since BestEffortSweep catches any
            // exception.
            JournalEngine.BestEffortSweep(Path.Combine(s, "missing"), null, null);
        }
    }
}
