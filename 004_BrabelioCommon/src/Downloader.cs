/*
 * Fetches an update package from a file, http or https URL into a part file. It checks the MD5
 * when one is expected and only then moves the part file to the final path. DownloadWithRetry
 * calls DownloadOnce, which returns a DownloadOutcome instead of throwing. Success, Cancelled or
 * Fatal ends the loop, and any other failure is retried after a delay. HTTP downloads resume an
 * existing part file with a Range request and follow redirects by hand. Progress and cancellation
 * are callbacks checked for every buffer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Brabelio.Common
{
    /// <summary>
    /// Holds the result of one attempt. Fatal marks a failure that retrying will not change, such
    /// as a malformed URL, a 4xx status, a TLS failure or an MD5 mismatch.
    /// </summary>
    public sealed class DownloadOutcome
    {
        public bool Success;
        public bool Cancelled;
        public bool Fatal;
        public string Error = "";

        public static DownloadOutcome Ok()
        {
            return new DownloadOutcome { Success = true };
        }

        public static DownloadOutcome Cancel()
        {
            return new DownloadOutcome { Cancelled = true, Error = "用户已取消下载" };
        }

        public static DownloadOutcome Fail(string msg, bool fatal)
        {
            return new DownloadOutcome { Fatal = fatal, Error = msg };
        }
    }

    public static class Downloader
    {
        /// <summary>
        /// Adds TLS 1.2 to the process-wide allowed protocols before any request, so HTTPS servers
        /// that require it can be reached. A failure here is ignored.
        /// </summary>
        static Downloader()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Makes up to 3 attempts and checks cancellation before each one. From the second attempt
        /// on, it logs the previous error and sleeps 2 s. After three transient failures it returns
        /// the last outcome, so the caller sees the real error.
        /// </summary>
        public static DownloadOutcome DownloadWithRetry(
            string url,
            string destPath,
            string partPath,
            long expectedSize,
            string expectedMd5,
            Action<long, long> onProgress,
            Func<bool> isCancelled,
            FileLogger logger)
        {
            DownloadOutcome last = null;
            for (int attempt = 1; attempt <= Constants.DownloadRetryMax; attempt++)
            {
                if (isCancelled != null && isCancelled()) return DownloadOutcome.Cancel();
                if (attempt > 1)
                {
                    if (logger != null) logger.Warn("下载重试 第 " + attempt + " 次（上次：" + (last != null ? last.Error : "") + "）");
                    Thread.Sleep(Constants.DownloadRetryDelayMs);
                }
                last = DownloadOnce(url, destPath, partPath, expectedSize, expectedMd5, onProgress, isCancelled, logger);
                if (last.Success) return last;
                if (last.Cancelled) return last;
                if (last.Fatal) return last;
            }
            // last is null only when the loop never ran, which would mean DownloadRetryMax is
            // below 1.
            return last ?? DownloadOutcome.Fail("下载失败", false);
        }

        /// <summary>
        /// Runs a single attempt. Every exception becomes a failed outcome. WebException is handled
        /// separately so that TLS failures and most 4xx statuses stop the retries.
        /// </summary>
        private static DownloadOutcome DownloadOnce(
            string url,
            string destPath,
            string partPath,
            long expectedSize,
            string expectedMd5,
            Action<long, long> onProgress,
            Func<bool> isCancelled,
            FileLogger logger)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                    return DownloadOutcome.Fail("更新包地址非法: " + url, true);

                // Only the directory of destPath is created, so partPath must lie in a directory
                // that already exists.
                string partDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(partDir)) ShellFs.EnsureDir(partDir);

                string actualMd5;
                long received;
                // total starts as the expected size. For file URLs it is replaced by the source's
                // real length, and for HTTP by the response length when no size is expected.
                long total = expectedSize;

                // Local mode copies the source into the part file and hashes the bytes as they
                // pass, so the file is not read a second time. A cancel deletes the partial copy.
                if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    string srcLocal = uri.LocalPath;
                    if (!File.Exists(srcLocal))
                        return DownloadOutcome.Fail("本地联调包不存在: " + srcLocal, true);
                    var fi = new FileInfo(srcLocal);
                    total = fi.Length;
                    received = 0;
                    using (var input = new FileStream(srcLocal, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var md5 = MD5.Create())
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (isCancelled != null && isCancelled()) { CleanupPart(partPath); return DownloadOutcome.Cancel(); }
                            output.Write(buf, 0, n);
                            md5.TransformBlock(buf, 0, n, null, 0);
                            received += n;
                            Report(onProgress, received, total);
                        }
                        md5.TransformFinalBlock(new byte[0], 0, 0);
                        actualMd5 = ToHex(md5.Hash);
                    }
                    if (logger != null) logger.Log("本地联调模式：已读取 " + srcLocal);
                }
                else if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                         uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    // A part file at least as large as the expected size is either finished or
                    // stale. If its hash matches, it is moved into place without a request.
                    // Otherwise it is deleted and the download restarts at 0. Reuse needs both an
                    // expected size and an expected MD5. Without an expected size, any existing
                    // part file is resumed.
                    long resumeFrom = 0;
                    if (File.Exists(partPath))
                    {
                        try { resumeFrom = new FileInfo(partPath).Length; } catch { resumeFrom = 0; }
                        if (resumeFrom > 0 && expectedSize > 0 && resumeFrom >= expectedSize)
                        {
                            if (!string.IsNullOrEmpty(expectedMd5) && Md5File(partPath) == expectedMd5.Trim().ToLowerInvariant())
                            {
                                if (File.Exists(destPath)) { try { File.Delete(destPath); } catch { } }
                                File.Move(partPath, destPath);
                                if (logger != null) logger.Ok("复用已下载完整的临时包（md5 校验通过）");
                                return DownloadOutcome.Ok();
                            }
                            try { File.Delete(partPath); } catch { }
                            resumeFrom = 0;
                        }
                        if (resumeFrom > 0 && logger != null)
                            logger.Log("检测到未完成临时包，尝试续传：" + (resumeFrom / (1024 * 1024)) + " MB 起");
                    }

                    // 跟随最多 3 次重定向
                    Uri current = uri;
                    HttpWebResponse resp = null;
                    // Automatic redirects are off, so each hop is logged and the Range header is
                    // sent again to every new location.
                    for (int redirect = 0; redirect <= Constants.MaxRedirects; redirect++)
                    {
                        var req = (HttpWebRequest)WebRequest.Create(current);
                        req.Method = "GET";
                        req.AllowAutoRedirect = false;
                        req.Timeout = Constants.HttpTimeoutMs;
                        req.ReadWriteTimeout = Constants.HttpTimeoutMs;
                        req.UserAgent = "Brabelio-Updater/1.0";
                        if (resumeFrom > 0) req.AddRange(resumeFrom);
                        // 416 arrives as a WebException; it is taken as the response so the reset below runs.
                        try { resp = (HttpWebResponse)req.GetResponse(); }
                        catch (WebException wex) when (resumeFrom > 0 && wex.Response is HttpWebResponse && (int)((HttpWebResponse)wex.Response).StatusCode == 416) { resp = (HttpWebResponse)wex.Response; }
                        // Any status outside 300 to 399 ends the loop with resp left open for
                        // reading. Each 3xx response is closed before the next hop.
                        int rc = (int)resp.StatusCode;
                        if (rc < 300 || rc >= 400) break; // 非重定向，进入正文读取
                        string loc = resp.Headers["Location"];
                        resp.Close();
                        if (string.IsNullOrEmpty(loc))
                            return DownloadOutcome.Fail("重定向缺少 Location 头", true);
                        Uri next;
                        // Location may be relative; Uri.TryCreate with current as the base
                        // resolves it.
                        if (!Uri.TryCreate(current, loc, out next))
                            return DownloadOutcome.Fail("重定向地址非法: " + loc, true);
                        current = next;
                        if (logger != null) logger.Log("跟随重定向(" + rc + ") → " + current);
                    }
                    if (resp == null) return DownloadOutcome.Fail("下载无响应", false);
                    int code = (int)resp.StatusCode;
                    // A 416 means the server rejects the resume offset. The part file is deleted
                    // and the failure is not fatal, so the next attempt starts from 0.
                    if (resumeFrom > 0 && code == 416)
                    {
                        resp.Close();
                        try { File.Delete(partPath); } catch { }
                        return DownloadOutcome.Fail("续传位置无效，已重置下载（请重试）", false);
                    }
                    // Any other status fails the attempt. A 4xx is fatal except 408 and 429, which
                    // are retried along with 5xx and other codes.
                    if (code != 200 && code != 206)
                    {
                        bool fatal = code >= 400 && code < 500 && code != 408 && code != 429;
                        resp.Close();
                        return DownloadOutcome.Fail("更新包下载失败：HTTP " + code, fatal);
                    }
                    // A server that ignores Range answers 200 with the whole body, so the part
                    // file is recreated instead of appended. Example: a 10 MB part with a 206 of
                    // Content-Length 40 MB gives total 50 MB, with received starting at 10 MB. A
                    // 200 instead resets resumeFrom to 0.
                    bool appendMode = resumeFrom > 0 && code == 206;
                    if (!appendMode) resumeFrom = 0;
                    if (resp.ContentLength > 0) total = resumeFrom + resp.ContentLength;
                    // A known expected size always overrides the total derived from the header.
                    if (expectedSize > 0) total = expectedSize;
                    received = resumeFrom;
                    Report(onProgress, received, total);
                    using (Stream input = resp.GetResponseStream())
                    using (var output = new FileStream(partPath, appendMode ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Unlike the local branch, a cancel here keeps the part file, so a
                            // later attempt can resume from it.
                            if (isCancelled != null && isCancelled()) { resp.Close(); return DownloadOutcome.Cancel(); }
                            output.Write(buf, 0, n);
                            received += n;
                            Report(onProgress, received, total);
                        }
                    }
                    resp.Close();
                    // Hashes the whole part file, including bytes kept from earlier attempts.
                    // Md5File returns an empty string on a read error, so a non-empty expected
                    // hash then fails.
                    actualMd5 = Md5File(partPath);
                    if (logger != null && resumeFrom > 0) logger.Log("续传完成，已接收 " + (received / (1024 * 1024)) + " MB");
                }
                else
                {
                    return DownloadOutcome.Fail("不支持的下载协议: " + uri.Scheme, true);
                }

                // Only the expected value is lowercased, since ToHex always produces lowercase.
                // With no expected hash, the file is accepted as it is. On a mismatch the part
                // file is deleted, so no later download resumes from those bytes.
                if (!string.IsNullOrEmpty(expectedMd5))
                {
                    string exp = expectedMd5.Trim().ToLowerInvariant();
                    if (actualMd5 != exp)
                    {
                        CleanupPart(partPath);
                        return DownloadOutcome.Fail("更新包 md5 校验失败（包可能损坏或被篡改）", true);
                    }
                }

                // Deletes an existing destination first, because File.Move fails when the target
                // exists.
                if (File.Exists(destPath))
                {
                    try { File.Delete(destPath); } catch { }
                }
                File.Move(partPath, destPath);
                if (logger != null) logger.Ok("下载完成 " + (received / (1024 * 1024)) + " MB，md5 校验通过");
                return DownloadOutcome.Ok();
            }
            catch (WebException wex)
            {
                // A TLS handshake failure is fatal, whether found by its status or by the message
                // text. For an HTTP error response, the message becomes its status, and the same
                // 4xx rule applies.
                string msg = wex.Message;
                bool fatal = false;
                if (wex.Status == WebExceptionStatus.SecureChannelFailure || (msg != null && msg.IndexOf("SSL/TLS", StringComparison.OrdinalIgnoreCase) >= 0))
                    fatal = true;
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    int rc = (int)resp.StatusCode;
                    msg = "HTTP " + rc + " " + resp.StatusDescription;
                    fatal = fatal || (rc >= 400 && rc < 500 && rc != 408 && rc != 429);
                    resp.Close();
                }
                return DownloadOutcome.Fail("更新包下载失败: " + msg, fatal);
            }
            catch (Exception ex)
            {
                // Any other exception, such as an I/O error, counts as transient and is retried.
                return DownloadOutcome.Fail("更新包下载失败: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Exceptions from the progress callback are swallowed, so a failing listener cannot abort
        /// the download.
        /// </summary>
        private static void Report(Action<long, long> onProgress, long received, long total)
        {
            if (onProgress == null) return;
            try { onProgress(received, total); } catch { }
        }

        private static void CleanupPart(string partPath)
        {
            try
            {
                if (File.Exists(partPath)) File.Delete(partPath);
            }
            catch { }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so an MD5 hash becomes 32 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            if (bytes == null) return "";
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the lowercase MD5 hex of the file, or an empty string if it cannot be read.
        /// Callers can then compare plain strings without handling exceptions.
        /// </summary>
        public static string Md5File(string path)
        {
            try
            {
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var md5 = MD5.Create())
                {
                    return ToHex(md5.ComputeHash(s));
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
