/*
 * Runs external console programs under a time limit and turns an argument list into one Windows
 * command line. Run starts the child hidden and without the shell, optionally captures stdout and
 * stderr in a chosen or OEM encoding, and kills the child when the limit passes; RunOk and
 * RunCapture are thin views of its result. A failed start, a timeout or any exception surfaces as
 * -1 rather than being thrown.
 */
using System.Diagnostics;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>
    /// 进程执行的「带 timeout + 超时强制结束」语义，集中管理。
    /// </summary>
    public static class ProcessRunner
    {
        /// <summary>Windows 命令行参数引号规则：含空格或特殊字符才加双引号，内部反斜杠和双引号正确转义。</summary>
        public static string QuoteArgument(string arg)
        {
            if (arg == null) return "\"\"";
            if (arg.Length == 0) return "\"\"";
            // Only space, tab and double quote force quoting; e.g. C:\dir\file passes through
            // unchanged.
            bool needsQuote = arg.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0;
            if (!needsQuote) return arg;
            var sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted rather than written, because how they must be written
                // depends on what follows them.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote: a\"b
                    // becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                // Backslashes not followed by a quote stay literal, in their original count.
                if (backslashes > 0) { sb.Append('\\', backslashes); backslashes = 0; }
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: my dir\
            // becomes "my dir\\".
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static string BuildArguments(System.Collections.Generic.IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (var a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(QuoteArgument(a));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Windows 子进程标准输出解码编码：当前区域的 OEM code page，
        /// 失败时回退 CP936，再回退 UTF-8。
        /// </summary>
        public static Encoding OemEncoding()
        {
            try
            {
                return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch
            {
                try { return Encoding.GetEncoding(936); } catch { return Encoding.UTF8; }
            }
        }

        public static int Run(string file, string[] args, int timeoutMs,
            out string stdout, out string stderr, bool captureOutput, Encoding outputEncoding)
        {
            stdout = "";
            stderr = "";
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = file;
                psi.Arguments = BuildArguments(args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                if (captureOutput)
                {
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    // 调用方传入 null 时用 OEM 编码，否则用传入的编码。
                    var enc = outputEncoding ?? OemEncoding();
                    psi.StandardOutputEncoding = enc;
                    psi.StandardErrorEncoding = enc;
                }
                using (var p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    System.Threading.Tasks.Task<string> so = null, se = null;
                    if (captureOutput)
                    {
                        // Both pipes are read in the background, so a full stderr pipe or a child
                        // that never exits still reaches the timeout below.
                        so = p.StandardOutput.ReadToEndAsync();
                        se = p.StandardError.ReadToEndAsync();
                    }

                    // The timeout covers the whole run; on expiry a kill is attempted, its outcome
                    // is ignored and -1 is returned.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                    // Reading Result after exit waits for the background reads to finish draining
                    // both pipes.
                    if (captureOutput) { stdout = so.Result; stderr = se.Result; }
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        public static bool RunOk(string file, string[] args, int timeoutMs)
        {
            string so, se;
            int code = Run(file, args, timeoutMs, out so, out se, false, null);
            // A timeout or start failure gives -1, so it reads as not ok just like a non-zero
            // exit.
            return code == 0;
        }

        public static string RunCapture(string file, string[] args, int timeoutMs)
        {
            string so, se;
            int code = Run(file, args, timeoutMs, out so, out se, true, null);
            // Any real exit code, including non-zero ones, still returns the captured stdout; only
            // -1 yields null.
            return code >= 0 ? so : null;
        }
    }
}
