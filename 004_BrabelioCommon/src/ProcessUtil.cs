/*
 * Finds, waits on and stops Windows processes, checks for administrator rights and launches
 * programs. Image-level checks and kills shell out to tasklist and taskkill through ProcessRunner,
 * while ListMainProcessPids queries WMI so it can filter by command line; HasOtherMainInstance and
 * KillAllMainInstances both build on that list and skip the caller's own PID. Failures are folded
 * into false, an empty or partial list, or 0 rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Threading;

namespace Brabelio.Common
{
    /// <summary>
    /// 进程枚举 / 按 PID 精确等待 / PID kill / 主程序按 CommandLine 区分
    /// （跳过 uninstall + --type= 子进程）。
    /// </summary>
    public static class ProcessUtil
    {
        // === tasklist / taskkill ===

        public static bool IsImageRunning(string exeName)
        {
            if (string.IsNullOrEmpty(exeName)) return false;
            // tasklist prints matching rows as CSV without a header; the name is then searched
            // case-insensitively in that text, so any output containing it counts as running.
            var so = ProcessRunner.RunCapture("tasklist", new[] { "/FI", "IMAGENAME eq " + exeName, "/FO", "CSV", "/NH" }, 10000);
            if (string.IsNullOrEmpty(so)) return false;
            return so.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool KillImageTree(string exeName)
        {
            if (string.IsNullOrEmpty(exeName)) return false;
            bool ok = ProcessRunner.RunOk("taskkill", new[] { "/F", "/T", "/IM", exeName }, 15000);
            // The half-second pause follows only a successful taskkill, giving the killed
            // processes a moment before the caller continues.
            if (ok) Thread.Sleep(500);
            return ok;
        }

        public static bool KillPidTree(int pid)
        {
            if (pid <= 0) return false;
            return ProcessRunner.RunOk("taskkill", new[] { "/PID", pid.ToString(CultureInfo.InvariantCulture), "/T", "/F" }, 15000);
        }

        // === byPid 的存在判定 / 等待 ===

        public static bool IsPidAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using (var p = Process.GetProcessById(pid))
                    return !p.HasExited;
            }
            catch
            {
                return false;
            }
        }

        public static bool WaitPidExit(int pid, int timeoutMs, int pollMs)
        {
            // A non-positive PID counts as already exited. Example: timeoutMs 5000 and pollMs 200
            // give about 26 checks; liveness is tested before the deadline, so a process gone
            // exactly at the limit still returns true.
            if (pid <= 0) return true;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (!IsPidAlive(pid))
                    return true;
                if (DateTime.UtcNow >= deadline)
                    return false;
                Thread.Sleep(pollMs);
            }
        }

        /// <summary>
        /// 按镜像名枚举当前所有「主程序实例」PID。只保留 CommandLine 非空、
        /// 且不含 "uninstall"（不区分大小写）和 "--type="（子进程标记）的进程。
        /// </summary>
        public static List<int> ListMainProcessPids(string exeName)
        {
            var result = new List<int>();
            if (string.IsNullOrEmpty(exeName)) return result;
            try
            {
                // Single quotes are doubled so the name fits inside the WQL string literal.
                string wmiLiteral = exeName.Replace("'", "''");
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='" + wmiLiteral + "'"))
                using (var col = searcher.Get())
                {
                    foreach (ManagementObject obj in col)
                    {
                        string cmd = null;
                        // A command line that cannot be read counts as empty, so that process is
                        // skipped.
                        try { cmd = obj["CommandLine"] as string; } catch { cmd = null; }
                        if (string.IsNullOrEmpty(cmd)
                            || cmd.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0
                            || cmd.IndexOf("--type=", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                        object pidObj = null;
                        try { pidObj = obj["ProcessId"]; } catch { }
                        int pid;
                        // ProcessId is converted through its invariant string form, and only
                        // positive values are kept.
                        if (pidObj != null && int.TryParse(Convert.ToString(pidObj, CultureInfo.InvariantCulture), out pid) && pid > 0)
                            result.Add(pid);
                    }
                }
            }
            catch
            {
                // WMI 不可用：返回已收集的结果
            }
            return result;
        }

        public static bool HasOtherMainInstance(string exeName, int selfPid)
        {
            var pids = ListMainProcessPids(exeName);
            foreach (int p in pids)
                if (p != selfPid) return true;
            return false;
        }

        public static void KillAllMainInstances(string exeName, int selfPid)
        {
            var pids = ListMainProcessPids(exeName);
            foreach (int p in pids)
                if (p != selfPid) KillPidTree(p);
            // The pause runs even when nothing was killed.
            Thread.Sleep(500);
        }

        // === 自身 PID / 提权判定 / spawn ===

        public static int CurrentPid()
        {
            // Returns 0 on failure; with 0 as selfPid, no real PID is excluded from the instance
            // checks.
            try { return Process.GetCurrentProcess().Id; } catch { return 0; }
        }

        /// <summary>
        /// 是否具备管理员权限：能否在 Windows 目录下创建探针文件。
        /// </summary>
        public static bool IsElevated()
        {
            // 写入 GetFolderPath(Windows) 下的探针文件（管理员可写），用完删除。
            string probeFile = null;
            try
            {
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                probeFile = Path.Combine(windowsDir, ".brabelio_elev_probe_" + Guid.NewGuid().ToString("N"));
                // CreateNew with a random GUID name cannot overwrite an existing file; succeeding
                // in creating it is the only test of rights.
                using (var fs = new FileStream(probeFile, FileMode.CreateNew, FileAccess.Write))
                {
                    fs.WriteByte(0);
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (probeFile != null)
                {
                    // Deletion also runs when creation failed; File.Delete on a missing file does
                    // not throw, and errors are swallowed anyway.
                    try { File.Delete(probeFile); } catch { }
                }
            }
        }

        public static bool StartProcess(string exePath, string[] args, string workingDir, bool detached)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = exePath;
                psi.Arguments = ProcessRunner.BuildArguments(args);
                // An empty working directory defaults to the executable's own folder.
                psi.WorkingDirectory = string.IsNullOrEmpty(workingDir)
                    ? Path.GetDirectoryName(exePath) : workingDir;
                if (detached)
                {
                    // With detached the program is started through the shell; otherwise it starts
                    // directly and without a console window.
                    psi.UseShellExecute = true;
                }
                else
                {
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                }
                // Disposing only closes this handle; the started program keeps running.
                using (var p = Process.Start(psi)) return p != null;
            }
            catch { return false; }
        }
    }
}
