/*
 * Carries out the uninstall without any UI: it reads install info from the registry, decides which
 * directory to delete, and then removes the auto-launch task, shortcuts, uninstall registry key,
 * driver, optional user data and installation files in that fixed order. Progress, completion and
 * failure are reported only through callbacks passed to Run, which blocks and is run on a worker
 * thread by the window. After the files are gone it starts a hidden cmd.exe that kills the
 * uninstaller by image name and repeatedly removes whatever is left of the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Brabelio.Common;

namespace Brabelio.Uninstall
{
    /// 卸载器选项（来自 UI）
    public sealed class UninstallOptions
    {
        /// <summary>
        /// Off by default; the window always sets it to true before calling Run.
        /// </summary>
        public bool RemoveUserData = false; // 同时删除用户数据（登录信息、设置、日志）
    }

    /// 卸载业务逻辑（无界面依赖）
    public sealed class UninstallService
    {
        private readonly FileLogger _log;

        public UninstallService(FileLogger log)
        {
            _log = log;
        }

        /// 读取注册表中的卸载信息（不要求管理员权限）
        public InstallInfo ReadInfo()
        {
            return RegistryStore.ReadInstallInfo(Constants.DefaultAppId);
        }

        /// 解析实际要删除的安装目录。
        /// 优先使用当前 exe 所在目录：若它确实是受支持产品（或已知标准启动器名）且 resources 仍在，
        /// 则覆盖注册表 InstallLocation（修复迁移移动后注册表过时的问题）。
        public string ResolveInstallDir(string registryDir, string productExeName)
        {
            // Three checks in order of preference: the running exe's folder when it holds both the
            // product exe and a "resources" folder; else that folder when the running exe itself
            // has the product name and "resources" exists; else the registry path. Example:
            // registry says C:\A but the product exe and resources sit beside the uninstaller in
            // D:\B, so D:\B is returned and the mismatch is logged. Null comes back only when
            // neither folder check passes and the registry value is null or empty.
            string currentDir = PathRules.CurrentExeDir();
            string currentName = Path.GetFileName(PathRules.CurrentExePath()) ?? "";
            bool nameKnown = !string.IsNullOrEmpty(productExeName) &&
                string.Equals(currentName, productExeName, StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(productExeName) &&
                File.Exists(Path.Combine(currentDir, productExeName)) &&
                Directory.Exists(Path.Combine(currentDir, "resources")))
            {
                if (!string.IsNullOrEmpty(registryDir) && !PathRules.SamePath(registryDir, currentDir))
                {
                    _log.Warn("注册表安装目录(" + registryDir + ")与实际运行目录(" + currentDir + ")不一致，按实际目录卸载");
                }
                return currentDir;                
            }

            if (nameKnown && Directory.Exists(Path.Combine(currentDir, "resources")))
            {
                return currentDir;      
            }

            // The registry path is returned as is, without checking that it exists.
            if (!string.IsNullOrEmpty(registryDir))
            {
                _log.Warn("当前 exe 位置非标准安装目录，按注册表 InstallLocation 卸载: " + registryDir);
                return registryDir;         
            }
            return null;
        }

        /// 本产品主程序 exe 文件名（来自 ExePath）
        public string GuessMainExeName(InstallInfo info)
        {
            try
            {
                // Only a path ending in ".exe" (any case) is trusted; the try/catch also covers
                // Path.GetFileName throwing on a malformed path, and both cases fall back to the
                // constant name.
                if (info != null && !string.IsNullOrEmpty(info.ExePath) &&
                    info.ExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileName(info.ExePath);
                }
            }
            catch { }
            return Constants.MainAppExeNameFallback;
        }

        /// 是否正在运行可能影响卸载器的本产品进程
        public bool IsMainAppRunning(string mainExeName)
        {
            // The current process id is passed so that the uninstaller itself is not counted as a
            // running instance.
            return ProcessUtil.HasOtherMainInstance(mainExeName, ProcessUtil.CurrentPid());
        }

        public void CloseMainApp(string mainExeName)
        {
            ProcessUtil.KillAllMainInstances(mainExeName, ProcessUtil.CurrentPid());
        }

        /// 结束可能影响卸载的同名进程（安装、升级与卸载都只能有一个）
        public bool CloseRunningSetupApps(string mainExeName)
        {
            // The main exe, updater and setup names are handled the same way: each is killed with
            // its process tree if running, and a failure on one is logged without stopping the
            // others.
            string[] names = new string[] {
                mainExeName,
                Constants.UpdaterExeName,
                Constants.SetupExeName
            };
            bool any = false;
            foreach (string img in names)
            {
                try
                {
                    if (ProcessUtil.IsImageRunning(img))
                    {
                        any = true;
                        ProcessUtil.KillImageTree(img);
                        _log.Log("已结束运行中的本产品程序: " + img);
                    }
                }
                catch (Exception e) { _log.Warn("结束 " + img + " 失败（继续）: " + e.Message); }
            }
            // Nothing was running, so there is nothing to wait for and the call reports success at
            // once.
            if (!any) return true;

            // Polls every 500 ms for up to 10 seconds until none of the three images is running,
            // then waits a further second before the final check; e.g. if the last process exits
            // after 1.2 s the loop ends at its third check and the call returns after roughly 2.5
            // s.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(10000);
            while (DateTime.UtcNow < deadline)
            {
                bool still = false;
                foreach (string img in names) if (ProcessUtil.IsImageRunning(img)) { still = true; break; }
                if (!still) break;
                System.Threading.Thread.Sleep(500);
            }
            System.Threading.Thread.Sleep(1000);
            bool remain = false;
            foreach (string img in names) if (ProcessUtil.IsImageRunning(img)) { remain = true; break; }
            if (remain) _log.Warn("结束本产品程序超时，仍有实例在运行");
            // True means no listed image is still running at the final check; false means at least
            // one survived past the timeout.
            return !remain;
        }

        /// 执行卸载（阻塞，应在后台线程调用）
        public void Run(UninstallOptions options, string mainExeName,
            Action<int> onProgress, Action onDone, Action<string> onError)
        {
            try
            {
                // Install info is read again here, not taken from the window, so the directory
                // decision uses the registry as it is when the uninstall actually starts.
                InstallInfo info = ReadInfo();
                if (info == null)
                {
                    throw new Exception(Lang.T("notInstalled"));
                }
                string installDir = ResolveInstallDir(info.InstallDir, mainExeName);
                if (string.IsNullOrEmpty(installDir))
                {
                    throw new Exception(Lang.T("notInstalled") + "（无法确认安装目录）");
                }
                // Every thrown exception in this method, including the two "not installed" ones
                // above, ends in the catch below and reaches the caller only through onError with
                // its message.
                _log.Log("卸载开始: installDir=" + installDir + " removeUserData=" + (options != null && options.RemoveUserData));

                ScheduledTask.DeleteAutoLaunch();
                // Progress is split as 0 after the auto-launch task, 5 after shortcuts, 10 after
                // the registry key, and 10–100 spread across the file deletions.
                Report(onProgress, 0);

                // 1) 删除快捷方式
                ShortcutHelper.RemoveDesktopShortcuts(Constants.ProductName);
                ShortcutHelper.RemoveStartMenuShortcuts(Constants.ProductName);
                Report(onProgress, 5);

                // 2) 删除卸载注册表项
                RegistryStore.DeleteUninstallKey(Constants.DefaultAppId);   
                Report(onProgress, 10);

                // 3) 清理驱动（失败不影响卸载）
                try
                {
                    DriverInstaller.Uninstall(installDir, _log);
                }
                catch (Exception ex)
                {
                    _log.Warn("驱动清理异常（忽略，不影响卸载）: " + ex.Message);
                }

                // 4) 可选：删除用户数据目录（先于安装目录删除，避免日志文件占用导致删除失败）
                if (options != null && options.RemoveUserData)
                {
                    // The return value is ignored; RemoveUserDataDir logs and swallows its own
                    // errors, so a failure here does not stop the install directory from being
                    // deleted.
                    RemoveUserDataDir();    
                }

                // 5) 删除安装目录（尽量递归，逐文件删除以报告进度）
                RemoveInstallDir(installDir, onProgress, 10, 100);
                Report(onProgress, 100);

                // onDone runs before the 800 ms pause and the cleanup scheduling, so the window
                // can show the finished state first; an exception thrown by onDone would still be
                // routed to onError.
                if (onDone != null) onDone();

                // 6) 让窗口先显示"卸载完成"一小段时间，然后调度外部清道夫清理安装目录
                System.Threading.Thread.Sleep(800);
                // Files that could not be deleted above, such as the running uninstaller exe, are
                // left for the external cleanup command to remove.
                ScheduleSelfCleanup(installDir);            
            }
            catch (Exception e)
            {
                _log.Error("卸载失败: " + e.Message);
                if (onError != null) onError(e.Message);
            }
        }

        private void Report(Action<int> onProgress, int percent)
        {
            // Exceptions from the progress callback are swallowed so a UI problem cannot abort the
            // uninstall.
            try { if (onProgress != null) onProgress(percent); } catch { }
        }

        /// 删除用户数据目录 —— 可选功能
        public bool RemoveUserDataDir()
        {
            try
            {
                string dir = PathRules.MainAppUserDataDir();
                // A missing or empty path returns false without logging, which separates "nothing
                // to delete" from a logged failure.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                ShellFs.RobustDeleteDir(dir);
                _log.Log("已删除用户数据目录: " + dir);
                return true;
            }
            catch (Exception e)
            {
                _log.Warn("删除用户数据失败（忽略）: " + e.Message);
                return false;
            }
        }

        /// 逐文件递归删除安装目录，按进度上报
        public void RemoveInstallDir(string dir, Action<int> onProgress, int startPercent, int endPercent)
        {
            List<string> files = ShellFs.ListFilesRecursive(dir);
            // Using 1 when the directory has no files avoids dividing by zero; the loop then never
            // runs and only the final directory delete happens.
            int total = files.Count > 0 ? files.Count : 1;
            int done = 0;
            int lastReported = -1;
            foreach (string f in files)
            {
                ShellFs.RobustDeleteFile(f);
                done++;
                // The long cast keeps done times the span from overflowing on large file counts.
                // With 200 files over 10–100, file 1 gives 10 + 90/200 = 10 and file 3 gives 10 +
                // 270/200 = 11; the percent is reported only when this integer value changes.
                int percent = startPercent + (int)((long)done * (endPercent - startPercent) / total);
                if (percent != lastReported)
                {
                    lastReported = percent;
                    Report(onProgress, percent);
                }
            }
            // 最后尝试删除目录树
            ShellFs.RobustDeleteDir(dir);
        }

        /// 调度外部清道夫：等待卸载进程（与当前进程）真正退出后，再删除安装目录。
        public void ScheduleSelfCleanup(string installDir)
        {
            try
            {
                string exeName = Path.GetFileName(PathRules.CurrentExePath()) ?? "";
                // taskkill /F by image name also ends this uninstaller process, so its own exe
                // stops being locked before the directory is removed; output is discarded and "&"
                // runs the next step whether or not the kill succeeded.
                string killSelf = string.IsNullOrEmpty(exeName) ? "" :
                    ("taskkill /F /IM \"" + exeName + "\" >nul 2>&1 & ");

                // Double quotes in the path are doubled, since the path is placed inside quoted
                // cmd arguments.
                string dirArg = (installDir ?? "").Replace("\"", "\"\"");
                string tmpLog = Path.Combine(Path.GetTempPath(), "brabelio-uninstall.log");
                // The command waits about two seconds, then up to six times: if the directory
                // still exists it waits again and runs rd /s /q. If the directory survives all six
                // tries, a line is appended to the same temp log file that the uninstaller writes
                // to.
                string cleanupCmd = killSelf
                    + "ping -n 3 127.0.0.1 >nul & "
                    + "for /l %i in (1,1,6) do @if exist \"" + dirArg + "\" (ping -n 3 127.0.0.1 >nul & rd /s /q \"" + dirArg + "\" >nul 2>&1) "
                    + "& if exist \"" + dirArg + "\" echo [%date% %time%] cleanup incomplete (files still in use): \"" + dirArg + "\" >> \"" + tmpLog + "\"";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = "/c " + cleanupCmd;
                // UseShellExecute false together with CreateNoWindow starts cmd.exe without a
                // visible console; the working directory is the temp folder rather than the folder
                // being removed.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = Path.GetTempPath();
                Process p = Process.Start(psi);
                if (p != null) _log.Log("已调度自删除清道夫（安装目录: " + installDir + "）");
            }
            catch (Exception e)
            {
                _log.Warn("调度自删除失败（可手动删除安装目录）: " + e.Message);
            }
        }
    }
}
