/*
 * Reads and writes the lang key in the main program's JSON key-value file while keeping every
 * other key. Both methods go through ReadAll, which treats a missing file, unparsable text or any
 * read error as no data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>主程序 KV 存储（%APPDATA%\brabelio\kvstore.json）中的语言键 lang（"cn"/"tw"）。</summary>
    public static class KvStore
    {
        private const string LangKey = "lang";

        /// <summary>读主程序语言；文件或键不存在返回 ""。</summary>
        public static string GetMainAppLang()
        {
            return JsonUtil.GetString(ReadAll(), LangKey, "");
        }

        /// <summary>写主程序语言，保留文件内其它键。</summary>
        public static void SetMainAppLang(string lang)
        {
            string path = PathRules.MainAppKvStoreFile();
            // When the file is missing or unreadable, the write starts from an empty map, so the
            // file then holds only lang.
            var map = ReadAll() ?? new Dictionary<string, object>();
            map[LangKey] = lang ?? "";
            ShellFs.EnsureDir(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtil.Serialize(map), new UTF8Encoding(false));
        }

        private static Dictionary<string, object> ReadAll()
        {
            try
            {
                string path = PathRules.MainAppKvStoreFile();
                return File.Exists(path) ? JsonUtil.ParseObject(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch { return null; }
        }
    }
}
