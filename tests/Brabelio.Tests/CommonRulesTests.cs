/*
 * Checks the shared JSON and file rules against concrete inputs. The tests cover JsonUtil's
 * object-only parsing and typed getters, a journal round trip, manifest fallbacks, language writes
 * that keep other keys, a child timeout and update-task parsing. Files are written under the Root
 * folder from the TestEnv base.
 */
using System.Collections.Generic;
using System.IO;
using Brabelio.Common;
using Brabelio.Updater;
using Xunit;

namespace Brabelio.Tests
{
    public class CommonRulesTests : TestEnv
    {
        [Fact]
        public void JsonUtil_ParseObject_AcceptsOnlyObjects_AndGettersFallBack()
        {
            // An array and broken text both give null, since only a JSON object is accepted.
            Assert.Null(JsonUtil.ParseObject("[1,2]"));
            Assert.Null(JsonUtil.ParseObject("{not json"));
            // The leading BOM must be stripped for this to parse, and 12345678901 exceeds int
            // range, so GetLong must keep it as a long.
            var m = JsonUtil.ParseObject("\uFEFF{\"a\":[1,{\"b\":\"x\"}],\"n\":12345678901,\"s\":\"7\",\"o\":{\"k\":true}}");
            List<object> a = JsonUtil.GetArray(m, "a");
            Assert.Equal(2, a.Count);
            Assert.Equal("x", JsonUtil.GetString((Dictionary<string, object>)a[1], "b", ""));
            Assert.Equal(12345678901L, JsonUtil.GetLong(m, "n", 0));
            Assert.Equal(7L, JsonUtil.GetLong(m, "s", 0));
            // An object cannot convert to a number, so GetLong returns the supplied default -1
            // instead of throwing.
            Assert.Equal(-1L, JsonUtil.GetLong(m, "o", -1));
            Assert.NotNull(JsonUtil.GetObject(m, "o"));
            Assert.Null(JsonUtil.GetObject(m, "a"));
            // A string is IEnumerable<char>, not IEnumerable<object>, so GetArray returns null for
            // it.
            Assert.Null(JsonUtil.GetArray(m, "s"));
            Assert.Equal("d", JsonUtil.GetString(null, "x", "d"));
        }

        [Fact]
        public void Journal_RoundTripsThroughJson_WithStepState()
        {
            // StartedAt exceeds int range, and the second step leaves Done false, so both long
            // values and both step states are checked through JSON.
            var j = new Journal { Version = "2.0", InstallDir = @"C:\app", OldDir = @"C:\s\.old-1", StartedAt = 1700000000000, Phase = "moving" };
            j.Steps.Add(new JournalStep { Op = "rename", From = @"C:\app\a.dll", To = @"C:\s\.old-1\a.dll", Done = true });
            j.Steps.Add(new JournalStep { Op = "move", From = "x", To = "y" });
            string path = Path.Combine(Root, "journal.json");
            File.WriteAllText(path, JsonUtil.Serialize(j.ToMap()));
            Journal back = Journal.Load(path);
            Assert.Equal(@"C:\s\.old-1", back.OldDir);
            Assert.Equal(1700000000000, back.StartedAt);
            Assert.Equal("moving", back.Phase);
            Assert.Equal(2, back.Steps.Count);
            Assert.True(back.Steps[0].Done);
            Assert.Equal(@"C:\app\a.dll", back.Steps[0].From);
            Assert.False(back.Steps[1].Done);
            Assert.Equal("move", back.Steps[1].Op);
        }

        [Fact]
        public void PayloadManifest_FallsBackForEmptyIdentity_AndNullWhenUnreadable()
        {
            // appId is present but empty, and exeName and productName are absent, so all three
            // identity fields must take the defaults.
            string p = Write(Path.Combine(Root, "m.json"), "{\"appId\":\"\",\"version\":\"1.2.3\",\"publisher\":\"P\",\"agreementUrl\":\"https://a/b\"}");
            var m = PayloadManifest.Load(p);
            Assert.Equal(Constants.DefaultAppId, m.AppId);
            Assert.Equal(Constants.MainAppExeNameFallback, m.ExeName);
            Assert.Equal(Constants.ProductName, m.ProductName);
            Assert.Equal("1.2.3", m.Version);
            Assert.Equal("https://a/b", m.AgreementUrl);
            Assert.Null(PayloadManifest.Load(Path.Combine(Root, "missing.json")));
            Assert.Null(PayloadManifest.Load(Write(Path.Combine(Root, "bad.json"), "oops")));
        }

        [Fact]
        public void KvStore_SetMainAppLang_KeepsOtherKeys()
        {
            Assert.Equal("", KvStore.GetMainAppLang());
            Write(PathRules.MainAppKvStoreFile(), "{\"token\":\"abc\",\"lang\":\"cn\"}");
            KvStore.SetMainAppLang("tw");
            Assert.Equal("tw", KvStore.GetMainAppLang());
            var all = JsonUtil.ParseObject(File.ReadAllText(PathRules.MainAppKvStoreFile()));
            Assert.Equal("abc", JsonUtil.GetString(all, "token", ""));
        }

        [Fact]
        public void ProcessRunner_RunCapture_KillsAChildPastItsTimeout()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The child would run five seconds; with a 500 ms limit RunCapture must give null and
            // return well under four seconds.
            Assert.Null(ProcessRunner.RunCapture("sleep", new[] { "5" }, 500));
            Assert.True(watch.ElapsedMilliseconds < 4000);
        }

        [Fact]
        public void UpdateTask_Load_ReadsCamelCaseKeysAndChainSteps()
        {
            // The chain has two hops in order; url and md5 are absent here and fall back to empty
            // strings.
            string p = Write(Path.Combine(Root, "update-task.json"),
                "{\"installDir\":\"/opt/app\",\"version\":\"1.0\",\"targetVersion\":\"1.2\",\"mainExe\":\"b.exe\",\"parentPid\":42," +
                "\"force\":true,\"mode\":\"chain\",\"size\":10,\"steps\":[{\"targetVersion\":\"1.1\",\"diffUrl\":\"u1\",\"diffMd5\":\"m1\"},{\"targetVersion\":\"1.2\",\"diffUrl\":\"u2\",\"diffMd5\":\"m2\"}]}");
            var t = UpdateTask.Load(p);
            Assert.Equal("/opt/app", t.InstallDir);
            Assert.Equal(42, t.ParentPid);
            Assert.True(t.Force);
            Assert.Equal("chain", t.Mode);
            Assert.Equal(10L, t.Size);
            Assert.Equal(2, t.Steps.Count);
            Assert.Equal("u2", t.Steps[1].DiffUrl);
            Assert.Equal("1.1", t.Steps[0].TargetVersion);
            Assert.Null(UpdateTask.Load(Path.Combine(Root, "none.json")));
        }
    }
}
