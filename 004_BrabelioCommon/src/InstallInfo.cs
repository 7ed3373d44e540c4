/*
 * Holds the installed version, install directory, language and executable path; every field starts
 * as an empty string.
 */
using System;

namespace Brabelio.Common
{
    /// <summary>当前安装的只读信息（读注册表 DisplayVersion/InstallLocation/InstallerLang/DisplayIcon）。</summary>
    public sealed class InstallInfo
    {
        public string Version = "";
        public string InstallDir = "";
        public string Lang = "";
        public string ExePath = "";
    }
}
