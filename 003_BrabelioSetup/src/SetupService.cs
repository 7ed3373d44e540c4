/*
 * Drives one installation from start to finish. It confirms that an installer payload exists and
 * that the cached copy is ready, then loads the manifest, checks the chosen folder, and checks
 * that the archive size matches its source and that the drive has free space. After that it
 * extracts the archive with 7-Zip and registers shortcuts, autostart and the uninstall entry. The
 * manifest and the last successful install folder and executable are kept on the instance, so
 * `ReadManifest` shapes `MainExeName` and only a completed `Run` enables `LaunchInstalled`. A
 * failed run reports through `onError` after a rollback that removes files only from a folder that
 * was empty before the install.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Brabelio.Common;

namespace Brabelio.Setup
{
    // 安装流水线：payload 就绪等待、安装目录校验、解压安装、快捷方式/自启/卸载入口、失败回滚。
    public sealed class SetupService
    {
        private readonly FileLogger _log;
        /// <summary>
        /// Stays null until `ReadManifest` runs, so `MainExeName` before that falls back to the
        /// constant name.
        /// </summary>
        private PayloadManifest _manifest;        // 只读：经 Manifest 属性暴露
        /// <summary>
        /// This and `_lastExeName` are set only at the end of a successful `Run`, and
        /// `LaunchInstalled` refuses to start anything while either is empty.
        /// </summary>
        private string _lastInstallDir;
        private string _lastExeName;

        public SetupService(FileLogger log) { _log = log; }

        // 只读
        public PayloadManifest Manifest { get { return _manifest; } }

        // ── 基础探测 ────────────────────────────────────────────────
        // 安装器是否携带安装内容来源：内嵌 payload / ..\payload 目录 / resources\payload 目录 / 现成 manifest
        public bool HasPayload()
        {
            // Sources are checked in order and the first hit wins, so an embedded payload never
            // touches the disk probes.
            if (EmbeddedPayload.HasPayloadSource()) return true;
            string exeDir = PathRules.CurrentExeDir();
            if (Directory.Exists(Path.GetFullPath(Path.Combine(exeDir, "..", Constants.PayloadDirName)))) return true;
            if (Directory.Exists(Path.Combine(exeDir, "resources", Constants.PayloadDirName))) return true;
            return File.Exists(PathRules.PayloadManifest());
        }

        // 缓存 payload 是否生效可用（.payload_ready + 无 app/ 目录）
        public bool IsPayloadReady()
        {
            string payload = PathRules.PayloadDir();
            if (File.Exists(Path.Combine(payload, Constants.PayloadReadyFile))) return true;
            // When no ready marker exists, an app folder beside the payload folder means the cache
            // is still unfinished, and this vetoes the manifest check below.
            if (Directory.Exists(Path.Combine(Path.GetFullPath(Path.Combine(payload, "..")), Constants.SetupCacheAppDirName))) return false;
            return File.Exists(Path.Combine(payload, Constants.PayloadManifestFile));
        }

        // 等待缓存 payload 就绪：每 250ms 检查一次，最多 60s，超时报错
        public void WaitForPayloadReady()
        {
            // The readiness check runs before the deadline test, so at least one check happens
            // even with a zero timeout.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Constants.PayloadWaitTimeoutMs);
            while (true)
            {
                if (IsPayloadReady()) return;
                if (DateTime.UtcNow > deadline) throw new Exception(Lang.T("payloadTimeout"));
                Thread.Sleep(Constants.PayloadPollIntervalMs);
            }
        }

        // 读并缓存 manifest
        public PayloadManifest ReadManifest()
        {
            _manifest = PayloadManifest.Load(PathRules.PayloadManifest());
            return _manifest;
        }

        // 已安装检测（供安装器界面的「已安装 ……（本机 x）」展示）
        public InstallInfo DetectExisting()
        {
            return RegistryStore.ReadInstallInfo(Constants.DefaultAppId);
        }

        public string MainExeName()
        {
            if (_manifest != null && !string.IsNullOrEmpty(_manifest.ExeName)) return _manifest.ExeName;
            return Constants.MainAppExeNameFallback;
        }

        public bool IsAppRunning()
        {
            return ProcessUtil.IsImageRunning(MainExeName());
        }

        // 安装/卸载前自动结束本产品程序以便覆盖文件。
        // 结束 主程序 + 升级器 + 卸载器，等最多 10s 直至无残留。
        // 返回：原本无运行项或已清干净 → true；清不干净仍有残留 → false（调用方会报错中止）
        public bool CloseRunningSetupApps()
        {
            // Before `ReadManifest` this is the fallback name, so an earlier call may miss a main
            // program whose manifest name differs.
            string mainExe = MainExeName();
            string[] targets = new string[] { mainExe, Constants.UpdaterExeName, Constants.UninstallExeName };
            bool hadRunning = false;
            foreach (string exe in targets)
            {
                try
                {
                    // If the probe itself throws, `hadRunning` stays false for that image, and the
                    // warning path below skips it.
                    if (ProcessUtil.IsImageRunning(exe))
                    {
                        hadRunning = true;
                        ProcessUtil.KillImageTree(exe);
                        _log.Log("已结束运行中的本产品程序: " + exe);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("结束 " + exe + " 失败（继续）: " + ex.Message);
                }
            }
            // When nothing was running the method returns at once, with no polling and no extra
            // wait.
            if (!hadRunning) return true;
            // Polls every 500 ms for up to 10 s. A process that exits after 2 s ends the loop
            // then, and the final check comes about 1 s later.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(10000);
            while (DateTime.UtcNow < deadline)
            {
                bool residual = false;
                foreach (string exe in targets)
                {
                    if (ProcessUtil.IsImageRunning(exe)) { residual = true; break; }
                }
                if (!residual) break;
                System.Threading.Thread.Sleep(500);
            }
            System.Threading.Thread.Sleep(1000);  // 额外 1s，等进程镜像释放文件句柄
            bool still = false;
            // The final verdict rests only on this check after the grace sleep, not on the polling
            // loop.
            foreach (string exe in targets) { if (ProcessUtil.IsImageRunning(exe)) { still = true; break; } }
            if (still)
            {
                _log.Warn("结束本产品程序超时，仍有实例在运行");
                return false;
            }
            return true;
        }

        // ── 安装目录守卫 ───────────────────────────────────────────
        // 拒绝根目录/系统目录/非法字符/不可写目录；Reason 由调用方经 Lang 翻译。
        public DirCheckResult ValidateInstallDir(string installDir)
        {
            DirCheckResult r = new DirCheckResult();
            string full;
            // A null path becomes an empty string, and `GetFullPath` rejects it, so null and empty
            // both report "badchar".
            try { full = Path.GetFullPath(installDir ?? ""); }
            catch { r.Reason = "badchar"; return r; }
            // For example, "D:\" resolves to its own root and is rejected as "root".
            if (string.IsNullOrEmpty(full) || PathRules.SamePath(full, Path.GetPathRoot(full)))
            { r.Reason = "root"; return r; }
            // 非法字符：去掉盘符「X:」前缀与路径分隔符后逐字符校验其余部分
            string rest = full;
            // Only a colon at index 1 is removed. For "D:\Apps\Bra*", `rest` becomes "AppsBra*"
            // and the '*' gives "badchar".
            if (rest.Length >= 2 && rest[1] == ':') rest = rest.Substring(2);
            rest = rest.Replace("\\", "").Replace("/", "");
            foreach (char ch in rest)
            {
                if (ch == '<' || ch == '>' || ch == '"' || ch == '|' || ch == '?' || ch == '*' || ch < 32)
                { r.Reason = "badchar"; return r; }
            }
            // Both sides are lowercased. With SystemRoot "C:\Windows", "c:\windows\temp\x" matches
            // the prefix while "c:\windowsapps" does not, because of the added backslash.
            string sys = (Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows").ToLowerInvariant();
            string lower = full.ToLowerInvariant();
            if (lower == sys || lower.StartsWith(sys + "\\"))
            { r.Reason = "sysdir"; return r; }
            bool existed = Directory.Exists(full);
            bool nonEmpty = false;
            if (existed)
            {
                // If listing fails, the folder counts as empty, which later lets a rollback delete
                // it.
                try { nonEmpty = Directory.GetFileSystemEntries(full).Length > 0; }
                catch { }
            }
            // 可写性试探：建目录 + 写删一个探针文件
            try
            {
                Directory.CreateDirectory(full);
                // The tick suffix keeps the probe name from colliding with an existing file.
                string probe = Path.Combine(full, ".brabelio_write_probe_" + DateTime.Now.Ticks.ToString());
                File.WriteAllText(probe, "probe");
                File.Delete(probe);
                if (!existed)
                {
                    // The delete is non-recursive, so it succeeds only because the probe was
                    // already removed.
                    try { Directory.Delete(full, false); }  // 试算阶段清掉刚建的空目录，避免磁盘被改动
                    catch { }
                }
            }
            catch (UnauthorizedAccessException)
            { r.Reason = "unwritable"; return r; }
            catch (Exception)
            { r.Reason = "badchar"; return r; }

            // 覆盖安装提示：所选目录与已安装目录相同
            bool overwrite = false;
            try
            {
                // Registry read errors are ignored, which leaves `Overwrite` false.
                InstallInfo ci = DetectExisting();
                if (ci != null && !string.IsNullOrEmpty(ci.InstallDir))
                    overwrite = PathRules.SamePath(ci.InstallDir, full);
            }
            catch { }

            r.Ok = true;
            r.NonEmpty = nonEmpty;
            r.Overwrite = overwrite;
            return r;
        }

        // ── 安装主流程 ──────────────────────────────────────────────
        public void Run(InstallOptions options, Action<int, string> onProgress, Action onDone, Action<string> onError)
        {
            PayloadManifest manifest = null;
            // Stays false until the folder check passes, so an early failure makes the rollback a
            // no-op.
            bool dirWasEmpty = false;
            string installDir = options != null ? options.InstallDir : "";
            try
            {
                Report(onProgress, 0, "");
                // 缓存 payload 无效 → 安装前同步重释
                if (EmbeddedPayload.HasPayloadSource() && !EmbeddedPayload.IsCachePayloadValid())
                {
                    _log.Warn("缓存 payload 缺失或无效 → 安装前同步重释");
                    if (!EmbeddedPayload.ReleasePayloadSync(_log)) throw new Exception(Lang.T("payloadMissing"));
                }
                WaitForPayloadReady();
                manifest = ReadManifest();
                if (manifest == null) throw new Exception(Lang.T("payloadMissing"));

                // Reason codes map to localized messages, and any unlisted code falls to the
                // "dirBadchar" text.
                DirCheckResult chk = ValidateInstallDir(installDir);
                if (!chk.Ok)
                {
                    string tk;
                    switch (chk.Reason)
                    {
                        case "root": tk = Lang.T("dirRoot"); break;
                        case "sysdir": tk = Lang.T("dirSysdir"); break;
                        case "unwritable": tk = Lang.T("dirUnwritable"); break;
                        default: tk = Lang.T("dirBadchar"); break;
                    }
                    throw new Exception(tk);
                }
                // Taken from the check made before `EnsureDir`, so a folder created now still
                // counts as empty for rollback.
                dirWasEmpty = !chk.NonEmpty;

                ShellFs.EnsureDir(installDir);
                string sevenZip = PathRules.SevenZipPath();
                string archive = PathRules.PayloadArchive();
                if (!File.Exists(archive) || !File.Exists(sevenZip)) throw new Exception(Lang.T("payloadMissing"));

                // 终态自检（最终闸门）：app.7z 字节数须 = payload 源的字节数。
                // 不一致 → 再同步重释一次；缺失/失败 → 显式错误
                if (EmbeddedPayload.HasPayloadSource())
                {
                    long expected = EmbeddedPayload.App7zSourceLength();
                    long actual = new FileInfo(archive).Length;
                    // After one re-release the size is measured again, and a second mismatch
                    // aborts the install.
                    if (actual != expected)
                    {
                        _log.Warn("缓存 payload 与 payload 源不一致（磁盘 " + actual + "B / 源 " + expected + "B）→ 同步重释");
                        if (!EmbeddedPayload.ReleasePayloadSync(_log)) throw new Exception(Lang.T("payloadMissing"));
                        actual = new FileInfo(archive).Length;
                        if (actual != expected) throw new Exception(Lang.T("payloadMissing"));
                    }
                    _log.Log("payload 时效校验通过: app.7z=" + actual + "B mtime=" + File.GetLastWriteTime(archive).ToString("yyyy-MM-dd HH:mm:ss"));
                }

                // 磁盘空间预检：要求可用空间 ≥ 包体积×2，不足则拒绝安装；其它探测失败按无事处理
                try
                {
                    // For example, a 300 MB archive needs 600 MB free, and the message reports
                    // 600.
                    long need = new FileInfo(archive).Length * 2L;
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installDir)));
                    // A drive that is not ready skips the check.
                    if (drive.IsReady && drive.AvailableFreeSpace < need)
                    {
                        long mb = need / 1024L / 1024L;
                        throw new Exception(Lang.T("diskFull", new string[] { "mb", mb.ToString(CultureInfo.InvariantCulture) }));
                    }
                }
                catch (Exception dfx)
                {
                    // The exception is rethrown only if its message contains either of these
                    // character pairs. Any other failure of the probe, such as a bad root for
                    // `DriveInfo`, is ignored.
                    if (dfx.Message.Contains("磁盘") || dfx.Message.Contains("磁盤")) throw;
                }

                _log.Log("开始安装: dir=" + installDir + " archive=" + archive + " 7za=" + sevenZip);
                // Extraction progress is passed through `Report`, so a callback that throws cannot
                // abort the extraction.
                SevenZip.Extract(sevenZip, archive, installDir, delegate(int percent)
                {
                    Report(onProgress, percent, "");
                }, _log);

                long installSize = ShellFs.DirSize(installDir);
                // A measured size of 0 is stored as 1 before it goes to the uninstall registry
                // entry.
                if (installSize <= 0) installSize = 1;
                _log.Log("解压完成，安装内容 " + (installSize / 1048576L).ToString() + " MB");

                // 解压产物抽查：brabelio_uninstall.exe 存在则记录其大小
                string unPart = Path.Combine(installDir, Constants.UninstallExeName);
                if (File.Exists(unPart)) _log.Log("解压产物抽查: brabelio_uninstall.exe=" + new FileInfo(unPart).Length + "B");

                // 驱动预装：失败仅告警不阻断安装
                try { DriverInstaller.Install(installDir, _log); }
                catch (Exception dex) { _log.Warn("驱动预装异常（不阻断安装）: " + dex.Message); }

                // Shortcut and autostart failures only log warnings. The install still counts as
                // successful.
                string mainPath = Path.Combine(installDir, manifest.ExeName);

                // ── 桌面快捷方式 ──
                if (options.CreateDesktop)
                {
                    string lnkc = ShortcutHelper.CreateDesktopShortcut(mainPath, installDir, manifest.Description, manifest.ProductName);
                    if (lnkc != null) _log.Log("已创建桌面快捷方式: " + lnkc); else _log.Warn("桌面快捷方式创建失败（继续安装）");
                }
                // 开机自启（交安装器可选：AutoStart=false 不建）
                if (options.AutoStart)
                {
                    if (ScheduledTask.CreateAutoLaunch(mainPath)) _log.Log("已创建开机自启任务"); else _log.Warn("开机自启任务创建失败（继续安装）");
                }
                // 写卸载注册表入口
                if (!RegistryStore.WriteUninstallRegistry(installDir, manifest, installSize, options.Lang))
                    _log.Warn("卸载注册表写入失败（安装继续，但控制面板可能看不到入口）");
                // Runs after the registry write, whatever its result, so the language is saved
                // even when the uninstall entry failed.
                KvStore.SetMainAppLang(options.Lang);

                _lastInstallDir = installDir;
                _lastExeName = manifest.ExeName;
                // The final 100% report goes out after all registration steps and before `onDone`.
                Report(onProgress, 100, "");
                _log.Ok("安装完成: " + Path.Combine(installDir, manifest.ExeName));
                if (onDone != null) onDone();
            }
            catch (Exception ex)
            {
                _log.Error("安装失败: " + ex.Message);
                // Rollback errors are logged and ignored, so `onError` still receives the original
                // message.
                try { RollbackPartialInstall(installDir, manifest, dirWasEmpty); }
                catch (Exception rex) { _log.Warn("回滚异常（忽略）: " + rex.Message); }
                if (onError != null) onError(ex.Message);
            }
        }

        // 失败回滚：安装开始前目录本就为空 → 写入的产物全部清除；否则保留用户原有文件
        public void RollbackPartialInstall(string installDir, PayloadManifest manifest, bool dirWasEmpty)
        {
            // If the folder had content before the install, nothing is removed, including registry
            // entries.
            if (!dirWasEmpty) return;
            // A missing manifest, for example when loading failed, falls back to the default app
            // id and product name.
            string appId = manifest != null && !string.IsNullOrEmpty(manifest.AppId) ? manifest.AppId : Constants.DefaultAppId;
            string product = manifest != null && !string.IsNullOrEmpty(manifest.ProductName) ? manifest.ProductName : Constants.ProductName;
            // An install registered in another folder keeps its uninstall entry, task and shortcuts.
            InstallInfo ci = RegistryStore.ReadInstallInfo(appId);
            if (ci == null || string.IsNullOrEmpty(ci.InstallDir) || PathRules.SamePath(ci.InstallDir, installDir))
            {
                RegistryStore.DeleteUninstallKey(appId);
                ScheduledTask.DeleteAutoLaunch();
                ShortcutHelper.RemoveDesktopShortcuts(product);
            }
            // The whole folder is deleted recursively, and deletion failures are ignored.
            try { if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir)) ShellFs.RobustDeleteDir(installDir); }
            catch { }
            _log.Log("失败回滚完成（目录原本为空）");
        }

        // 进度上报容错：回调可能自身异常（界面已关闭等）——不得影响安装主流程
        private void Report(Action<int, string> onProgress, int percent, string fileLabel)
        {
            if (onProgress == null) return;
            // A null label is passed on as an empty string, and anything the callback throws is
            // swallowed.
            try { onProgress(percent, fileLabel ?? ""); } catch { }
        }

        // 安装完成后启动新装主程序
        public bool LaunchInstalled()
        {
            if (string.IsNullOrEmpty(_lastInstallDir) || string.IsNullOrEmpty(_lastExeName)) return false;
            string full = Path.Combine(_lastInstallDir, _lastExeName);
            // Starts the program with no arguments and with the install folder as its working
            // directory.
            bool ok = ProcessUtil.StartProcess(full, new string[0], _lastInstallDir, true);
            _log.Log(ok ? ("已启动主程序: " + full) : ("启动主程序失败: " + full));
            return ok;
        }
    }
}
