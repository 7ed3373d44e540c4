/*
 * Holds the updater's current UI language and turns text keys into Simplified or Traditional
 * Chinese strings. Set reduces any input to "cn" or "tw". T picks the table for that language,
 * falls back to the key itself when the entry is missing, and can replace one {name} placeholder.
 * Program sets the language before the window is built, and the window's language menu changes it
 * later.
 */
using System.Collections.Generic;

namespace Brabelio.Updater
{
    /// <summary>
    /// 更新助手进程内语言状态（cn/tw）。
    /// 初值默认简体("cn")；首屏语言由 Program.Main 按主客户端保存的语言设置，切换后再回写。
    /// 典型调用：Lang.T("windowTitle")。
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Only Set assigns this after start-up, so it only ever holds "cn" or "tw".
        /// </summary>
        private static string _current = "cn";
        public static string Current { get { return _current; } }

        /// <summary>设置语言（"cn" 或 "tw"，其他值一律归一为 "cn"）。</summary>
        public static void Set(string lang)
        {
            // The comparison is exact and case-sensitive, so "TW", "en" or null all become "cn".
            _current = lang == "tw" ? "tw" : "cn";
        }

        /// <summary>取当前语言下的文案；当前语言缺 key 则回退为 key 本身。</summary>
        public static string T(string key)
        {
            // A null paramKey makes the overload below skip placeholder replacement entirely.
            return T(key, null, null);
        }

        /// <summary>取当前语言下的文案，并把其中的 {paramKey} 替换为 paramValue；当前语言缺 key 则回退为 key 本身。</summary>
        public static string T(string key, string paramKey, string paramValue)
        {
            // Cn is used for every language value except "tw".
            var table = _current == "tw" ? Tw : Cn;
            string value;
            if (!table.TryGetValue(key, out value))
            {
                // A missing entry shows up on screen as its key, e.g. T("unknownKey") returns
                // "unknownKey".
                value = key;
            }
            if (paramKey != null)
            {
                // Every occurrence of the braced name is replaced, and a null paramValue inserts
                // an empty string. For example, with paramKey "size" and paramValue "5", "need
                // {size} GB" becomes "need 5 GB".
                value = value.Replace("{" + paramKey + "}", paramValue ?? "");
            }
            return value;
        }

        // 简体中文源。
        private static readonly Dictionary<string, string> Cn = new Dictionary<string, string>
        {
            { "windowTitle", "示例加速器 - 软件更新" },
            { "subtitle", "全球专线加速 稳定低延迟 畅享游戏每一刻" },
            { "waiting", "正在等待程序退出..." },
            { "preparing", "正在准备更新..." },
            { "checkingDisk", "正在检查磁盘空间..." },
            { "downloading", "正在下载更新包..." },
            { "extracting", "正在解压更新包..." },
            { "updating", "正在更新文件..." },
            { "done", "更新完成，正在启动新版本..." },
            { "failedTitle", "更新失败" },
            { "close", "关闭" },
            { "cancelled", "已取消更新" },
            { "insufficientDisk", "磁盘空间不足，请清理磁盘后重试" },
            { "updaterMissing", "更新程序组件缺失，请重新安装客户端" },
            { "taskMissing", "更新任务文件缺失或损坏，无法更新" },
            { "parentNotExit", "原程序未能退出，本次更新已取消（程序未做任何改动，可稍后重试）" },
            { "sevenZipMissing", "当前安装缺少 7z 解压组件（7za.exe），无法应用此更新包，请下载最新完整安装包覆盖安装" },
        };

        // 繁体中文对照；缺少的 key 回退为 key 本身。
        private static readonly Dictionary<string, string> Tw = new Dictionary<string, string>
        {
            { "windowTitle", "示例加速器 - 軟體更新" },
            { "subtitle", "全球專線加速 穩定低延遲 暢享遊戲每一刻" },
            { "waiting", "正在等待程式結束..." },
            { "preparing", "正在準備更新..." },
            { "checkingDisk", "正在檢查磁碟空間..." },
            { "downloading", "正在下載更新包..." },
            { "extracting", "正在解壓縮更新包..." },
            { "updating", "正在更新檔案..." },
            { "done", "更新完成，正在啟動新版本..." },
            { "failedTitle", "更新失敗" },
            { "close", "關閉" },
            { "cancelled", "已取消更新" },
            { "insufficientDisk", "磁碟空間不足，請清理磁碟後重試" },
            { "updaterMissing", "更新程式元件缺失，請重新安裝客戶端" },
            { "taskMissing", "更新任務檔案缺失或損壞，無法更新" },
            { "parentNotExit", "原程式未能結束，本次更新已取消（程式未做任何改動，可稍後重試）" },
            { "sevenZipMissing", "目前安裝缺少 7z 解壓縮元件（7za.exe），無法套用此更新包，請下載最新完整安裝包覆蓋安裝" },
        };
    }
}
