using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Brabelio.Common
{
    /// <summary>
    /// JSON 读写（JavaScriptSerializer 适配）：对象 → Dictionary，数组 → List，取值带默认。
    /// </summary>
    public static class JsonUtil
    {
        private static JavaScriptSerializer NewSerializer()
        {
            // The default 2 MB limit would reject a large diff.json.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>解析 JSON 对象；文本不是合法的 JSON 对象时返回 null。</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                // A leading BOM left by another writer is skipped.
                return NewSerializer().DeserializeObject(text.TrimStart('\uFEFF')) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        public static string Serialize(object value)
        {
            return NewSerializer().Serialize(value);
        }

        public static string GetString(Dictionary<string, object> map, string key, string def)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long GetLong(Dictionary<string, object> map, string key, long def)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return def;
            // Numbers arrive as int, long or decimal; a numeric string is accepted too.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        /// <summary>取数组（解析结果的 object[] 或自建的 List 均可）；不是数组返回 null。</summary>
        public static List<object> GetArray(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v)) return null;
            var items = v as IEnumerable<object>;
            return items == null ? null : new List<object>(items);
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v)) return null;
            return v as Dictionary<string, object>;
        }
    }
}
