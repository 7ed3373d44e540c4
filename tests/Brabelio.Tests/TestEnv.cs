/*
 * Gives each test its own temporary root directory and points the process-wide XDG_CONFIG_HOME,
 * XDG_DATA_HOME, SCHTASKS_STUB_DIR and PATH variables into it, so code under test reads and writes
 * only there. The uninstall registry key is cleared both when an instance is built and when it is
 * disposed. Test classes derive from this type, and xUnit builds a fresh instance for each test.
 * The helpers create folders and files, snapshot directory trees for comparison, run external
 * programs, pack archives with 7za, assemble an installer payload, and start processes under a
 * chosen image name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brabelio.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brabelio.Tests
{
    // 每个测试一个临时根目录；Mono 下 %APPDATA% / %LOCALAPPDATA% 取自 XDG_CONFIG_HOME / XDG_DATA_HOME。
    // stubs/ 排在 PATH 最前（schtasks/tasklist/taskkill 替身），计划任务落在本测试的目录里。
    public class TestEnv : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every instance gets a distinct
        /// folder under the temp path.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brabelio-test-" + Guid.NewGuid().ToString("N"));
        public readonly FileLogger Log;

        public TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("appdata"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("localappdata"));
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", Path.Combine(Root, "schtasks"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Environment variables outlive each instance within the process, so this prefix check
            // stops PATH from growing by one entry per test. The separator is the Unix ':'.
            if (!path.StartsWith(StubsDir)) Environment.SetEnvironmentVariable("PATH", StubsDir + ":" + path);
            RegistryStore.DeleteUninstallKey(Constants.DefaultAppId);
            Log = new FileLogger(Path.Combine(Root, "test.log"), false);
        }

        /// <summary>
        /// This is resolved once per process, and a missing folder makes FindUp throw inside the
        /// type initializer.
        /// </summary>
        public static readonly string StubsDir = FindUp("stubs");

        public static string FindUp(string name)
        {
            // Walks from the assembly base directory through each parent until GetDirectoryName
            // returns null at the root. The nearest ancestor that holds the folder wins.
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (Directory.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
            throw new DirectoryNotFoundException(name);
        }

        public string Dir(string name)
        {
            string d = Path.Combine(Root, name);
            // CreateDirectory does nothing when the folder exists, so repeated calls with the same
            // name are harmless.
            Directory.CreateDirectory(d);
            return d;
        }

        public string Write(string path, string text)
        {
            // Creating the parent first lets callers pass nested paths such as res/a.txt. An
            // existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // 目录树快照：相对路径（文件带内容），排序后便于整体比较
        public static string[] Tree(string dir)
        {
            // Each entry is made relative by cutting the root plus one separator, so dir must have
            // no trailing separator. Files get "=content" and folders get "/", so a folder with
            // res/a.txt yields "res/" and "res/a.txt=...".
            return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(dir.Length + 1) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/")).OrderBy(s => s).ToArray();
        }

        public static int Run(string file, string args)
        {
            // Standard output is drained and discarded before WaitForExit so a chatty child cannot
            // block on a full pipe. Only the exit code is returned.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // 以 7za 打包 srcDir 的内容
        public string Pack(string srcDir, string archive)
        {
            // The "*" wildcard adds the folder's contents, not the folder itself, so entries sit
            // at the archive root.
            Assert.Equal(0, Run("7za", "a \"" + archive + "\" \"" + Path.Combine(srcDir, "*") + "\""));
            return archive;
        }

        // 安装器缓存 payload：manifest + app.7z（主程序、卸载器、resources）+ 指向 /usr/bin/7za 的 7za.exe
        public string BuildSetupPayload(string payloadDir, string version)
        {
            string src = Dir("payload-src");
            Write(Path.Combine(src, "brabelio.exe"), "main " + version);
            Write(Path.Combine(src, Constants.UninstallExeName), "uninstaller");
            Write(Path.Combine(src, "resources", "app.dat"), "data");
            Directory.CreateDirectory(payloadDir);
            Pack(src, Path.Combine(payloadDir, Constants.PayloadArchiveName));
            Write(Path.Combine(payloadDir, Constants.PayloadManifestFile),
                "{\"appId\":\"" + Constants.DefaultAppId + "\",\"productName\":\"归豆加速器\",\"version\":\"" + version
                + "\",\"publisher\":\"Brabelio\",\"exeName\":\"brabelio.exe\",\"agreementUrl\":\"https://manifest/agreement\"}");
            // -f replaces any existing link, so rebuilding into the same payload folder does not
            // fail.
            Assert.Equal(0, Run("ln", "-sf /usr/bin/7za \"" + Path.Combine(payloadDir, Constants.SevenZipExeName) + "\""));
            // The ready marker is written last, after the archive, manifest and 7za link are in
            // place.
            Write(Path.Combine(payloadDir, Constants.PayloadReadyFile), "ready");
            return payloadDir;
        }

        // 以产品镜像名运行的进程（/bin/sleep 的副本）
        public Process StartFakeImage(string exeName)
        {
            string exe = Path.Combine(Dir("running"), exeName);
            File.Copy("/bin/sleep", exe, true);
            Assert.Equal(0, Run("chmod", "+x \"" + exe + "\""));
            // Sleeping 60 seconds keeps the process alive through the test. The caller owns the
            // returned Process.
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        public virtual void Dispose()
        {
            RegistryStore.DeleteUninstallKey(Constants.DefaultAppId);
            // Failures to delete the root are swallowed so cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
