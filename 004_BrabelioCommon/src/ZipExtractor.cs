/*
 * Extracts a zip archive into a directory, writing each file entry in 80 KB chunks and reporting
 * progress against the sum of uncompressed entry sizes. Every target is resolved to an absolute
 * path and must start with the destination root, so entries that escape it are refused. Unlike
 * ShellFs, errors here surface as exceptions, except those thrown by the progress callback.
 * ListEntries only reads entry names.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Brabelio.Common
{
    // zip 解压（.NET System.IO.Compression）+ 进度回调 + 日志
    // 进度按整数百分比变化时回调一次，结束时再回调一次 (total,total)
    public static class ZipExtractor
    {
        // 解压 zipPath 到 destDir，逐 chunk 调 onProgress
        public static void Extract(string zipPath, string destDir, Action<long, long> onProgress, FileLogger logger)
        {
            if (!File.Exists(zipPath))
                throw new Exception("未找到更新包: " + zipPath);
            ShellFs.EnsureDir(destDir);
            string root = Path.GetFullPath(destDir);
            // The trailing separator stops a sibling such as "C:\app2" from passing a prefix check
            // against "C:\app".
            string rootSlash = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;

            using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // total sums uncompressed lengths, the same bytes counted into done, so progress
                // reaches 100% at the end of the last entry.
                long total = 0;
                foreach (ZipArchiveEntry en in zip.Entries)
                    total += en.Length;
                // The size is logged in whole MB by integer division, so archives under 1 MB show
                // 0 MB.
                if (logger != null) logger.Log("zip 解压开始: " + zipPath + " → " + destDir + "（" + zip.Entries.Count + " 项，" + (total / 1048576) + " MB）");

                long done = 0;
                long lastPct = -1;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // An entry with an empty Name is a directory entry; one that resolves outside
                    // the root is skipped silently, while an escaping file entry throws below.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // 目录条目：仅当落在 destDir 子树内才建（与下方文件条目同一道越界闸门）
                        string dirOut = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                        if (dirOut.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase))
                            ShellFs.EnsureDir(dirOut);
                        continue;
                    }
                    string outPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                    // This aborts the whole extraction; files already written by earlier entries
                    // stay on disk.
                    if (!outPath.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("更新包内含非法路径（越界条目）: " + entry.FullName);
                    string outDir = Path.GetDirectoryName(outPath);
                    // The EnsureDir result is ignored; if the folder could not be made, opening
                    // the FileStream below throws instead.
                    if (!string.IsNullOrEmpty(outDir)) ShellFs.EnsureDir(outDir);

                    // FileMode.Create overwrites an existing file at the same path.
                    using (Stream es = entry.Open())
                    using (FileStream os = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = es.Read(buf, 0, buf.Length)) > 0)
                        {
                            os.Write(buf, 0, n);
                            done += n;
                            if (onProgress != null)
                            {
                                // Example: with total 1,000,000 bytes, after the first 81,920-byte
                                // chunk pct is 8 and the callback fires; later chunks fire it only
                                // when the integer percentage changes.
                                long pct = total > 0 ? (done * 100 / total) : 0;
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    // Callback exceptions are swallowed so a failing progress
                                    // handler cannot abort extraction.
                                    try { onProgress(done, total); } catch { }
                                }
                            }
                        }
                    }
                }
                if (onProgress != null)
                {
                    // The final (total,total) call is made even when 100% was already reported,
                    // and with total 0 it is (0,0).
                    try { onProgress(total, total); } catch { }
                }
            }
            if (logger != null) logger.Ok("zip 解压完成");
        }

        // 列 zip 全部条目名（FullName 相对路径，文件与目录）。
        // 任何异常返空数组。
        public static string[] ListEntries(string zipPath)
        {
            try
            {
                // Any failure, including a missing or unreadable archive, yields an empty array,
                // which looks the same as an archive with no entries.
                using (var fs = new System.IO.FileStream(zipPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    string[] names = new string[zip.Entries.Count];
                    for (int i = 0; i < zip.Entries.Count; i++)
                        names[i] = zip.Entries[i].FullName;
                    return names;
                }
            }
            catch
            {
                return new string[0]; // 枚举失败
            }
        }
    }
}
