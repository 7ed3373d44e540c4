/*
 * Reads, writes and deletes the product's uninstall entry under HKLM in the 64-bit registry view,
 * and reads the .NET Framework 4 release number from the 32-bit view. ReadInstallInfo turns the
 * entry into an InstallInfo, and WriteUninstallRegistry fills it from a PayloadManifest and the
 * install directory; both resolve the key name through UninstallKeyPath, so an empty app ID maps
 * to the default one. Each method that touches the registry catches its exceptions and reports
 * failure as null, false or 0.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Brabelio.Common
{
    /// <summary>
    /// HKLM Uninstall 项读写：DisplayName / DisplayVersion / InstallLocation /
    /// NoModify / NoRepair / UninstallString / InstallerLang 等。
    /// </summary>
    public static class RegistryStore
    {
        public static string UninstallKeyPath(string appId)
        {
            if (string.IsNullOrEmpty(appId)) appId = Constants.DefaultAppId;
            return Constants.UninstallRegSubKey + appId;
        }

        /// <summary>以 64 位视图打开 HKLM 卸载项，失败返回 null。</summary>
        private static RegistryKey OpenUninstallKey(string appId, bool writable)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The base key is disposed here, while the returned subkey stays open and must
                    // be disposed by the caller; a missing subkey gives null.
                    return baseKey.OpenSubKey(UninstallKeyPath(appId), writable);
                }
            }
            catch { return null; }
        }

        /// <summary>读当前已安装信息，不存在返回 null（注册表不存在 → 视为未安装）。</summary>
        public static InstallInfo ReadInstallInfo(string appId)
        {
            try
            {
                using (var k = OpenUninstallKey(appId, false))
                {
                    if (k == null) return null;
                    object dv = k.GetValue("DisplayVersion");
                    // A key without a non-empty string DisplayVersion is treated as not installed,
                    // whatever other values it holds.
                    if (dv == null) return null;
                    string ver = dv as string;
                    if (string.IsNullOrEmpty(ver)) return null;
                    var info = new InstallInfo();
                    info.Version = ver;
                    // Missing or non-string values become empty strings.
                    info.InstallDir = k.GetValue("InstallLocation") as string ?? "";
                    info.Lang = k.GetValue(Constants.InstallerLangValueName) as string ?? "";
                    info.ExePath = k.GetValue("DisplayIcon") as string ?? "";
                    return info;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// 写入完整 HKLM 注册表项。失败返回 false。
        /// </summary>
        public static bool WriteUninstallRegistry(string installDir, PayloadManifest manifest, long totalBytes, string lang)
        {
            if (manifest == null) return false;
            string exeFull = Path.Combine(installDir, manifest.ExeName);
            string uninstallString;
            // 优先卸载 exe；缺失回退到主程序
            string uninstExe = PathRules.UninstallExeIn(installDir);
            // Example: with the uninstaller present, UninstallString is just its quoted path;
            // otherwise the main exe is quoted and given --uninstall.
            if (File.Exists(uninstExe))
            {
                uninstallString = "\"" + uninstExe + "\"";
            }
            else
            {
                uninstallString = "\"" + exeFull + "\" --uninstall";
            }
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // CreateSubKey opens the key if it already exists, so a reinstall overwrites
                    // the values in place.
                    using (var key = baseKey.CreateSubKey(UninstallKeyPath(manifest.AppId)))
                    {
                        if (key == null) return false;
                        key.SetValue("DisplayName", manifest.ProductName, RegistryValueKind.String);
                        key.SetValue("DisplayVersion", manifest.Version, RegistryValueKind.String);
                        key.SetValue("Publisher", manifest.Publisher, RegistryValueKind.String);
                        key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                        key.SetValue("DisplayIcon", exeFull, RegistryValueKind.String);
                        // EstimatedSize is in KB: 5,000,000 bytes rounds to 4883.
                        key.SetValue("EstimatedSize", (int)Math.Round(totalBytes / 1024.0), RegistryValueKind.DWord);
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        // An empty language is stored as "cn".
                        key.SetValue(Constants.InstallerLangValueName, string.IsNullOrEmpty(lang) ? "cn" : lang, RegistryValueKind.String);
                        key.SetValue("UninstallString", uninstallString, RegistryValueKind.String);
                        return true;
                    }
                }
            }
            catch { return false; }
        }

        public static bool DeleteUninstallKey(string appId)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Passing false for throwOnMissing means a missing key still returns true.
                    baseKey.DeleteSubKeyTree(UninstallKeyPath(appId), false);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 读取 .NET Framework 4.x 完整版 Release 版本号（32 位注册表视图）。
        /// 缺失返回 0。
        /// </summary>
        public static int GetDotNetFrameworkRelease()
        {
            try
            {
                // The 32-bit view is used here, unlike the 64-bit view of the uninstall entry.
                using (var base32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var k = base32.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (k == null) return 0;
                    object v = k.GetValue("Release");
                    if (v == null) return 0;
                    // Convert also accepts a numeric string; values it cannot convert fall into
                    // the catch and give 0.
                    return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { return 0; }
        }
    }
}
