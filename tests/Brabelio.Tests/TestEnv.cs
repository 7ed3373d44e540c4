using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brabelio.Tests
{
    // 每个测试一个临时根目录；Mono 下 %APPDATA% / %LOCALAPPDATA% 取自 XDG_CONFIG_HOME / XDG_DATA_HOME。
    public class TestEnv : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brabelio-test-" + Guid.NewGuid().ToString("N"));

        public TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("appdata"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("localappdata"));
        }

        public string Dir(string name)
        {
            string d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            return d;
        }

        public string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
