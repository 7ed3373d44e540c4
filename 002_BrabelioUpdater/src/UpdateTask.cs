/*
 * Reads the update task that the main program writes into staging as JSON and turns it into typed
 * fields, including an ordered list of per-hop diff entries. Load reads the whole file as UTF-8
 * and passes it to JsonUtil.ParseObject. It copies each camelCase key out with a default, so a
 * missing key leaves an empty string, zero or false instead of failing. Any exception on the way,
 * such as a missing file, ends in null, so callers treat an unreadable task the same as an absent
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Brabelio.Common;

namespace Brabelio.Updater
{
    // 增量链的一跳
    public sealed class DiffStep
    {
        public string TargetVersion = "";
        public string DiffUrl = "";
        public string DiffMd5 = "";
    }

    // 主程序写入 staging 的 update-task.json
    public sealed class UpdateTask
    {
        public string InstallDir = "";
        public string Version = "";
        public string TargetVersion = "";
        public string MainExe = "";
        public int ParentPid;
        public bool Force;
        public string Mode = "";          // "diff" / "chain"，其它按全量
        public string Url = "";
        public string Md5 = "";
        public long Size;
        public string DiffUrl = "";
        public string DiffMd5 = "";
        public List<DiffStep> Steps = new List<DiffStep>();

        // 不存在/解析失败返回 null
        public static UpdateTask Load(string path)
        {
            try
            {
                var m = JsonUtil.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                if (m == null) return null;
                var t = new UpdateTask();
                t.InstallDir = JsonUtil.GetString(m, "installDir", "");
                t.Version = JsonUtil.GetString(m, "version", "");
                t.TargetVersion = JsonUtil.GetString(m, "targetVersion", "");
                t.MainExe = JsonUtil.GetString(m, "mainExe", "");
                t.ParentPid = (int)JsonUtil.GetLong(m, "parentPid", 0);
                object f;
                // Force is true only when the key holds a JSON boolean true; a string "true" or
                // the number 1 leaves it false.
                t.Force = m.TryGetValue("force", out f) && f is bool && (bool)f;
                t.Mode = JsonUtil.GetString(m, "mode", "");
                t.Url = JsonUtil.GetString(m, "url", "");
                t.Md5 = JsonUtil.GetString(m, "md5", "");
                t.Size = JsonUtil.GetLong(m, "size", 0);
                t.DiffUrl = JsonUtil.GetString(m, "diffUrl", "");
                t.DiffMd5 = JsonUtil.GetString(m, "diffMd5", "");
                var steps = JsonUtil.GetArray(m, "steps");
                if (steps != null)
                {
                    foreach (var st in steps)
                    {
                        // Array items that are not JSON objects are skipped, so Steps keeps only
                        // object entries, in their file order.
                        var sm = st as Dictionary<string, object>;
                        if (sm == null) continue;
                        t.Steps.Add(new DiffStep
                        {
                            TargetVersion = JsonUtil.GetString(sm, "targetVersion", ""),
                            DiffUrl = JsonUtil.GetString(sm, "diffUrl", ""),
                            DiffMd5 = JsonUtil.GetString(sm, "diffMd5", "")
                        });
                    }
                }
                return t;
            }
            catch { return null; }
        }
    }
}
