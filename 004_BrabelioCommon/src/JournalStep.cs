/*
 * One journal entry, with a map form for JSON: ToMap writes op, from, to and done, and FromMap
 * reads them back with empty-string defaults.
 */
using System;
using System.Collections.Generic;

namespace Brabelio.Common
{
    /// <summary>journal 的一步：op（rename/move）从 From 移到 To；Done=该步已真正完成。</summary>
    public sealed class JournalStep
    {
        public string Op = "";
        public string From = "";
        public string To = "";
        public bool Done;

        public Dictionary<string, object> ToMap()
        {
            var m = new Dictionary<string, object>();
            m["op"] = Op;
            m["from"] = From;
            m["to"] = To;
            m["done"] = Done;
            return m;
        }

        public static JournalStep FromMap(Dictionary<string, object> m)
        {
            var s = new JournalStep();
            s.Op = JsonUtil.GetString(m, "op", "");
            s.From = JsonUtil.GetString(m, "from", "");
            s.To = JsonUtil.GetString(m, "to", "");
            object d;
            // Done is true only for a JSON boolean true; a null map yields an empty, not-done step
            // instead of throwing.
            s.Done = m != null && m.TryGetValue("done", out d) && d is bool && (bool)d;
            return s;
        }
    }
}
