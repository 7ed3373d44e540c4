/*
 * Derives the installer's file and directory locations from the running executable's folder, the
 * roaming and local application-data folders, the system drive and caller-given install
 * directories. The payload helpers all go through PayloadDir, so the archive, manifest, ready file
 * and the 7za lookup share one probe order. NormalizeForCompare and VolumeRoot turn paths into
 * lowercase full forms for the equality and same-drive checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Brabelio.Common
{
    /// <summary>
    /// 安装路径/目录规则，集中管理。
    /// </summary>
    public static class PathRules
    {
        /// <summary>当前 exe 的完整路径。</summary>
        public static string CurrentExePath()
        {
            try
            {
                // The entry assembly's Location is preferred; if it is missing or empty, or the
                // lookup throws, the file name of the current process's main module is used.
                var asm = Assembly.GetEntryAssembly();
                if (asm != null && !string.IsNullOrEmpty(asm.Location)) return asm.Location;
            }
            catch { }
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        public static string CurrentExeDir()
        {
            return Path.GetDirectoryName(CurrentExePath());
        }

        /// <summary>
        /// 从当前 exe 路径推安装目录（exe 直接位于 install 根）。
        /// </summary>
        public static string InstallDirFromExe()
        {
            return CurrentExeDir();
        }

        public static string DefaultInstallDir()
        {
            // Example: SystemDrive "D:\" is trimmed to "D:" before the fixed suffix is added,
            // giving D:\Program Files (x86)\brabelio; an unset variable falls back to C:.
            string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            return drive.TrimEnd('\\', '/') + "\\Program Files (x86)\\brabelio";
        }

        /// <summary>
        /// 主程序业务数据目录 %APPDATA%\brabelio（注意不是 LocalAppData）。
        /// </summary>
        public static string MainAppUserDataDir()
        {
            string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // If the shell folder lookup returns empty, the APPDATA variable is tried next.
            if (string.IsNullOrEmpty(appdata))
            {
                appdata = Environment.GetEnvironmentVariable("APPDATA") ?? "";
            }
            // If both lookups are empty, the result is the relative path "brabelio", resolved
            // against the working directory.
            return Path.Combine(appdata, Constants.MainAppUserDataName);
        }

        /// <summary>主程序业务 KV 存储文件路径。</summary>
        public static string MainAppKvStoreFile()
        {
            return Path.Combine(MainAppUserDataDir(), "kvstore.json");
        }

        /// <summary>
        /// 下载暂存目录：固定放 %APPDATA%\brabelio\update-staging\。
        /// </summary>
        public static string StagingDir()
        {
            return Path.Combine(MainAppUserDataDir(), Constants.StagingDirName);
        }

        /// <summary>
        /// 旧位置 install\.update-staging\（兼容旧版本升级路径）。
        /// </summary>
        public static string LegacyStagingDir(string installDir)
        {
            return Path.Combine(installDir, Constants.LegacyStagingDirName);
        }

        /// <summary>payload 目录：优先本地缓存，其次 exe 同级的 ../payload/，最后 resources\payload。</summary>
        public static string PayloadDir()
        {
            // 先找 LocalAppData 下的独立缓存。
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local))
                {
                    local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
                }
                // The cache path is returned only when that directory exists; any exception while
                // probing falls through to the executable-relative locations.
                if (!string.IsNullOrEmpty(local))
                {
                    string probe = Path.Combine(local, Constants.SetupCacheDirName, Constants.PayloadDirName);
                    if (Directory.Exists(probe)) return probe;
                }
            }
            catch { }
            // Second choice is a payload folder beside the executable's folder, e.g. an exe in
            // X\bin gives X\payload; the resources\payload path is returned unchecked as the last
            // resort.
            string primary = Path.GetFullPath(Path.Combine(CurrentExeDir(), "..", Constants.PayloadDirName));
            if (Directory.Exists(primary)) return primary;
            return Path.Combine(CurrentExeDir(), "resources", Constants.PayloadDirName);
        }

        public static string PayloadArchive()
        {
            return Path.Combine(PayloadDir(), Constants.PayloadArchiveName);
        }

        public static string PayloadManifest()
        {
            return Path.Combine(PayloadDir(), Constants.PayloadManifestFile);
        }

        public static string PayloadReadyFile()
        {
            return Path.Combine(PayloadDir(), Constants.PayloadReadyFile);
        }

        /// <summary>
        /// 解压工具：优先 payload 目录下的 <c>7za.exe</c>，否则用 exe 同级的 <c>7za.exe</c>。
        /// </summary>
        public static string SevenZipPath()
        {
            // PayloadDir is probed afresh here, so the 7za found follows the same cache-first
            // order as the archive.
            string inPayload = Path.Combine(PayloadDir(), Constants.SevenZipExeName);
            if (File.Exists(inPayload)) return inPayload;
            return Path.Combine(CurrentExeDir(), Constants.SevenZipExeName);
        }

        public static string UpdaterExeIn(string installDir)
        {
            return Path.Combine(installDir, Constants.UpdaterExeName);
        }

        public static string UninstallExeIn(string installDir)
        {
            return Path.Combine(installDir, Constants.UninstallExeName);
        }

        /// <summary>比 InvariantCultureIgnoreCase 的 Equals 更鲁棒：统一分隔符、去尾斜线。</summary>
        public static string NormalizeForCompare(string p)
        {
            // Null or empty gives "", which SamePath treats as never equal to anything.
            if (string.IsNullOrEmpty(p)) return "";
            try
            {
                return Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant();
            }
            catch
            {
                // When GetFullPath rejects the string, the raw text is only trimmed and
                // lowercased, so relative and absolute forms of one path then compare unequal.
                return (p ?? "").TrimEnd('\\', '/').ToLowerInvariant();
            }
        }

        public static bool SamePath(string a, string b)
        {
            string na = NormalizeForCompare(a);
            // An empty first path returns false even if the second is also empty.
            if (na.Length == 0) return false;
            return na == NormalizeForCompare(b);
        }

        /// <summary>路径根（小写），用于 rename 的 volume 一致性判断。</summary>
        public static string VolumeRoot(string p)
        {
            try
            {
                // Example: C:\foo\..\bar resolves to C:\bar and yields the root "c:\"; any failure
                // yields "" instead.
                string full = Path.GetFullPath(p);
                string root = Path.GetPathRoot(full) ?? "";
                return root.ToLowerInvariant();
            }
            catch { return ""; }
        }

        public static bool SameVolume(string a, string b)
        {
            // Only an unresolvable first path triggers the same-volume assumption; if just the
            // second fails, its "" differs from any real root and the result is false.
            string va = VolumeRoot(a), vb = VolumeRoot(b);
            if (va.Length == 0) return true; // 无法取得根时保守视为同卷，避免误判阻断
            return va == vb;
        }
    }
}
