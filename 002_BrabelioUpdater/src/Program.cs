/*
 * Starts the update helper. It reads the staging directory from the command line, opens a log file
 * resolved from it, takes the first-screen language from the main client's saved setting, and
 * wires an UpdateService to an UpdaterWindow through callback properties. The update runs on a
 * background thread while the WPF dispatcher loop runs on the main thread. Without a staging
 * directory the process exits with code 1 before any logging or UI is set up.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Brabelio.Common;

namespace Brabelio.Updater
{
    /// <summary>
    /// 更新助手入口。
    /// 启动方式：拉起本进程时附加 --staging-dir=&lt;dir&gt; 参数。
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var stagingDir = ParseStagingDir(args);
            if (string.IsNullOrEmpty(stagingDir))
            {
                Console.Error.WriteLine("[更新器] 缺少 --staging-dir 参数，无法定位更新任务，退出");
                Environment.Exit(1);
                return;
            }
            ShellFs.EnsureDir(stagingDir);

            string logPath = ChainLog.ResolveFromStaging(stagingDir);
            // This runs before the FileLogger below opens the same path.
            ChainLog.ArchiveOld(logPath);
            var log = new FileLogger(logPath, true, "[更新器] ");
            log.Log("=== 示例 更新器启动（" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "）===");
            log.Log("staging=" + stagingDir + " 管理员=" + ProcessUtil.IsElevated());

            // 首屏跟随主客户端语言（失败保默认简体）
            try
            {
                // Any failure here is swallowed, leaving Lang at its "cn" default; an unrecognised
                // value is also turned into "cn" by Set.
                string mainLang = KvStore.GetMainAppLang();
                if (!string.IsNullOrEmpty(mainLang)) Lang.Set(mainLang);
            }
            catch { }

            // OnExplicitShutdown keeps the dispatcher loop running regardless of window state,
            // until Shutdown is called or the process exits.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var service = new UpdateService();
            var window = new UpdaterWindow(service, log);
            // The callbacks and the window's UiReadySignal are all in place before the worker
            // thread starts, so Run never sees them unset.
            service.ShowWindow = window.OnShowWindow;
            service.SetState = window.OnSetState;
            service.ShowFailed = window.OnShowFailed;

            app.DispatcherUnhandledException += (sender, e) =>
            {
                log.Error("未处理异常: " + e.Exception.Message + "\n" + e.Exception.StackTrace);
                // Marking the exception handled keeps the dispatcher loop alive after logging
                // instead of ending the process.
                e.Handled = true;
            };
            var worker = new System.Threading.Thread(() =>
            {
                try { service.Run(stagingDir); }
                catch (Exception ex) { log.Error("更新器异常退出: " + ex.Message + "\n" + ex.StackTrace); Environment.Exit(1); }
            }) { IsBackground = true };
            worker.Start();
            // Blocks on the dispatcher loop; the window is not shown here but when the service
            // calls ShowWindow.
            app.Run();
        }

        /// <summary>从参数列表解析 --staging-dir=&lt;dir&gt;（支持带引号/尾随引号的值）。</summary>
        private static string ParseStagingDir(string[] args)
        {
            if (args == null) return null;
            foreach (var a in args)
            {
                if (string.IsNullOrEmpty(a)) continue;
                if (!a.StartsWith("--staging-dir=", StringComparison.OrdinalIgnoreCase)) continue;
                var value = a.Substring("--staging-dir=".Length).Trim().Trim('"');
                if (value.Length > 0) return value;
            }
            return null;
        }

    }
}
