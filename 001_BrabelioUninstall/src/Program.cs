/*
 * Entry point of the uninstaller: it sets up a log file in the temp folder, creates the WPF
 * application and runs UninstallWindow as its main window. Both unhandled dispatcher exceptions
 * and failures while creating or running the window are written to that log and shown in a message
 * box that points at the log path.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Brabelio.Common;

namespace Brabelio.Uninstall
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ShellFs.MoveCurrentDirectoryToTemp();
            string logPath = Path.Combine(Path.GetTempPath(), "brabelio-uninstall.log");
            FileLogger log = new FileLogger(logPath, true, "");
            log.Log("=== torvalia 卸载器启动（" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "）===");
            log.Log("exe=" + PathRules.CurrentExePath() + " 管理员=" + ProcessUtil.IsElevated());

            Application app = new Application();
            // Closing the main window ends Application.Run, so Main returns and the process exits.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                log.Error("未处理异常: " + e.Exception.Message + "\n" + e.Exception.StackTrace);
                try
                {
                    MessageBox.Show("卸载程序遇到错误：" + e.Exception.Message + "\n\n详细日志：" + logPath,
                        "torvalia 卸载", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                // Marking the exception handled keeps the dispatcher loop running, so the window
                // stays open after the error box instead of the process terminating.
                e.Handled = true;
            };

            // Catches exceptions thrown by the window constructor or escaping Run; the message box
            // is itself wrapped so a failure to show it cannot throw out of Main.
            try
            {
                UninstallWindow win = new UninstallWindow(log);
                app.Run(win);
            }
            catch (Exception ex)
            {
                log.Error("启动失败: " + ex.Message + "\n" + ex.StackTrace);
                try
                {
                    MessageBox.Show("卸载程序启动失败：" + ex.Message + "\n\n详细日志：" + logPath,
                        "torvalia 卸载", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
            }
        }
    }
}
