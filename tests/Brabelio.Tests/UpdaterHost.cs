/*
 * Serves as the entry point when the test assembly is launched as a child process. Main picks a
 * path by its first argument. The --setup-start path prepares installer assets, then starts
 * payload release and polls until the cache is valid or release reports -2. Any other argument is
 * a staging folder handed to UpdateService, whose window callbacks print "@" lines. RunChild
 * launches such a child under mono and returns its exit code and captured output. PackageServer
 * answers HTTP requests on loopback from an in-memory file table, with optional slow chunked
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brabelio.Updater;

namespace Brabelio.Tests
{
    // 子进程入口：做更新器 Program.Main 做的事（不含窗口），把窗口收到的回调打印出来。
    // 用法：mono Brabelio.Tests.exe <stagingDir> [--cancel]
    // 或 mono payload-setup/Brabelio.Tests.exe --setup-start：安装器启动时的素材与 payload 释放（内嵌测试 payload 的安装器）
    public static class UpdaterHost
    {
        public static void Main(string[] args)
        {
            // args[0] must exist; an empty argument list throws here.
            if (args[0] == "--setup-start") SetupStart(); else Update(args);
        }

        static void SetupStart()
        {
            var log = new Brabelio.Common.FileLogger(Path.Combine(Path.GetTempPath(), "brabelio-setup-test.log"), true);
            Brabelio.Setup.EmbeddedPayload.PrepareAssets(log);
            Console.WriteLine("@assets " + Brabelio.Setup.EmbeddedPayload.ReleasePercent);
            Brabelio.Setup.EmbeddedPayload.BeginReleasePayload(log);
            // Stops on a valid cache, a percent of -2, or after 100 waits of 100 ms, which is
            // about 10 seconds.
            for (int i = 0; i < 100 && !Brabelio.Setup.EmbeddedPayload.IsCachePayloadValid() && Brabelio.Setup.EmbeddedPayload.ReleasePercent != -2; i++) Thread.Sleep(100);
            Console.WriteLine("@release " + Brabelio.Setup.EmbeddedPayload.IsCachePayloadValid());
        }

        static void Update(string[] args)
        {
            bool cancel = args.Length > 1 && args[1] == "--cancel";
            var service = new UpdateService();
            service.ShowWindow = () => Console.WriteLine("@show");
            // With --cancel, the close request fires only once downloading has reported a percent
            // above zero while cancellable. This means some bytes have already arrived. It can
            // fire on every such report.
            service.SetState = (state, percent, text, cancellable) =>
            {
                Console.WriteLine("@state " + state + " " + percent + " " + cancellable);
                if (cancel && state == "downloading" && percent > 0 && cancellable) service.HandleCloseRequest();
            };
            service.ShowFailed = message =>
            {
                // Newlines are flattened so each failure prints on one line, which lets tests
                // match it as a substring.
                Console.WriteLine("@failed " + message.Replace("\n", " "));
                // With no window to close, the window is reported closed right after the failure
                // is printed.
                service.NotifyWindowClosed();
            };
            service.Run(args[0]);
        }

        // 在子进程里跑一次更新；返回退出码，output 为其标准输出，pid 为子进程号
        public static int RunChild(string stagingDir, bool cancel, out string output, out int pid)
        {
            // CodeBase is a file URI of this assembly, and LocalPath turns it into a path that
            // mono can run. The staging path is quoted to allow spaces.
            return RunChild(new Uri(typeof(UpdaterHost).Assembly.CodeBase).LocalPath, "\"" + stagingDir + "\"" + (cancel ? " --cancel" : ""), out output, out pid);
        }

        public static int RunChild(string exe, string args, out string output, out int pid)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                pid = p.Id;
                // Reading starts before the wait so the pipe is drained while the child runs.
                var text = p.StandardOutput.ReadToEndAsync();
                // 120000 ms is two minutes. A child still running then is killed, and a
                // TimeoutException is thrown.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("updater child"); }
                output = text.Result;
                return p.ExitCode;
            }
        }
    }

    // 127.0.0.1 上的更新包服务：支持 Range 续传；Slow 时分块慢速发送；未知路径 404。
    public sealed class PackageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are URL paths without the leading slash, so BaseUrl + "app.zip" looks up "app.zip".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds one entry per request for a known file: the Range header, or "" when it is absent.
        /// 404 requests are not recorded.
        /// </summary>
        public readonly List<string> Ranges = new List<string>();
        public bool Slow;
        public readonly string BaseUrl;

        public PackageServer()
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // A background thread does not keep the process alive at exit.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped, which ends this thread.
                try { ctx = _listener.GetContext(); } catch { return; }
                try
                {
                    byte[] body;
                    if (!Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body))
                    {
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        continue;
                    }
                    int from = 0;
                    string range = ctx.Request.Headers["Range"];
                    lock (Ranges) Ranges.Add(range ?? "");
                    if (range != null && range.StartsWith("bytes="))
                    {
                        // Only the open-ended form "bytes=N-" is parsed. For example,
                        // "bytes=4500-" gives from = 4500.
                        from = int.Parse(range.Substring(6).TrimEnd('-'));
                        // A start at or past the end gets 416. For a 1000-byte body, "bytes=1000-"
                        // is refused.
                        if (from >= body.Length) { ctx.Response.StatusCode = 416; ctx.Response.Close(); continue; }
                        ctx.Response.StatusCode = 206;
                        // For a 1000-byte body from 400, this sends "bytes 400-999/1000", and the
                        // length below is 600.
                        ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                    }
                    ctx.Response.ContentLength64 = body.Length - from;
                    // Slow mode writes 1024-byte chunks with 200 ms pauses, roughly 5 KB per
                    // second. Otherwise the rest of the body goes in one write.
                    int chunk = Slow ? 1024 : body.Length;
                    for (int i = from; i < body.Length; i += chunk)
                    {
                        ctx.Response.OutputStream.Write(body, i, Math.Min(chunk, body.Length - i));
                        ctx.Response.OutputStream.Flush();
                        if (Slow) Thread.Sleep(200);
                    }
                    ctx.Response.Close();
                }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        public void Dispose()
        {
            // Errors from stopping a listener that is already closed are ignored.
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
