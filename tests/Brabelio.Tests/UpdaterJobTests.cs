/*
 * Runs whole update jobs in a child process against a fake install. Each test starts with an
 * install folder holding an old version, a staging folder and an HTTP package server. The old
 * brabelio.exe is a shell script that appends "old" to a marker file when launched, which shows a
 * relaunch happened. A test writes the task file to staging, serves zip or 7z packages, and runs
 * the updater through UpdaterHost.RunChild. It then checks the exit code, the printed "@" lines,
 * the install tree snapshot, and what is left in staging. Helpers build zip and diff packages from
 * name/content pairs and compute lowercase MD5 hex strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brabelio.Common;
using Xunit;

namespace Brabelio.Tests
{
    public class UpdaterJobTests : TestEnv
    {
        /// <summary>
        /// One server per test. Dispose stops it before the base class deletes the root folder.
        /// </summary>
        readonly PackageServer _server = new PackageServer();
        readonly string _install, _staging, _launched;
        string[] _oldTree;

        public UpdaterJobTests()
        {
            _install = Dir("install");
            _staging = Dir("staging");
            _launched = Path.Combine(Root, "launched");
            // 旧版主程序：被拉起时记一笔
            Write(Path.Combine(_install, "brabelio.exe"), "#!/bin/sh\necho old >> \"" + _launched + "\"\n");
            // The script must be executable for the updater to relaunch it.
            Assert.Equal(0, Run("chmod", "+x \"" + Path.Combine(_install, "brabelio.exe") + "\""));
            Write(Path.Combine(_install, "res", "a.txt"), "old-a");
            Write(Path.Combine(_install, "res", "gone.txt"), "old");
            Write(Path.Combine(_install, "old.txt"), "old");
            // Snapshot of the untouched install, compared after failures and cancels to prove
            // nothing changed.
            _oldTree = Tree(_install);
        }

        public override void Dispose()
        {
            _server.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Arguments alternate entry name and text, so Zip("a", "x", "b/c", "y") makes two entries.
        /// leaveOpen keeps the stream usable after disposing the archive writes its directory.
        /// </summary>
        static byte[] Zip(params string[] nameContent)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                for (int i = 0; i < nameContent.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(nameContent[i]).Open()))
                        w.Write(nameContent[i + 1]);
            return ms.ToArray();
        }

        static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        string Serve(string name, byte[] body)
        {
            // Registering a name again replaces its body. The returned URL is what the task file
            // points at.
            _server.Files[name] = body;
            return _server.BaseUrl + name;
        }

        void WriteTask(Dictionary<string, object> task)
        {
            // Every task gets the install folder and main exe name, overwriting any values the
            // caller set.
            task["installDir"] = _install;
            task["mainExe"] = "brabelio.exe";
            File.WriteAllText(Path.Combine(_staging, Constants.TaskFile), JsonUtil.Serialize(task));
        }

        int RunUpdate(out string output, bool cancel = false)
        {
            int pid;
            return UpdaterHost.RunChild(_staging, cancel, out output, out pid);
        }

        bool OldAppRelaunched()
        {
            // Polls up to 50 times at 100 ms, because the relaunched script may write after the
            // child has exited. It requires exactly one "old" line, so two launches, "old\nold",
            // return false.
            for (int i = 0; i < 50 && !File.Exists(_launched); i++) Thread.Sleep(100);
            return File.Exists(_launched) && File.ReadAllText(_launched).Trim() == "old";
        }

        // diff 包：diff.json + files/ 下的文件体 + critical.json
        static byte[] DiffZip(string target, string[] add, string[] modify, string[] delete, string badMd5For = null)
        {
            // add and modify are name/content pairs. Each pair gets an md5 record in diff.json and
            // its body under files/. The name equal to badMd5For gets the md5 of "x", so its check
            // fails.
            var entries = new List<string>();
            var map = new Dictionary<string, object>();
            foreach (var kind in new[] { "add", "modify" })
            {
                var m = new Dictionary<string, object>();
                string[] pairs = kind == "add" ? add : modify;
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    // For ("res/new.txt", "added"), this writes add["res/new.txt"] = {md5:
                    // Md5("added")} and an entry files/res/new.txt.
                    m[pairs[i]] = new Dictionary<string, object> { { "md5", pairs[i] == badMd5For ? Md5("x") : Md5(pairs[i + 1]) } };
                    entries.Add("files/" + pairs[i]);
                    entries.Add(pairs[i + 1]);
                }
                map[kind] = m;
            }
            map["delete"] = delete.Cast<object>().ToList();
            map["target_version"] = target;
            entries.Add(Constants.DiffInfoFile);
            entries.Add(JsonUtil.Serialize(map));
            // critical.json is written only when something is modified, and it lists just the
            // first modified file with its md5.
            if (modify.Length > 0)
            {
                entries.Add(Constants.CriticalFile);
                entries.Add(JsonUtil.Serialize(new Dictionary<string, object> { { "files", new Dictionary<string, object> { { modify[0], Md5(modify[1]) } } } }));
            }
            return Zip(entries.ToArray());
        }

        [Fact]
        public void Job8_TaskFileIsRequired_AndTheUpdateWaitsForTheOldApp()
        {
            string output;
            // With no task file the run exits 1. A task file that is not valid JSON also exits 1.
            Assert.Equal(1, RunUpdate(out output));
            File.WriteAllText(Path.Combine(_staging, Constants.TaskFile), "{broken");
            Assert.Equal(1, RunUpdate(out output));

            // The updater is given this 2-second sleep as its parent pid, so it waits for it to
            // end before doing anything. That is why at least 2000 ms must pass and "@state
            // waiting" must print before "@show".
            var parent = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });
            WriteTask(new Dictionary<string, object> { { "parentPid", parent.Id }, { "url", _server.BaseUrl + "missing.zip" } });
            var watch = Stopwatch.StartNew();
            int pid;
            Assert.Equal(1, UpdaterHost.RunChild(_staging, false, out output, out pid));
            Assert.True(watch.ElapsedMilliseconds >= 2000);
            Assert.True(output.IndexOf("@state waiting") < output.IndexOf("@show"));
            // The ready file records the child's own pid.
            var ready = JsonUtil.ParseObject(File.ReadAllText(Path.Combine(_staging, Constants.ReadyFile)));
            Assert.Equal(pid, JsonUtil.GetLong(ready, "pid", 0));
        }

        [Fact]
        public void Job9_FullZipUpdate_ReplacesInstallAndSweepsStaging()
        {
            byte[] pkg = Zip("brabelio.exe", "new-exe", "res/a.txt", "new-a", "resources/.update-version.json", "{\"version\":\"2.0\"}");
            WriteTask(new Dictionary<string, object> { { "url", Serve("app.zip", pkg) }, { "md5", Md5(pkg) }, { "size", pkg.Length } });
            string output;
            Assert.Equal(0, RunUpdate(out output));
            // old.txt and res/gone.txt are gone, so a full package replaces the install rather
            // than overlaying it.
            Assert.Equal(new[] { "brabelio.exe=new-exe", "res/", "res/a.txt=new-a", "resources/", "resources/.update-version.json={\"version\":\"2.0\"}" }, Tree(_install));
            Assert.Contains("@state done 100", output);
            Assert.Equal("done", Journal.Load(Path.Combine(_staging, Constants.JournalFile)).Phase);
            // After success, staging holds only the journal and the updater log.
            Assert.Equal(new[] { Constants.JournalFile, Constants.UpdaterLogFile }, Directory.GetFileSystemEntries(_staging).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void Job9_SevenZipPackage_ResumesFromPartFile()
        {
            string src = Dir("pkg7z");
            Write(Path.Combine(src, "brabelio.exe"), "new-exe");
            Write(Path.Combine(src, "res", "a.txt"), new string('n', 50000));
            byte[] pkg = File.ReadAllBytes(Pack(src, Path.Combine(Root, "app.7z")));
            // The 7z case needs the 7za name present in the install folder, linked to the system
            // binary.
            Assert.Equal(0, Run("ln", "-s /usr/bin/7za \"" + Path.Combine(_install, Constants.SevenZipExeName) + "\""));
            // A part file with the first half of the package means exactly one request with a
            // resume offset. A 9001-byte package gives "bytes=4500-" by integer division.
            File.WriteAllBytes(Path.Combine(_staging, Constants.Download7zPartName), pkg.Take(pkg.Length / 2).ToArray());
            WriteTask(new Dictionary<string, object> { { "url", Serve("app.7z", pkg) }, { "md5", Md5(pkg) }, { "size", pkg.Length } });
            string output;
            Assert.Equal(0, RunUpdate(out output));
            Assert.Equal(new[] { "bytes=" + pkg.Length / 2 + "-" }, _server.Ranges);
            Assert.Equal("new-exe", File.ReadAllText(Path.Combine(_install, "brabelio.exe")));
            Assert.Equal(50000, File.ReadAllText(Path.Combine(_install, "res", "a.txt")).Length);
            Assert.False(File.Exists(Path.Combine(_install, "old.txt")));
        }

        [Fact]
        public void FullUpdate_BadMd5Or404_FailsAndRelaunchesTheUntouchedOldApp()
        {
            byte[] pkg = Zip("brabelio.exe", "new-exe");
            // The md5 of "other" cannot match the package, so the download fails and the old app
            // is started again.
            WriteTask(new Dictionary<string, object> { { "url", Serve("app.zip", pkg) }, { "md5", Md5("other") } });
            string output;
            Assert.Equal(1, RunUpdate(out output));
            Assert.Contains("@failed 更新包下载失败: 更新包 md5 校验失败", output);
            Assert.True(OldAppRelaunched());

            // No file is registered under this name, so the server answers 404, and the install
            // must still match the original snapshot.
            WriteTask(new Dictionary<string, object> { { "url", _server.BaseUrl + "nothing.zip" } });
            Assert.Equal(1, RunUpdate(out output));
            Assert.Contains("HTTP 404", output);
            Assert.Equal(_oldTree, Tree(_install));
        }

        [Fact]
        public void Job10_DiffUpdate_AssemblesAddModifyDelete_AndRefusesABadOverlay()
        {
            // Only res/new.txt carries a wrong md5. That alone fails the whole diff, leaves the
            // install as it was, and leaves a failed marker in staging.
            byte[] bad = DiffZip("2.0", new[] { "res/new.txt", "added" }, new[] { "brabelio.exe", "new-exe" }, new[] { "old.txt" }, "res/new.txt");
            WriteTask(new Dictionary<string, object> { { "mode", "diff" }, { "diffUrl", Serve("bad.zip", bad) }, { "diffMd5", Md5(bad) } });
            string output;
            Assert.Equal(1, RunUpdate(out output));
            Assert.Equal(_oldTree, Tree(_install));
            Assert.True(File.Exists(Path.Combine(_staging, Constants.FailedFile)));

            byte[] diff = DiffZip("2.0", new[] { "res/new.txt", "added" }, new[] { "brabelio.exe", "new-exe" }, new[] { "old.txt", "res/gone.txt" });
            WriteTask(new Dictionary<string, object> { { "mode", "diff" }, { "diffUrl", Serve("diff.zip", diff) }, { "diffMd5", Md5(diff) } });
            // A leftover part as long as the package gets 416; the part is reset and the retry downloads it whole.
            File.WriteAllBytes(Path.Combine(_staging, Constants.DownloadDiffPartName), diff);
            Assert.Equal(0, RunUpdate(out output));
            // res/a.txt keeps its old content, so a diff overlays the install. The add and modify
            // are applied, and both deleted files are removed.
            Assert.Equal(new[] { "brabelio.exe=new-exe", "res/", "res/a.txt=old-a", "res/new.txt=added" }, Tree(_install));
        }

        [Fact]
        public void Job11_ChainUpdate_BuildsEachHopOnThePrevious()
        {
            // Hop 2 modifies res/new.txt, which exists only after hop 1 adds it. The final content
            // "hop2" therefore proves the hops ran in order, each on the previous result.
            byte[] hop1 = DiffZip("1.1", new[] { "res/new.txt", "hop1" }, new string[0], new[] { "old.txt" });
            byte[] hop2 = DiffZip("1.2", new string[0], new[] { "res/new.txt", "hop2" }, new[] { "res/gone.txt" });
            var steps = new List<object>
            {
                new Dictionary<string, object> { { "targetVersion", "1.1" }, { "diffUrl", Serve("hop1.zip", hop1) }, { "diffMd5", Md5(hop1) } },
                new Dictionary<string, object> { { "targetVersion", "1.2" }, { "diffUrl", Serve("hop2.zip", hop2) }, { "diffMd5", Md5(hop2) } }
            };
            WriteTask(new Dictionary<string, object> { { "mode", "chain" }, { "steps", steps } });
            string output;
            Assert.Equal(0, RunUpdate(out output));
            Assert.Equal("hop2", File.ReadAllText(Path.Combine(_install, "res", "new.txt")));
            Assert.False(File.Exists(Path.Combine(_install, "old.txt")) || File.Exists(Path.Combine(_install, "res", "gone.txt")));
            Assert.True(File.Exists(Path.Combine(_install, "brabelio.exe")));
        }

        [Fact]
        public void Job12_CancelWhileDownloading_RelaunchesOldAppAndExitsZero()
        {
            // 300000 seeded random bytes become 400000 Base64 characters that barely compress. At
            // about 5 KB per second the download lasts long enough for the cancel to land
            // mid-download.
            _server.Slow = true;
            var noise = new byte[300000];
            new Random(1).NextBytes(noise);
            byte[] pkg = Zip("brabelio.exe", Convert.ToBase64String(noise));
            WriteTask(new Dictionary<string, object> { { "url", Serve("app.zip", pkg) }, { "md5", Md5(pkg) }, { "size", pkg.Length } });
            string output;
            // A cancel during download exits 0, removes the partial download, leaves the install
            // untouched and relaunches the old app.
            Assert.Equal(0, RunUpdate(out output, true));
            Assert.Equal(_oldTree, Tree(_install));
            Assert.False(File.Exists(Path.Combine(_staging, Constants.DownloadPartName)));
            Assert.True(OldAppRelaunched());
        }

        [Fact]
        public void Job13_ReplaceFailureAfterJournal_RollsBackAndRelaunchesOldApp()
        {
            // The install's update-staging folder is never moved out, so moving the package's
            // folder of that name onto it fails after the journal exists.
            Write(Path.Combine(_install, "update-staging", "keep.txt"), "keep");
            // The snapshot is retaken so the expected tree includes update-staging/keep.txt.
            _oldTree = Tree(_install);
            byte[] pkg = Zip("brabelio.exe", "new-exe", "res/a.txt", "new-a", "update-staging/x.txt", "x");
            WriteTask(new Dictionary<string, object> { { "url", Serve("app.zip", pkg) }, { "md5", Md5(pkg) } });
            string output;
            Assert.Equal(1, RunUpdate(out output));
            Assert.Contains("@failed 更新失败，已自动恢复原版本并重新启动", output);
            Assert.Equal(_oldTree, Tree(_install));
            // The journal ends in the "rolledback" phase, and a failed marker is left in staging.
            Assert.Equal("rolledback", Journal.Load(Path.Combine(_staging, Constants.JournalFile)).Phase);
            Assert.True(File.Exists(Path.Combine(_staging, Constants.FailedFile)));
            Assert.True(OldAppRelaunched());
        }
    }
}
