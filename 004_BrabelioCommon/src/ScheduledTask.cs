/*
 * Creates, deletes and checks a fixed-name Windows scheduled task through schtasks, using exit
 * code 0 or the task name appearing in query output as the success signal.
 */
using System;

namespace Brabelio.Common
{
    /// <summary>
    /// 开机自启通过 schtasks 创建/删除限定任务名 brabelio_auto_launch。
    /// </summary>
    public static class ScheduledTask
    {
        public static bool CreateAutoLaunch(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return false;
            // The task runs the quoted exe at every logon with the highest run level, and /f
            // replaces an existing task of the same name.
            string[] args = new[] {
                "/create", "/tn", Constants.AutoLaunchTaskName,
                "/tr", "\"" + exePath + "\"",
                "/sc", "onlogon", "/rl", "HIGHEST", "/f"
            };
            return ProcessRunner.RunOk("schtasks", args, 20000);
        }

        public static bool DeleteAutoLaunch()
        {
            return ProcessRunner.RunOk("schtasks", new[] { "/delete", "/tn", Constants.AutoLaunchTaskName, "/f" }, 20000);
        }

        public static bool Exists()
        {
            string so = ProcessRunner.RunCapture("schtasks", new[] { "/query", "/tn", Constants.AutoLaunchTaskName }, 15000);
            if (string.IsNullOrEmpty(so)) return false;
            return so.IndexOf(Constants.AutoLaunchTaskName, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
