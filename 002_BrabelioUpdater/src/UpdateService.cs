/*
 * Runs an out-of-process update of an installed application from a task file in a staging
 * directory. It writes a liveness marker, waits for the parent process to exit, downloads a full
 * package, a single diff or a chain of diffs, and builds a complete new tree under staging. It
 * then swaps that tree into the install directory through a persisted journal. Run drives the
 * whole flow, calling RunChainAssembly or AssembleFromDiff to build the tree and RunReplacePhase
 * to place it. Each failure path ends in FailAndExit or FailAndExitWithRollback, and both
 * terminate the process. The UI is reached only through the ShowWindow, SetState and ShowFailed
 * delegates and UiReadySignal, while the window thread calls HandleCloseRequest and
 * NotifyWindowClosed back; fields such as _parentExited, _journal and _oldDir carry earlier
 * results to the failure handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Brabelio.Common;

namespace Brabelio.Updater
{
    // 断点续传、自解压、staging 桥接、落位/回滚全流程
    public sealed class UpdateService
    {
        /// <summary>
        /// Created at the start of Run; every other method uses it, so Run must be the first thing
        /// called.
        /// </summary>
        private FileLogger _log;
        private string _stagingDir;
        /// <summary>
        /// Loaded from the task file in Run; if loading yields null the process exits before any
        /// other member reads it.
        /// </summary>
        private UpdateTask _task;
        private string _installDir;
        // 主进程是否已确认退出（等待失败时为 false）——决定拉回旧版的入口
        private bool _parentExited;
        /// <summary>
        /// Stays null until RunReplacePhase creates it; the catch in Run uses null versus non-null
        /// to choose between a plain relaunch and a journal rollback.
        /// </summary>
        private Journal _journal;
        /// <summary>
        /// Staging folder that receives the old top-level install entries during replacement;
        /// Rollback is given it to restore them.
        /// </summary>
        private string _oldDir;
        /// <summary>
        /// Set only on the full-package path, when the URL ends in .7z ignoring case; it picks the
        /// download file names, the extractor check and the extractor itself.
        /// </summary>
        private bool _fullUse7z;

        /// <summary>
        /// Called once the parent process has exited, or at once when no pid was given; each call
        /// site checks it for null.
        /// </summary>
        public Action ShowWindow;
        /// <summary>
        /// Receives state key, percent, text and whether cancelling is offered; it is only called
        /// through Report, which swallows its exceptions.
        /// </summary>
        public Action<string, int, string, bool> SetState;
        /// <summary>
        /// Shown by FailAndExitWithRollback just before it waits for the window to close.
        /// </summary>
        public Action<string> ShowFailed;

        /// <summary>
        /// Becomes true only in the failure handler; the window thread reads it through AllowClose
        /// and HandleCloseRequest.
        /// </summary>
        private volatile bool _allowClose;
        /// <summary>
        /// Written by the window thread in HandleCloseRequest and polled by the downloader through
        /// the lambda passed to DownloadWithRetry.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Written by the worker as the update advances and read by HandleCloseRequest on the
        /// window thread.
        /// </summary>
        private volatile UpdatePhase _phase;
        /// <summary>
        /// Set once, before the first download, to the inverse of the task's Force flag.
        /// </summary>
        private bool _cancellable;
        /// <summary>
        /// Set by NotifyWindowClosed; FailAndExitWithRollback waits on it with a timeout before
        /// exiting.
        /// </summary>
        private readonly ManualResetEventSlim _closeSignal = new ManualResetEventSlim(false);

        /// <summary>
        /// Prefers the archiver next to the running updater and otherwise returns the install-dir
        /// path without checking it, so callers test File.Exists themselves.
        /// </summary>
        private string ResolveSevenZipPath()
        {
            string local = Path.Combine(AppContext.BaseDirectory, Constants.SevenZipExeName);
            if (File.Exists(local)) return local;
            return Path.Combine(_installDir, Constants.SevenZipExeName);
        }

        public bool AllowClose { get { return _allowClose; } }

        /// <summary>
        /// Returning true lets the window close. During a cancellable download a close only raises
        /// the cancel flag and returns false; the window stays open until the downloader reports
        /// Cancelled and Run relaunches the old app and exits. In every other phase the close is
        /// refused.
        /// </summary>
        public bool HandleCloseRequest()
        {
            if (_allowClose) return true;
            if (_phase == UpdatePhase.Downloading && _cancellable)
            {
                _cancelRequested = true;
                return false;
            }
            return false;
        }

        // 窗口的 OnClosed 被调用时由主线程发出（Done/Failed 的收口弹窗因此能立即关闭退出）
        public void NotifyWindowClosed() { _closeSignal.Set(); }

        /// <summary>
        /// Expects the delegates and UiReadySignal to be assigned beforehand. It does not return in
        /// practice: each path, success or failure, ends in Environment.Exit, so the return
        /// statements after those calls are never reached.
        /// </summary>
        public void Run(string stagingDir)
        {
            _stagingDir = stagingDir;
            // Makes sure the staging directory exists before the log and the liveness marker are
            // written into it.
            ShellFs.EnsureDir(stagingDir);
            _log = new FileLogger(ChainLog.ResolveFromStaging(stagingDir), true, "[更新器] ");
            _log.Log("更新器启动: staging=" + stagingDir + " self=" + PathRules.CurrentExePath());

            string taskFile = Path.Combine(stagingDir, Constants.TaskFile);
            // A null result means the task file could not be read; the updater exits with code 1
            // before any UI is asked to show.
            _task = UpdateTask.Load(taskFile);
            if (_task == null)
            {
                _log.Error("读取更新任务失败: " + taskFile);
                Environment.Exit(1);
                return;
            }
            _installDir = _task.InstallDir;
            _log.Log("更新任务: v" + _task.Version + " size=" + _task.Size + " force=" + _task.Force + " url=" + _task.Url);
            _log.Log("替换目标: install=" + _installDir + " parentPid=" + _task.ParentPid);

            // ===== 步骤 1：旧主进程退出前必须先写存活标记 =====
            try
            {
                // The marker holds this process's pid and executable path; if writing it throws,
                // the updater exits with code 1 and, per the log text, the main program gives up
                // after its own timeout.
                ReadyInfo.Write(Path.Combine(stagingDir, Constants.ReadyFile), ProcessUtil.CurrentPid(),
                                PathRules.CurrentExePath());
                _log.Ok("已写 .apply-ready 存活标记（旧主程序可安全退出）");
            }
            catch (Exception ex)
            {
                _log.Error("写存活标记失败: " + ex.Message + "（主程序等标记超时将自行取消）");
                Environment.Exit(1);
                return;
            }

            _phase = UpdatePhase.Waiting;
            // Blocks up to 5 seconds for the UI to signal readiness so the first Report has a
            // receiver; it continues even if no signal arrives.
            WaitUiReady();
            Report("waiting", 0, Lang.T("waiting"), false);

            // ===== 步骤 2：等旧主进程退出（最长 60s；未退就 failStage=parent-wait）=====
            if (_task.ParentPid > 0)
            {
                _log.Log("等待旧主进程 " + _task.ParentPid + " 退出（最长 60s）...");
                // A false result leaves _parentExited false, so RelaunchOldApp inside FailAndExit
                // will not start a second copy of the still-running old version.
                if (!ProcessUtil.WaitPidExit(_task.ParentPid, Constants.ParentWaitTimeoutMs, Constants.ParentPollIntervalMs))
                {
                    _parentExited = false;
                    FailAndExit("parent-wait", Lang.T("parentNotExit"));
                    return;
                }
                _parentExited = true;
                _log.Log("旧主进程已退出");
                Report("downloading", 0, Lang.T("downloading"), false);

                // 旧主进程退出（文件锁释放）后再显示进度窗口
                if (ShowWindow != null) ShowWindow();
                _log.Log("等待句柄释放缓冲 " + Constants.HandleGraceMs + "ms...");
                // Pauses for the handle grace period so files held by the exiting parent are
                // released before staging work begins.
                Thread.Sleep(Constants.HandleGraceMs);
            }
            else
            {
                // With no pid the parent is treated as exited, so later failures will relaunch the
                // old executable from the install directory.
                _parentExited = true;
                Report("downloading", 0, Lang.T("downloading"), false);
                if (ShowWindow != null) ShowWindow();
                _log.Warn("未指定旧主进程 pid，跳过等待（异常参数容错）");
            }

            // ===== 步骤 3：全量包空间预检（diff/chain 跳过）=====
            bool isDiff = string.Equals(_task.Mode, "diff", StringComparison.OrdinalIgnoreCase);
            bool isChain = string.Equals(_task.Mode, "chain", StringComparison.OrdinalIgnoreCase);
            // Only full packages with a known size are checked. For example, with Size at 100 MB
            // and a factor of 2.5, at least 250 MB must be free on the staging volume; a Size of 0
            // skips the check.
            if (!isDiff && !isChain && _task.Size > 0 && ShellFs.GetFreeBytes(_stagingDir) < (long)(_task.Size * Constants.DownloadDiskFactor))
            {
                FailAndExit("disk", Lang.T("insufficientDisk"));
                return;
            }

            // ===== 步骤 3.5：清扫 staging 内的残留产物 =====
            int swept = JournalEngine.SweepStaleArtifacts(_stagingDir, _log);
            if (swept > 0) _log.Log("下载前清扫残留 " + swept + " 项");

            // ===== 步骤 4：下载（可中断）+ MD5+大小双校验（增量链按跳串行）=====
            _phase = UpdatePhase.Downloading;
            // Forced updates never offer cancelling, so HandleCloseRequest just refuses the close
            // while they download.
            _cancellable = !_task.Force;
            Report("downloading", 0, Lang.T("downloading"), _cancellable);

            string extractDir;
            if (isChain)
            {
                // Null means the chain already reported the failure or cancel and exited the
                // process.
                extractDir = RunChainAssembly();
                if (extractDir == null) return; // 失败/取消已在内部处理
            }
            else
            {
                // 按 mode 选下载物与校验项：diff 用 diffUrl/diffMd5
                string dlUrl, dlMd5, dlTarget, dlPart;
                long dlSize;
                int dlMax; // 下载段占总进度的上限
                if (isDiff)
                {
                    dlTarget = Path.Combine(_stagingDir, Constants.DownloadDiffName);
                    dlPart = Path.Combine(_stagingDir, Constants.DownloadDiffPartName);
                    dlUrl = _task.DiffUrl;
                    dlMd5 = _task.DiffMd5;
                    dlSize = 0;          // diff 无独立大小；以 MD5 校验为准
                    dlMax = Constants.ProgressDiffDownloadMax;
                }
                else
                {
                    // Only the full path sets this, so for a diff it stays false and the archiver
                    // check below passes.
                    _fullUse7z = (_task.Url ?? "").EndsWith(".7z", StringComparison.OrdinalIgnoreCase);
                    dlTarget = Path.Combine(_stagingDir, _fullUse7z ? Constants.Download7zName : Constants.DownloadZipName);
                    dlPart = Path.Combine(_stagingDir, _fullUse7z ? Constants.Download7zPartName : Constants.DownloadPartName);
                    dlUrl = _task.Url;
                    dlMd5 = _task.Md5;
                    dlSize = _task.Size;
                    dlMax = Constants.ProgressDownloadMax;
                }
                // Checked before downloading, so a missing archiver fails the update before any
                // download happens.
                if (_fullUse7z && !File.Exists(ResolveSevenZipPath()))
                {
                    FailAndExit("download", Lang.T("sevenZipMissing"));
                    return;
                }

                // Starts at the expected size; the progress callback replaces it whenever the
                // downloader reports a positive size.
                long total = dlSize;
                int lastPercent = -1;
                DownloadOutcome outcome = Downloader.DownloadWithRetry(dlUrl, dlTarget, dlPart, dlSize, dlMd5,
                    (received, size) =>
                    {
                        if (size > 0) total = size;
                        // Scales the bytes received onto 0..dlMax; for example, with dlMax 50, 30
                        // MB of 60 MB gives 25. lastPercent suppresses repeat reports, so the UI
                        // updates only when the integer changes.
                        int p = total > 0 ? (int)(received * dlMax / total) : 0;
                        if (p == lastPercent) return;
                        lastPercent = p;
                        Report("downloading", p,
                            total > 0 ? "正在下载更新包 " + (received / 1048576.0).ToString("F1") + " / " + (total / 1048576.0).ToString("F1") + " MB"
                                      : Lang.T("downloading"),
                            _cancellable);
                    },
                    () => _cancelRequested, _log);

                // A user cancel relaunches the old version, deletes the partial file and exits
                // with code 0, so it is not reported as a failure.
                if (outcome.Cancelled)
                {
                    _log.Log("用户取消下载，拉回旧版并退出更新器");
                    RelaunchOldApp();
                    try { if (File.Exists(dlPart)) File.Delete(dlPart); } catch { }
                    Environment.Exit(0);
                    return;
                }
                if (!outcome.Success)
                {
                    FailAndExit("download", "更新包下载失败: " + outcome.Error);
                    return;
                }

                if (isDiff)
                {
                    // ===== diff 组装：解压 diff 包 → 基底(当前版精确文件) + 增量覆盖/删除 → app-<ts> =====
                    string diffUnz = Path.Combine(_stagingDir, Constants.DiffUnpackDirPrefix + "-" + ReadyInfo.NowMs());
                    _phase = UpdatePhase.Extracting;
                    Report("updating", Constants.ProgressDiffExtractStart, Lang.T("extracting"), false);
                    try
                    {
                        int lastExtractPercent = -1;
                        ZipExtractor.Extract(dlTarget, diffUnz, (done, size) =>
                        {
                            // Maps extraction onto 12 points after the start; for example, half of
                            // the bytes done gives start + 6. The clamp on the next line keeps
                            // rounding from passing the end value.
                            int p = size > 0 ? Constants.ProgressDiffExtractStart + (int)(done * 12 / size) : Constants.ProgressDiffExtractStart;
                            if (p > Constants.ProgressDiffExtractEnd) p = Constants.ProgressDiffExtractEnd; // 解压占 50%-62%，给后续组装与落位留段
                            if (p == lastExtractPercent) return;
                            lastExtractPercent = p;
                            Report("updating", p, Lang.T("extracting"), false);
                        }, _log);
                    }
                    catch (Exception ex)
                    {
                        FailAndExit("extract", "diff 包解压失败: " + ex.Message);
                        return;
                    }
                    Report("updating", Constants.ProgressDiffExtractEnd, Lang.T("extracting"), false);
                    // The new tree is built here from the current install directory plus the diff.
                    extractDir = Path.Combine(_stagingDir, "app-" + ReadyInfo.NowMs());
                    try
                    {
                        // Throws on any problem. The install directory has not been touched yet,
                        // so a failure only needs a record and a relaunch.
                        AssembleFromDiff(diffUnz, extractDir, _installDir);
                    }
                    catch (Exception ex)
                    {
                        // Writes update-failed.json before FailAndExit, which exits and so never
                        // returns here.
                        WriteFailedRecord("assemble: " + ex.Message, _task.Version);
                        FailAndExit("assemble", "增量组装失败，已恢复原版本。\n错误信息：" + ex.Message);
                        return;
                    }
                    Report("updating", Constants.ProgressDiffAssembleEnd, "正在组装增量更新包", false);
                    _log.Ok("diff 组装完成 → " + extractDir);
                }
                else
                {
                    _phase = UpdatePhase.Extracting;

                    // ===== 步骤 5：解压到 staging/app-<ts>（.7z 包走本机 7za）=====
                    if (_task.Size > 0 && ShellFs.GetFreeBytes(_stagingDir) < (long)(_task.Size * Constants.ExtractDiskFactor))
                    {
                        FailAndExit("disk", Lang.T("insufficientDisk"));
                        return;
                    }
                    extractDir = Path.Combine(_stagingDir, "app-" + ReadyInfo.NowMs());
                    Report("updating", Constants.ProgressExtractStart, Lang.T("extracting"), false);
                    try
                    {
                        int lastExtractPercent = -1;
                        if (_fullUse7z)
                        {
                            SevenZip.Extract(ResolveSevenZipPath(), dlTarget, extractDir, (p) =>
                            {
                                // The archiver reports 0..100, scaled onto 13 points after the
                                // start; for example, 50 gives start + 6 (integer division).
                                int q = Constants.ProgressExtractStart + p * 13 / 100;
                                if (q > Constants.ProgressExtractEnd) q = Constants.ProgressExtractEnd;
                                if (q == lastExtractPercent) return;
                                lastExtractPercent = q;
                                Report("updating", q, Lang.T("extracting"), false);
                            }, _log);
                        }
                        else
                        {
                            ZipExtractor.Extract(dlTarget, extractDir, (done, size) =>
                            {
                                // Same 13-point mapping for zip, based on bytes done over total;
                                // half done gives start + 6.
                                int p = size > 0 ? Constants.ProgressExtractStart + (int)(done * 13 / size) : Constants.ProgressExtractStart;
                                if (p > Constants.ProgressExtractEnd) p = Constants.ProgressExtractEnd; // 解压占 62%-75%，给替换与收尾留段
                                if (p == lastExtractPercent) return;
                                lastExtractPercent = p;
                                Report("updating", p, Lang.T("extracting"), false);
                            }, _log);
                        }
                    }
                    catch (Exception ex)
                    {
                        FailAndExit("extract", (_fullUse7z ? "更新包(7z)解压失败: " : "更新包解压失败: ") + ex.Message);
                        return;
                    }
                    Report("updating", Constants.ProgressExtractEnd, Lang.T("extracting"), false);
                    _log.Log("解压完成 → " + extractDir);
                }
            }

            // ===== 步骤 6：替换安装目录 =====
            _phase = UpdatePhase.Replacing;
            try
            {
                RunReplacePhase(extractDir);
            }
            catch (Exception ex)
            {
                _log.Error("替换段异常: " + ex.Message);
                // A non-null journal means entries in the install directory may already have been
                // moved. Rollback runs before RelaunchOldApp so the old executable is back in
                // place when it is started.
                if (_journal != null)
                {
                    // journal 已建立后异常：回滚到旧版
                    JournalEngine.Rollback(_journal, _oldDir, _installDir, _log);
                    RelaunchOldApp();
                    WriteFailedRecord(ex.Message, _journal.Version);
                    FailAndExitWithRollback("更新失败，已自动恢复原版本并重新启动。\n错误信息：" + ex.Message);
                }
                else
                {
                    // journal 建立前异常：安装目录未动，拉回旧版
                    WriteFailedRecord("pre-journal: " + ex.Message, _task.Version);
                    // The install directory is unchanged here, so FailAndExit relaunches the old
                    // version straight from it.
                    FailAndExit("replace", "更新失败，已重新启动原版本。\n错误信息：" + ex.Message);
                }
            }
        }

        // ===== 增量链：base=当前安装目录，按序串行下载/校验/组装每一跳，返回最终 staging/app-<ts> =====
        // 每跳：download-diff.zip.<i> → diff-<ts> → 组装到 hop-<ts>（最后一跳为 app-<ts>），作下一跳 base，皆在 staging 内
        // 任一跳失败 → FailAndExit；返回 null 表示已在内部处理（失败/取消）
        private string RunChainAssembly()
        {
            // Steps are processed strictly in list order; each hop's output becomes the next hop's
            // base.
            int n = _task.Steps.Count;
            // Only the first hop reads the install directory; later hops read the folder the
            // previous hop assembled in staging.
            string baseDir = _installDir;   // 第一跳的 base = 安装目录
            string lastAppDir = null;
            _log.Log("增量链开始：共 " + n + " 跳");
            // Keeps the reported percent from dropping when a new hop's download restarts its own
            // count at 0.
            int progressFloor = 0; // 进度只增不退

            for (int i = 0; i < n; i++)
            {
                DiffStep stp = _task.Steps[i];
                _log.Log("—— 第 " + (i + 1) + "/" + n + " 跳：base=" + baseDir + " → target=" + stp.TargetVersion + " ——");
                // The hop index suffix gives each hop its own archive and partial file in staging.
                string dlTarget = Path.Combine(_stagingDir, Constants.DownloadDiffName + "." + i);
                string dlPart = Path.Combine(_stagingDir, Constants.DownloadDiffPartName + "." + i);
                // 每跳下载区间占总进度 0-50%（与单跳 diff 一致）
                long total = 0;
                int lastPercent = -1;
                // Reset on every hop so a close request can cancel during any hop's download, not
                // just the first.
                _phase = UpdatePhase.Downloading;   // 上一跳解压后回到下载阶段，关窗仍可取消
                // Expected size is 0, so only the MD5 check validates each hop's archive.
                DownloadOutcome outcome = Downloader.DownloadWithRetry(stp.DiffUrl, dlTarget, dlPart, 0, stp.DiffMd5,
                    (received, size) =>
                    {
                        if (size > 0) total = size;
                        int p = total > 0 ? (int)(received * Constants.ProgressDiffDownloadMax / total) : 0;
                        if (p == lastPercent) return;
                        lastPercent = p;
                        // lastPercent holds the raw value before clamping. For example, after hop
                        // 1 the floor sits at the assemble-end value, so hop 2's early download
                        // values are shown as that floor.
                        if (p < progressFloor) p = progressFloor; // 跨跳不回退
                        progressFloor = p;
                        Report("downloading", p, Lang.T("downloading"), _cancellable);
                    },
                    () => _cancelRequested, _log);
                if (outcome.Cancelled)
                {
                    _log.Log("用户取消增量链下载，拉回旧版并退出更新器");
                    RelaunchOldApp();
                    try { if (File.Exists(dlPart)) File.Delete(dlPart); } catch { }
                    Environment.Exit(0);
                    return null;
                }
                if (!outcome.Success)
                {
                    // The failure record carries the target version of the hop that failed rather
                    // than the task version.
                    WriteFailedRecord("chain-download-" + (i + 1) + ": " + outcome.Error, stp.TargetVersion);
                    FailAndExit("download", "增量链第 " + (i + 1) + " 跳下载失败: " + outcome.Error);
                    return null;
                }

                // 解压本跳 diff 包 → 组装到本跳目录 → 作下一跳 base
                string diffUnz = Path.Combine(_stagingDir, Constants.DiffUnpackDirPrefix + "-" + ReadyInfo.NowMs());
                _phase = UpdatePhase.Extracting;
                try
                {
                    int lastExtractPercent = -1;
                    ZipExtractor.Extract(dlTarget, diffUnz, (done, size) =>
                    {
                        int p = size > 0 ? Constants.ProgressDiffExtractStart + (int)(done * 12 / size) : Constants.ProgressDiffExtractStart;
                        if (p > Constants.ProgressDiffExtractEnd) p = Constants.ProgressDiffExtractEnd;
                        if (p == lastExtractPercent) return;
                        lastExtractPercent = p;
                        if (p < progressFloor) p = progressFloor;
                        progressFloor = p;
                        Report("updating", p, Lang.T("extracting"), false);
                    }, _log);
                }
                catch (Exception ex)
                {
                    WriteFailedRecord("chain-extract-" + (i + 1) + ": " + ex.Message, stp.TargetVersion);
                    FailAndExit("extract", "增量链第 " + (i + 1) + " 跳解压失败: " + ex.Message);
                    return null;
                }
                // 每跳组装产物独立目录：最后一跳=app-<ts>（落位用）；中间跳=hop-<ts>
                string appDir = (i == n - 1) ? Path.Combine(_stagingDir, "app-" + ReadyInfo.NowMs())
                                             : Path.Combine(_stagingDir, "hop-" + ReadyInfo.NowMs());
                // The base is the install directory for the first hop and the previous hop's
                // folder after that.
                try
                {
                    AssembleFromDiff(diffUnz, appDir, baseDir);
                }
                catch (Exception ex)
                {
                    WriteFailedRecord("chain-assemble-" + (i + 1) + ": " + ex.Message, stp.TargetVersion);
                    FailAndExit("assemble", "增量链第 " + (i + 1) + " 跳组装失败，已恢复原版本。\n错误信息：" + ex.Message);
                    return null;
                }
                Report("updating", Constants.ProgressDiffAssembleEnd, "正在组装增量更新包", false);
                // Raises the floor so the next hop's download and extraction progress never shows
                // a lower value.
                progressFloor = Math.Max(progressFloor, Constants.ProgressDiffAssembleEnd);
                _log.Ok("第 " + (i + 1) + " 跳组装完成 → " + appDir + "（目标 " + stp.TargetVersion + "）");
                // 下一跳的 base：本跳刚组装的目录，整条链不再回头读原安装目录
                baseDir = appDir;
                lastAppDir = appDir;
            }

            _log.Ok("增量链全部 " + n + " 跳组装完成 → " + lastAppDir);
            return lastAppDir;
        }

        // 文件 MD5（小写十六进制）
        private static string Md5File(string filePath)
        {
            // Streams the file through MD5; FileMode.Open throws if the file is absent, which the
            // verify methods let propagate as an assembly failure.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] hash = md5.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                // "x2" gives two lowercase hex digits per byte, 32 characters for an MD5 hash.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString().ToLowerInvariant();
            }
        }

        // ===== 按发布者给的文件清单组装「当前版+差异=新版」到 appDir =====
        // 当前版精确文件取自 baseDir；增量只搬「改/增」体、只删「删」。
        // add/modify 逐文件 MD5 抽验；critical 清单再验一遍。
        // 任何步骤异常 → 向上抛（尚未碰安装目录）。
        private void AssembleFromDiff(string diffDir, string appDir, string baseDir)
        {
            _log.Log("diff 组装开始: base=" + baseDir + " app=" + appDir + " diffDir=" + diffDir);
            // diff.json sits at the root of the unpacked diff; if it is missing, ReadAllText
            // throws and assembly fails.
            string diffJson = Path.Combine(diffDir, Constants.DiffInfoFile);
            Dictionary<string, object> sum = JsonUtil.ParseObject(File.ReadAllText(diffJson, System.Text.Encoding.UTF8));
            // A null result from parsing means the manifest was unreadable; assembly stops before
            // copying anything.
            if (sum == null) throw new Exception("diff.json 缺失或损坏: " + diffJson);
            // A missing section is treated as empty: CountKeys, ApplyOverlay, VerifyOverlay and
            // the delete loop all accept null.
            Dictionary<string, object> add = JsonUtil.GetObject(sum, "add");
            Dictionary<string, object> modify = JsonUtil.GetObject(sum, "modify");
            List<object> delete = JsonUtil.GetArray(sum, "delete");
            // Falls back to the task's TargetVersion; the value is used only in log lines.
            string targetVersion = JsonUtil.GetString(sum, "target_version", _task.TargetVersion);
            _log.Log("diff 清单: add=" + CountKeys(add) + " modify=" + CountKeys(modify)
                     + " delete=" + (delete == null ? 0 : delete.Count) + " target=" + targetVersion);

            // 1) 拷贝当前版整棵树
            string copyErr = ShellFs.CopyDirRecursive(baseDir, appDir, _stagingDir);
            if (copyErr != null) throw new Exception("组装：拷贝基底目录失败 " + copyErr);
            // Removes a NewExeName file copied over from the base so the assembled tree does not
            // carry it into the install directory.
            string preNew = Path.Combine(appDir, Constants.NewExeName);
            if (File.Exists(preNew)) { try { File.Delete(preNew); } catch { } }

            string filesDir = Path.Combine(diffDir, Constants.DiffFilesSubDir);
            // 2) 删旧剔废文件（发布者清单，不做 mirror）
            if (delete != null)
            {
                foreach (object dv in delete)
                {
                    string rel = Convert.ToString(dv, CultureInfo.InvariantCulture);
                    // Unsafe paths are skipped with a warning instead of failing the assembly.
                    if (!IsSafeRel(rel)) { _log.Warn("diff delete 含非法路径，忽略: " + rel); continue; }
                    string target = Path.Combine(appDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(target))
                    {
                        // A failed file delete only warns; assembly continues with the file left
                        // in place.
                        if (!ShellFs.RobustDeleteFile(target)) _log.Warn("diff 删除失败: " + target);
                    }
                    else if (Directory.Exists(target))
                    {
                        ShellFs.RobustDeleteDir(target);
                    }
                }
            }
            // 3) 搬 add + modify 的文件体覆盖进来
            ApplyOverlay(add, filesDir, appDir, "add");
            ApplyOverlay(modify, filesDir, appDir, "modify");
            // 4) 逐文件 MD5 抽验
            VerifyOverlay(add, appDir, "add");
            VerifyOverlay(modify, appDir, "modify");
            // 5) critical.json 所列关键文件再验一遍 MD5
            VerifyCritical(diffDir, appDir);
            _log.Ok("diff 组装完成 → " + appDir + "（目标版本 " + targetVersion + "）");
        }

        private static int CountKeys(Dictionary<string, object> map)
        {
            return map == null ? 0 : map.Count;
        }

        // 相对路径白名单：禁绝对路径、禁盘符、禁父级穿越
        private static bool IsSafeRel(string rel)
        {
            // For example, "lib/a.dll" passes, while "/a", "C:a" and "lib/../a" fail. Any colon is
            // rejected, and only segments exactly equal to ".." count as traversal.
            if (string.IsNullOrEmpty(rel)) return false;
            if (rel[0] == '/' || rel[0] == '\\') return false;
            if (rel.IndexOf(':') >= 0) return false;
            string[] parts = rel.Split(new char[] { '/', '\\' });
            foreach (string p in parts) { if (p == "..") return false; }
            return true;
        }

        /// <summary>
        /// Copies each listed file from the diff's files folder over appDir. An unsafe key is
        /// skipped, but a missing source file throws and fails the assembly.
        /// </summary>
        private void ApplyOverlay(Dictionary<string, object> map, string srcDir, string appDir, string label)
        {
            if (map == null) return;
            foreach (var kv in map)
            {
                string rel = kv.Key;
                if (!IsSafeRel(rel)) { _log.Warn("diff " + label + " 含非法路径，忽略: " + rel); continue; }
                string src = Path.Combine(srcDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(src)) throw new Exception("diff " + label + " 文件体缺失: " + rel);
                string dst = Path.Combine(appDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Creates parent folders so files in new subdirectories can be copied.
                ShellFs.EnsureDir(Path.GetDirectoryName(dst));
                File.Copy(src, dst, true); // 覆盖同名
            }
        }

        /// <summary>
        /// Every safe entry must carry a non-empty md5 that matches the file in appDir, compared
        /// ignoring case; an entry without md5 fails verification.
        /// </summary>
        private void VerifyOverlay(Dictionary<string, object> map, string appDir, string label)
        {
            if (map == null) return;
            foreach (var kv in map)
            {
                string rel = kv.Key;
                if (!IsSafeRel(rel)) continue;
                var info = kv.Value as Dictionary<string, object>;
                string md5 = info == null ? "" : JsonUtil.GetString(info, "md5", "");
                string path = Path.Combine(appDir, rel.Replace('/', Path.DirectorySeparatorChar));
                string actual = Md5File(path);
                if (md5.Length == 0 || !string.Equals(md5, actual, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("diff " + label + " 抽验失败: " + rel + "（期望 " + md5 + " 实际 " + actual + "）");
            }
        }

        /// <summary>
        /// The optional second check: each safe key in the files object is hashed in appDir and
        /// compared, ignoring case, with its value as a string.
        /// </summary>
        private void VerifyCritical(string diffDir, string appDir)
        {
            string crit = Path.Combine(diffDir, Constants.CriticalFile);
            if (!File.Exists(crit)) { _log.Warn("critical.json 缺失，关键文件抽验已跳过"); return; }
            Dictionary<string, object> c = JsonUtil.ParseObject(File.ReadAllText(crit, System.Text.Encoding.UTF8));
            Dictionary<string, object> files = JsonUtil.GetObject(c, "files");
            if (files == null) return;
            foreach (var kv in files)
            {
                string rel = kv.Key;
                if (!IsSafeRel(rel)) continue;
                string expected = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                string path = Path.Combine(appDir, rel.Replace('/', Path.DirectorySeparatorChar));
                string actual = Md5File(path);
                if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("关键文件抽验失败: " + rel + "（期望 " + expected + " 实际 " + actual + "）");
            }
        }

        // ===== journal 替换段 =====
        // journal 建立前异常 = 安装目录未动；建立后异常 = 由调用方 Rollback。
        private void RunReplacePhase(string appDir)
        {
            string mainExe;
            // Entries cannot be renamed across volumes, so space is checked on both sides: the new
            // content must fit on the install volume and the old content on the staging volume.
            if (!PathRules.SameVolume(_stagingDir, _installDir))
            {
                // 跨卷：先预检两侧磁盘空间
                Report("updating", 77, Lang.T("checkingDisk"), false);
                long newContentSize = ShellFs.DirSize(appDir);
                long oldContentSize = ShellFs.DirSize(_installDir);
                long freeInst = ShellFs.GetFreeBytes(_installDir);
                long freeStg = ShellFs.GetFreeBytes(_stagingDir);
                // For example, 300 MB of new content with a factor of 1.2 needs 360 MB free; the
                // message shows MB by integer division by 1048576.
                if (freeInst < (long)(newContentSize * Constants.CrossVolumeFactor))
                    throw new Exception(Lang.T("insufficientDisk") + "（安装目录所在磁盘需约 " + (((long)(newContentSize * Constants.CrossVolumeFactor)) / 1048576) + " MB）");
                if (freeStg < (long)(oldContentSize * Constants.CrossVolumeFactor))
                    throw new Exception(Lang.T("insufficientDisk") + "（staging 所在磁盘需约 " + (((long)(oldContentSize * Constants.CrossVolumeFactor)) / 1048576) + " MB）");
                _log.Log("跨卷替换预检通过: 新内容 " + (newContentSize / 1048576) + "MB → 安装卷, 旧内容 " + (oldContentSize / 1048576) + "MB → staging 卷");
            }
            Report("updating", 77, Lang.T("preparing"), false);
            // Falls back to the constant executable name when the task names none.
            mainExe = string.IsNullOrEmpty(_task.MainExe) ? Constants.MainAppExeNameFallback : _task.MainExe;
            // The executable is located at the root of the new tree; an empty result stops the
            // update before the journal exists.
            string newExeName = JournalEngine.FindRootExe(appDir, Constants.AuxExeNames, true, mainExe);
            if (string.IsNullOrEmpty(newExeName)) throw new Exception("解压目录内未找到新版本主程序 exe: " + appDir);

            // journal 建立前先预置 .new.exe（失败时落位前再 copy 兜底）
            try
            {
                // Copied before the journal exists; a failure only warns, because step two copies
                // it again when the file is missing.
                File.Copy(Path.Combine(appDir, newExeName), Path.Combine(_installDir, Constants.NewExeName), true);
                _log.Log("已预置 .new.exe");
            }
            catch (Exception ex)
            {
                _log.Warn("预置 .new.exe 失败（落位前自行 copy 兜底）: " + ex.Message);
            }

            Report("updating", Constants.ProgressReplaceStart, Lang.T("preparing"), false);
            _oldDir = Path.Combine(_stagingDir, Constants.OldDirPrefix + "-" + ReadyInfo.NowMs());
            ShellFs.EnsureDir(_oldDir);

            // 读取版本号写入 journal
            string oldVer = "unknown";
            try
            {
                // The version stored in the journal is read from the new tree's resources folder;
                // any read or parse error leaves "unknown".
                string vf = Path.Combine(appDir, "resources", ".update-version.json");
                if (File.Exists(vf)) oldVer = JsonUtil.GetString(JsonUtil.ParseObject(File.ReadAllText(vf)), "version", "unknown");
            }
            catch { }
            _journal = new Journal { Version = oldVer, InstallDir = _installDir, OldDir = _oldDir,
                                     StartedAt = ReadyInfo.NowMs(), Phase = "renaming",
                                     Steps = new List<JournalStep>() };
            // Persisted before the first move, so any exception after this point takes the
            // rollback branch in Run.
            JournalEngine.PersistJournal(_stagingDir, _journal);

            // 替换顺序：旧项移入 .old-<ts> → .new.exe 落位为主程序 → 新内容 move 入 → phase=done
            var oldSnap = new List<string>();
            // The staging folders, the preset NewExeName file and the logs folder stay in the
            // install directory and are never moved out.
            foreach (string p in Directory.GetFileSystemEntries(_installDir))
            {
                string leaf = Path.GetFileName(p);
                if (leaf == Constants.StagingDirName || leaf == Constants.LegacyStagingDirName || leaf == Constants.NewExeName || leaf == Constants.LogsDirName) continue;
                oldSnap.Add(leaf);
            }
            // 与新主程序同名的旧 exe 排在最后移出
            oldSnap.Sort((a, b) => (a == newExeName ? 1 : 0).CompareTo(b == newExeName ? 1 : 0));
            var newSnap = new List<string>();
            // The new main executable is left out because it arrives through the .new.exe rename;
            // logs are left out too.
            foreach (string p in Directory.GetFileSystemEntries(appDir))
            {
                string leaf = Path.GetFileName(p);
                if (leaf == newExeName || leaf == Constants.LogsDirName) continue;
                newSnap.Add(leaf);
            }
            // For example, 5 old entries, the executable and 7 new entries give 13 steps; after
            // all 13, progress is start + 18*13/13 = start + 18, capped at the replace end.
            int stepTotal = oldSnap.Count + 1 + newSnap.Count; // +1 = 新 exe 落位
            int stepDone = 0;
            _log.Log("替换开始：共 " + stepTotal + " 步（旧项 " + oldSnap.Count + " + 新 exe 1 + 新内容 " + newSnap.Count + "）");
            Action<string> tick = delegate(string text)
            {
                stepDone++;
                int p = stepTotal > 0 ? Math.Min(Constants.ProgressReplaceEnd, Constants.ProgressReplaceStart + ((18 * stepDone) / stepTotal)) : Constants.ProgressReplaceStart;
                Report("updating", p, text, false);
            };

            // ① 旧项 → .old-<ts>
            foreach (string leaf in oldSnap)
            {
                // Each move goes through DoStep along with the journal, so the install directory
                // is only changed through journal steps.
                JournalEngine.DoStep(_journal, _stagingDir, _installDir, "rename",
                                     Path.Combine(_installDir, leaf), Path.Combine(_oldDir, leaf), _log);
                tick(Lang.T("updating"));
            }
            // Persisted once every old entry has moved, before anything new enters the install
            // directory.
            _journal.Phase = "moving"; JournalEngine.PersistJournal(_stagingDir, _journal);

            // ② .new.exe 落位为主程序
            string preNew = Path.Combine(_installDir, Constants.NewExeName);
            // Repeats the copy if the earlier preset failed, so the rename below always has a
            // source.
            if (!File.Exists(preNew))
            {
                File.Copy(Path.Combine(appDir, newExeName), preNew, true);
                _log.Log(".new.exe 缺失，已自行 copy 兜底");
            }
            // The old executable with this name was moved out last in step one, so the target name
            // is free at this point.
            JournalEngine.DoStep(_journal, _stagingDir, _installDir, "rename", preNew, Path.Combine(_installDir, newExeName), _log);
            tick(Lang.T("updating"));

            // ③ 新内容顶层逐项 move 入
            foreach (string leaf in newSnap)
            {
                // Moves each top-level entry of the new tree into the install directory.
                JournalEngine.DoStep(_journal, _stagingDir, _installDir, "move",
                                     Path.Combine(appDir, leaf), Path.Combine(_installDir, leaf), _log);
                tick(Lang.T("updating"));
            }

            // ④ done
            _journal.Phase = "done";
            JournalEngine.PersistJournal(_stagingDir, _journal);

            // 从安装目录拉起新主程序
            _phase = UpdatePhase.Done;
            Report("done", 100, Lang.T("done"), false);
            try
            {
                // A launch failure only warns; the update is still treated as complete.
                ProcessUtil.StartProcess(Path.Combine(_installDir, newExeName), new string[0], _installDir, true);
                _log.Ok("更新完成，已拉起新版主程序: " + newExeName);
            }
            catch (Exception ex)
            {
                _log.Warn("拉起新版失败（用户可手动启动）: " + ex.Message);
            }
            // Passed an empty list, so no item in staging is marked to keep.
            JournalEngine.BestEffortSweep(_stagingDir, new List<string>(), _log);
            // Waits so the done state stays visible, then exits with code 0.
            Thread.Sleep(Constants.DoneLingerMs);
            Environment.Exit(0);
        }

        // ===== 失败收口 =====

        // 统一失败收口：拉回旧版后显示失败并退出
        private void FailAndExit(string stage, string message)
        {
            // The old version is relaunched before the failure dialog, so it starts while the
            // message is shown.
            _log.Error("失败收口（stage=" + stage + "）: " + message);
            RelaunchOldApp();
            FailAndExitWithRollback(message);
        }

        /// <summary>
        /// Also called directly from Run after a journal rollback and relaunch. It sets Failed,
        /// allows closing, shows the message, waits for the window or the timeout, then exits with
        /// code 1.
        /// </summary>
        private void FailAndExitWithRollback(string message)
        {
            _phase = UpdatePhase.Failed;
            _allowClose = true;                       // 收口弹窗此刻可正常关闭
            if (ShowFailed != null) ShowFailed(message);
            _closeSignal.Wait(Constants.FailedWaitTimeoutMs);  // 窗口 OnClosed 触发后立即退出；60s 兜底
            Environment.Exit(1);
        }

        // 拉回旧版：仅当旧主进程确认退出时才在安装目录起新进程（未退出时旧版仍在运行）
        private void RelaunchOldApp()
        {
            // When the parent never exited, the old version is still running and no second copy is
            // started.
            if (!_parentExited) { _log.Log("旧主进程仍在运行，无需拉回旧版"); return; }
            if (string.IsNullOrEmpty(_installDir)) return;
            string mainExe = string.IsNullOrEmpty(_task.MainExe) ? Constants.MainAppExeNameFallback : _task.MainExe;
            // Looks for the old executable at the install root using the task's main executable
            // name.
            string exe = JournalEngine.FindRootExe(_installDir, Constants.AuxExeNames, false, mainExe);
            if (string.IsNullOrEmpty(exe)) { _log.Warn("未在安装目录定位到旧版 exe（需用户手动启动）"); return; }
            // StartProcess reports success as a bool; a failure is only logged, leaving the user
            // to start the app by hand.
            bool ok = ProcessUtil.StartProcess(Path.Combine(_installDir, exe), new string[0], _installDir, true);
            _log.Log(ok ? "已拉回旧版: " + exe : "拉回旧版失败（需用户手动启动）: " + exe);
        }

        // 写失败记录 update-failed.json，供主程序读取提示
        private void WriteFailedRecord(string reason, string version)
        {
            // Any exception is swallowed so writing the record can never replace the failure being
            // reported.
            try
            {
                var rec = new Dictionary<string, object>();
                rec["reason"] = reason ?? "";
                rec["at"] = ReadyInfo.NowMs();
                rec["version"] = version ?? "";
                File.WriteAllText(Path.Combine(_stagingDir, Constants.FailedFile), JsonUtil.Serialize(rec));
            }
            catch { }
        }

        /// <summary>
        /// A null SetState makes reporting a no-op, and exceptions thrown by the UI cannot stop the
        /// update.
        /// </summary>
        private void Report(string state, int percent, string text, bool cancellable)
        {
            if (SetState == null) return;
            try { SetState(state, percent, text, cancellable); } catch { }
        }

        /// <summary>
        /// Waits at most 5000 ms and continues whether or not the signal was set.
        /// </summary>
        private void WaitUiReady()
        {
            if (UiReadySignal == null) return;
            try { UiReadySignal.Wait(5000); } catch { }
        }

        /// <summary>
        /// Assigned by the host before Run; when left null, Run starts reporting without waiting.
        /// </summary>
        public ManualResetEventSlim UiReadySignal { get; set; }
    }
}
