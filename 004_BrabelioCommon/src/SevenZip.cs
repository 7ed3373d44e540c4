/*
 * Extracts an archive with a 7za executable while streaming progress to a callback. Both output
 * streams feed one handler that keeps a bounded tail of text and parses percentages, reporting
 * only increases and capping them at 99 until exit; 100 is sent once extraction succeeds. A
 * non-zero exit code becomes an exception whose message is chosen by keywords found in that tail.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabelio.Common
{
    /// <summary>
    /// 7za wrapper：跑 x + -bsp1 + 流式进度 (0-99%) + 错误退出码。
    /// 进度百分比从 RedirectStandardOutput 流式读取并解析。
    /// 99% 停顿由调用方负责。
    /// </summary>
    public static class SevenZip
    {
        /// <summary>
        /// 解压 archive 到 dest，把 0-99 百分比连续上报到 onPercent；退出码非 0 抛异常。
        /// </summary>
        public static void Extract(string sevenZipPath, string archivePath, string destDir,
            Action<int> onPercent, FileLogger logger)
        {
            if (!File.Exists(sevenZipPath))
                throw new Exception("未找到解压组件 7za.exe: " + sevenZipPath);
            if (!File.Exists(archivePath))
                throw new Exception("未找到安装数据包: " + archivePath);
            ShellFs.EnsureDir(destDir);
            int lastPercent = -1;
            // gate serialises the two output handlers, which can run on different threads, around
            // the tail buffer and lastPercent.
            var gate = new object();
            // 收集解压输出尾部，失败时用于区分「文件被占用/杀软锁」vs「空间不足」vs 其它。
            var outputTail = new StringBuilder();

            var psi = new ProcessStartInfo();
            psi.FileName = sevenZipPath;
            // x extracts with full paths, -o sets the output folder, -y answers yes to prompts,
            // and -bsp1 sends progress to stdout.
            psi.Arguments = ProcessRunner.BuildArguments(new[]
            {
                "x", archivePath, "-o" + destDir, "-y", "-bsp1"
            });
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // 7za 是 Windows OEM 控制台工具：按当前机器 OEM code page 输出。
            psi.StandardOutputEncoding = OemSafeEncoding();
            psi.StandardErrorEncoding = OemSafeEncoding();

            if (logger != null) logger.Log("7za 解压开始: " + archivePath + " → " + destDir);
            // 解析百分比行 "xxx 45% ..." → Groups[1].Value == "45"
            using (var p = new Process())
            {
                p.StartInfo = psi;
                DataReceivedEventHandler onData = (sender, e) =>
                {
                    if (e.Data == null) return;
                    lock (gate)
                    {
                        // Only the last 4000 chars are kept, so the final error lines survive
                        // lengthy output.
                        outputTail.AppendLine(e.Data.TrimEnd());
                        if (outputTail.Length > 4000)
                            outputTail.Remove(0, outputTail.Length - 4000);
                    }
                    if (onPercent == null) return;
                    var matches = PercentRegex.Matches(e.Data);
                    foreach (Match m in matches)
                    {
                        int v;
                        if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                            continue;
                        // Example: lines reading 45%, 45%, 30%, 100% report only 45 and then 99;
                        // repeats and drops are ignored.
                        int capped = Math.Min(99, v);
                        lock (gate)
                        {
                            if (capped <= lastPercent) continue;
                            lastPercent = capped;
                            // The callback runs under the lock, so it must not block for long; its
                            // exceptions are discarded.
                            try { onPercent(capped); } catch { }
                        }
                    }
                };
                p.OutputDataReceived += onData;
                p.ErrorDataReceived += onData;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // WaitForExit without a timeout blocks until 7za ends and, with asynchronous
                // readers attached, also waits for the output events to drain.
                p.WaitForExit();
                // Only a non-zero exit code triggers the diagnostics; output text alone never
                // causes failure.
                if (p.ExitCode != 0)
                {
                    string tail = outputTail.ToString().Trim();
                    if (logger != null && tail.Length > 0)
                        logger.Error("7za 失败详情: " + tail);
                    // 分类提示：锁定/占用 vs 空间不足 vs 其它。
                    string lower = tail.ToLowerInvariant();
                    string friendly;
                    // The in-use check runs first, so output mentioning both a lock and disk space
                    // is reported as a lock.
                    if (tail.IndexOf("正在使用") >= 0 ||
                        lower.IndexOf("being used") >= 0 ||
                        lower.IndexOf("denied") >= 0 ||
                        lower.IndexOf("in use") >= 0)
                    {
                        friendly = "目标文件被占用（主程序可能未完全退出或被杀软锁定），请关闭相关程序后重试。";
                    }
                    else if (lower.IndexOf("space") >= 0 || tail.IndexOf("空间") >= 0 ||
                             tail.IndexOf("磁盤") >= 0 || tail.IndexOf("磁盘") >= 0)
                    {
                        friendly = "目标磁盘空间不足，请清理后重试。";
                    }
                    else
                    {
                        friendly = "安装数据解压异常，详情见日志（%TEMP%\\brabelio-setup.log）。";
                    }
                    throw new Exception("解压安装包失败（7za 退出码 " + p.ExitCode + "）：" + friendly);
                }
            }
            if (logger != null) logger.Ok("7za 解压完成");

            // 兜底：刷一次 100
            if (onPercent != null)
            {
                // 100 is sent only after a zero exit code, since failures throw before reaching
                // here.
                try { onPercent(100); } catch { }
            }
        }

        private static Encoding OemSafeEncoding()
        {
            // Same fallback chain as ProcessRunner.OemEncoding: the current OEM code page, then
            // 936, then UTF-8.
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch
            {
                try { return Encoding.GetEncoding(936); } catch { return Encoding.UTF8; }
            }
        }

        private static readonly System.Text.RegularExpressions.Regex PercentRegex
            = new System.Text.RegularExpressions.Regex(@"(\d{1,3})%", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>payload 就绪标记内容。</summary>
        public const string PayloadReadyContent = "ready";
    }
}
