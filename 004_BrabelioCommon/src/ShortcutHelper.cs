/*
 * Creates a desktop shortcut for the current user and removes named shortcuts from the desktop and
 * Start Menu folders. Creation drives the WScript.Shell COM object through late-bound reflection
 * calls, so no interop assembly is needed. Removal builds name.lnk in each folder and deletes it
 * through ShellFs, covering both per-user and all-users locations.
 */
using System;
using System.IO;
using System.Reflection;

namespace Brabelio.Common
{
    /// <summary>
    /// 桌面/开始菜单快捷方式：创建经 WScript.Shell（COM 晚绑定），删除按「名称.lnk」清理当前用户与公共目录。
    /// </summary>
    public static class ShortcutHelper
    {
        /// <summary>创建桌面快捷方式，返回 .lnk 路径；失败（如无 WScript.Shell）返回 null。</summary>
        public static string CreateDesktopShortcut(string targetExe, string workingDir, string description, string name)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // Null comes back when the ProgID is not registered, before any COM object is
                // created.
                if (shellType == null) return null;
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
                object shell = Activator.CreateInstance(shellType);
                object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type scType = sc.GetType();
                scType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { targetExe });
                scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workingDir ?? "" });
                scType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description ?? "" });
                // The ",0" suffix picks the first icon inside the target exe.
                scType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { targetExe + ",0" });
                scType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                // Success is judged by the file existing after Save, not by Save returning.
                return File.Exists(lnk) ? lnk : null;
            }
            catch { return null; }
        }

        public static void RemoveDesktopShortcuts(string name)
        {
            // Both the per-user and the common desktop are tried, so a shortcut made in either
            // scope is removed.
            RemoveFrom(name, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory);
        }

        public static void RemoveStartMenuShortcuts(string name)
        {
            RemoveFrom(name, Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
                Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms);
        }

        private static void RemoveFrom(string name, params Environment.SpecialFolder[] folders)
        {
            // An empty name returns early, so the loop never deletes a file named just ".lnk".
            if (string.IsNullOrEmpty(name)) return;
            foreach (var f in folders)
            {
                string dir = Environment.GetFolderPath(f);
                // An unknown folder (empty path) is skipped rather than resolved against the
                // working directory.
                if (string.IsNullOrEmpty(dir)) continue;
                ShellFs.RobustDeleteFile(Path.Combine(dir, name + ".lnk"));
            }
        }
    }
}
