/*
 * Writes a small JSON ready marker recording a process ID, an executable path and the write time
 * in Unix milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>ready 文件写入。</summary>
    public sealed class ReadyInfo
    {
        /// <summary>写 ready 文件（UTF-8 无 BOM）。</summary>
        public static void Write(string readyPath, int pid, string exePath)
        {
            var map = new Dictionary<string, object>();
            map["pid"] = pid;
            map["exe"] = exePath ?? "";
            map["at"] = NowMs();
            File.WriteAllText(readyPath, JsonUtil.Serialize(map), new UTF8Encoding(false));
        }

        public static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC, truncated toward zero by the cast.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
