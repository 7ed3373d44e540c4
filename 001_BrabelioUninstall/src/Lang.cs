/*
 * Maps string keys to UI text in one of two tables, simplified ("cn") or traditional ("tw"),
 * picked by a single static language setting shared by the whole process. The window calls Set on
 * startup from the stored install info and again when the user switches language, then re-reads
 * every label through T. Lookups never fail: an unknown key comes back as the key text itself, and
 * one named placeholder can be filled in per call.
 */
using System;
using System.Collections.Generic;

namespace Brabelio.Uninstall
{
    /// 卸载器本地化字符串（默认中文简体；"cn"/"tw"，保持与主应用一致）
    public static class Lang
    {
        private static string _current = "cn"; // 将在加载卸载信息后更新

        public static string Current { get { return _current; } }

        public static void Set(string lang)
        {
            // Any value other than exactly "tw", including null, empty or a different case such as
            // "TW", falls back to "cn", so _current only ever holds one of the two table names.
            _current = (lang == "tw") ? "tw" : "cn";
        }

        public static string T(string key)
        {
            return T(key, null, null);
        }
        public static string T(string key, string paramKey, string paramValue)
        {
            // The table is chosen on every call rather than cached, so a Set made between calls
            // takes effect on the next lookup without rebuilding anything.
            Dictionary<string, string> table = _current == "tw" ? Tw : Cn;
            string s;
            if (!table.TryGetValue(key, out s))
            {
                // A missing key is returned unchanged, so an untranslated label shows its key text
                // instead of throwing or showing blank.
                s = key;
            }
            if (paramKey != null)
            {
                // Only the one placeholder named by paramKey is replaced, every occurrence of it;
                // for example T("runningMsg", "name", "X") turns "{name}" into "X", and a null
                // paramValue replaces the placeholder with an empty string.
                s = s.Replace("{" + paramKey + "}", paramValue ?? "");
            }
            return s;
        }

        /// <summary>
        /// Both tables hold the same key set; a key added to only one table shows as its raw key
        /// text in the other language.
        /// </summary>
        private static readonly Dictionary<string, string> Cn = new Dictionary<string, string>()
        {
            { "appName", "归豆加速器" },
            { "langLabel", "中文简体" },
            { "title", "卸载" },
            { "heading", "确定要卸载吗？" },
            { "thinkAgain", "我再想想" },
            { "uninstallNow", "立即卸载" },
            { "subHint", "将移除程序文件、快捷方式与注册表项。" },
            { "versionLabel", "当前版本" },
            { "pathLabel", "安装位置" },
            { "removeUserData", "同时删除用户数据（登录信息、设置、日志）" },
            { "startUninstall", "开始卸载" },
            { "uninstalling", "正在卸载中,请稍后..." },
            { "uninstallDone", "卸载完成" },
            { "uninstallFailed", "卸载失败" },
            { "back", "返回" },
            { "notInstalled", "未找到安装信息，无法卸载。" },
            { "runningTitle", "程序正在运行" },
            { "runningMsg", "检测到 {name} 正在运行，卸载需要先关闭它。是否立即关闭？" },
            { "closeAndUninstall", "关闭并继续卸载" },
            { "notNow", "暂不卸载" },
            { "confirmTitle", "确认卸载" },
            { "confirmMsg", "确定要卸载 {name} 吗？此操作不可撤销。" },
            { "confirmOk", "确定卸载" },
            { "confirmCancel", "取消" },
            { "subtitle", "卸载后将无法享受专线加速及其他相关服务" },
        };

        private static readonly Dictionary<string, string> Tw = new Dictionary<string, string>()
        {
            { "appName", "归豆加速器" },
            { "langLabel", "中文繁體" },
            { "title", "卸載" },
            { "heading", "確定要卸載嗎？" },
            { "thinkAgain", "我再想想" },
            { "uninstallNow", "立即卸載" },
            { "subHint", "將移除程式檔案、捷徑與登錄檔項目。" },
            { "versionLabel", "目前版本" },
            { "pathLabel", "安裝位置" },
            { "removeUserData", "同時刪除使用者資料（登入資訊、設定、日誌）" },
            { "startUninstall", "開始卸載" },
            { "uninstalling", "正在卸載中,請稍後..." },
            { "uninstallDone", "卸載完成" },
            { "uninstallFailed", "卸載失敗" },
            { "back", "返回" },
            { "notInstalled", "未找到安裝資訊，無法卸載。" },
            { "runningTitle", "程式正在執行" },
            { "runningMsg", "檢測到 {name} 正在執行，卸載需要先關閉它。是否立即關閉？" },
            { "closeAndUninstall", "關閉並繼續卸載" },
            { "notNow", "暫不卸載" },
            { "confirmTitle", "確認卸載" },
            { "confirmMsg", "確定要卸載 {name} 嗎？此操作無法復原。" },
            { "confirmOk", "確定卸載" },
            { "confirmCancel", "取消" },
            { "subtitle", "卸載後將無法享受專線加速及其他相關服務" },
        };
    }
}
