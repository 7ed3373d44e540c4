/*
 * Represents the rollback journal of an install attempt and converts it to and from a string-keyed
 * map for JSON. ToMap writes each field and the steps list under fixed camelCase keys, and FromMap
 * reads the same keys back, so the two must change together. Load reads a UTF-8 file, parses it
 * with JsonUtil and hands the map to FromMap, returning null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>安装器回退日志。</summary>
    public sealed class Journal
    {
        public string Version = "unknown";     // 目标版本
        public string InstallDir = "";        // 回退目标（原 install 目录）
        public string OldDir = "";             // 旧版暂存目录
        public long StartedAt;                // 当前 attempt 开始时间
        public string Phase = "renaming";     // 当前阶段
        public List<JournalStep> Steps = new List<JournalStep>();

        public Dictionary<string, object> ToMap()
        {
            var m = new Dictionary<string, object>();
            m["version"] = Version;
            m["installDir"] = InstallDir;
            m["oldDir"] = OldDir;
            m["startedAt"] = StartedAt;
            m["phase"] = Phase;
            var arr = new List<object>();
            foreach (var s in Steps) arr.Add(s.ToMap());
            m["steps"] = arr;
            return m;
        }

        public static Journal FromMap(Dictionary<string, object> m)
        {
            if (m == null) return null;
            var j = new Journal();
            j.Version = JsonUtil.GetString(m, "version", "unknown");
            j.InstallDir = JsonUtil.GetString(m, "installDir", "");
            j.OldDir = JsonUtil.GetString(m, "oldDir", "");
            j.StartedAt = JsonUtil.GetLong(m, "startedAt", 0);
            // A missing phase reads back as an empty string, not as the "renaming" value a freshly
            // constructed Journal starts with.
            j.Phase = JsonUtil.GetString(m, "phase", "");
            var steps = JsonUtil.GetArray(m, "steps");
            if (steps != null)
            {
                foreach (var st in steps)
                {
                    // Entries that are not objects are skipped rather than failing the whole load.
                    var sm = st as Dictionary<string, object>;
                    if (sm != null) j.Steps.Add(JournalStep.FromMap(sm));
                }
            }
            return j;
        }

        /// <summary>从文件加载 journal；不存在/解析失败返回 null。</summary>
        public static Journal Load(string journalPath)
        {
            try
            {
                var map = JsonUtil.ParseObject(File.ReadAllText(journalPath, Encoding.UTF8));
                return FromMap(map);
            }
            catch { return null; }
        }
    }
}
