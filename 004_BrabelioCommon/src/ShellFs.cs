/*
 * Static filesystem helpers for measuring, listing, deleting, sweeping and copying directory
 * trees, plus path, free-space and working-directory utilities. Each walker runs IsReparsePoint on
 * an entry before Directory.Exists, so junctions, symbolic links and mount points are handled as
 * single entries and are not descended into. Deletion goes file by file through RobustDeleteFile,
 * and a directory is removed only once it is empty. Failures from the filesystem calls are caught
 * and turned into false, zero, a message string or long.MaxValue instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brabelio.Common
{
    // 目录/文件操作的公共实现，全静态。
    // 【语义】全部「尽力而为，吞异常返回成功/失败」，绝不向上抛出——清不掉一个文件不让整件事崩。
    public static class ShellFs
    {
        // 路径是 reparse point（目录 junction / 符号链接 / 卷挂载点）？
        // 任何异常（属性取不到，如刚被删/无权限）一律返回 false。
        public static bool IsReparsePoint(string path)
        {
            try
            {
                // GetAttributes works on both files and directories, so one check covers directory
                // junctions and file symlinks alike.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch {
                return false;
            }
        }

        // 递归近似大小（进度条用）。**不跟 reparse 点**：跟随会穿到链接目标，造成无限或跨盘扇出。
        public static long DirSize(string dir)
        {
            long total = 0;
            string[] files, sub;
            try
            {
                // If the directory itself cannot be listed, its whole subtree counts as 0; a
                // single unreadable file below only drops its own length from the total.
                files = Directory.GetFiles(dir);
                sub = Directory.GetDirectories(dir);
            }
            catch { return 0; }
            foreach (string f in files)
            {
                try { total += new FileInfo(f).Length; }
                catch { }
            }
            foreach (string d in sub)
            {
                // Only subdirectory reparse points are skipped here; every file returned by
                // GetFiles is measured.
                if (IsReparsePoint(d)) continue; // 不跟 reparse 点
                total += DirSize(d);
            }
            return total;
        }

        // 收集目录下所有条目（文件全路径 + reparse 点本身），绝不递归进 reparse 点。
        public static List<string> ListFilesRecursive(string dir)
        {
            var result = new List<string>();
            WalkCollect(dir, result);
            return result;
        }

        /// <summary>
        /// Depth-first collector for ListFilesRecursive: plain directories are descended into but
        /// not added themselves, so an empty subfolder leaves no entry in the result.
        /// </summary>
        private static void WalkCollect(string dir, List<string> result)
        {
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch { return; } // 读不到 = 跳过

            foreach (string e in entries)
            {
                // The reparse test must come before Directory.Exists, which is also true for a
                // directory junction and would lead the walk into the link's target.
                if (IsReparsePoint(e))
                {
                    result.Add(e); // 只记录它，不递归、不跟穿目标
                }
                else if (Directory.Exists(e))
                {
                    WalkCollect(e, result); // 普通嵌套目录递归枚举
                }
                else
                {
                    result.Add(e);
                }
            }
        }

        // 单文件健壮删除：先直删；失败则去掉只读/隐藏/系统属性后再删。
        // 返 true=删掉/本就不在；false=真删不掉（调用方决定怎么报）。
        public static bool RobustDeleteFile(string path)
        {
            // File.Delete does not throw when the file is already missing, which is how that case
            // returns true on the first try.
            try { File.Delete(path); return true; }
            catch { }

            try
            {
                // Only those three bits are cleared and the rest are kept, e.g. ReadOnly|Archive
                // becomes Archive; if reading or setting the attributes or the second delete
                // throws, the file is reported as undeletable.
                FileAttributes attrs = File.GetAttributes(path);
                File.SetAttributes(path,
                    attrs & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System);
                File.Delete(path);
                return true;
            }
            catch { return false; }
        }

        // 删目录内容再删自身，不跟 reparse 点（junction/符号链接：只删链接本身不钻进去）。
        // 普通子目录递归删，文件用 RobustDeleteFile；失败一律吞掉。
        public static void RobustDeleteDir(string dir)
        {
            // A missing directory is a no-op; nothing is returned, so callers check
            // Directory.Exists afterwards to learn whether removal succeeded.
            if (!Directory.Exists(dir)) return;

            string[] entries;
            // If listing fails the loop is skipped, and the emptiness check at the end normally
            // fails too, leaving the directory untouched.
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch { entries = new string[0]; }

            foreach (string e in entries)
            {
                // Directory.Delete without recursion removes a directory link itself; for a file
                // symlink it throws and File.Delete is tried instead.
                if (IsReparsePoint(e))
                {
                    // reparse 点入口：只删链接本身不钻进去
                    try { Directory.Delete(e, false); }
                    catch { try { File.Delete(e); } catch { } }
                }
                else if (Directory.Exists(e))
                {
                    // 普通子目录：递归删（里面的文件同样走去属性重试）
                    RobustDeleteDir(e);
                }
                else
                {
                    // 文件：RobustDeleteFile 带去属性重试
                    RobustDeleteFile(e);
                }
            }

            // 自身：已清空才删
            try
            {
                // Listing again guards the removal: one locked leftover file keeps this directory,
                // and every ancestor being removed by the same recursion, in place without any
                // error.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir, false);
            }
            catch { }
        }

        // 删 dir 下被 isResidue 判为残留的条目，返删掉的个数。文件用 RobustDeleteFile，
        // reparse 点用 Directory.Delete(path,false) 只删链接本身。
        // keepNames 保名单：名单内的条目**绝不删**。
        public static int Sweep(string dir, Func<string, bool> isResidue, ICollection<string> keepNames)
        {
            if (!Directory.Exists(dir)) return 0;
            int removed = 0;
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch { return 0; }

            foreach (string e in entries)
            {
                // Matching is on the bare entry name, not the full path, and keepNames uses the
                // collection's own comparer.
                string n = Path.GetFileName(e);
                // The keep list is checked before isResidue, so a kept name survives even if the
                // predicate calls it residue; a null isResidue treats every other entry as
                // residue.
                if (keepNames != null && keepNames.Contains(n)) continue; // 名单内绝不删
                if (isResidue != null && !isResidue(n)) continue;
                if (IsReparsePoint(e))
                {
                    try { Directory.Delete(e, false); removed++; }
                    catch { try { File.Delete(e); removed++; } catch { } }
                }
                else if (Directory.Exists(e))
                {
                    // 普通子目录：递归删
                    try { Directory.Delete(e, true); removed++; } catch { }
                }
                else if (RobustDeleteFile(e))
                {
                    removed++;
                }
            }
            // The count covers top-level entries only: a subdirectory removed with all its
            // contents adds 1, and one whose recursive delete throws adds nothing even if part of
            // it is already gone.
            return removed;
        }

        // 递归拷目录：
        // 普通子目录 → 递归拷一层。
        // 文件或 reparse 点 → **不递归、不跟穿**，只用 File.Copy（覆盖）复制自身。
        // returns null = 全部拷成功；否则返第一条失败原因（其余条目照常尽力继续）。
        public static string CopyDirRecursive(string src, string dst)
        {
            return CopyDirRecursive(src, dst, null);
        }

        // 带跳过目录版本：与上一重载相同，唯一差别 = 与 skipDir 同路径的条目跳过不拷。
        // skipDir = null 时完全等同上一重载。
        public static string CopyDirRecursive(string src, string dst, string skipDir)
        {
            // Only the first failure message is kept; later entries are still attempted and their
            // failures silently dropped.
            string firstFail = null;
            // Failing to create dst or to list src ends this level at once and returns that
            // message, which a parent call records as its firstFail if none came earlier.
            try { Directory.CreateDirectory(dst); }
            catch (Exception ex) { return "建目录失败 " + dst + ": " + ex.Message; }

            string[] entries;
            try { entries = Directory.GetFileSystemEntries(src); }
            catch (Exception ex2) { return "读目录失败 " + src + ": " + ex2.Message; }

            foreach (string e in entries)
            {
                // 同路径 = 被排除的目录 → 跳过不拷
                if (skipDir != null && IsSamePath(e, skipDir)) continue;

                string name = Path.GetFileName(e);
                string t = Path.Combine(dst, name);

                // A directory that is a reparse point fails the second test and takes the
                // File.Copy branch, so its target is never walked; any exception there becomes a
                // failure message.
                if (Directory.Exists(e) && !IsReparsePoint(e))
                {
                    // 普通子目录：真递归 copy
                    string sub = CopyDirRecursive(e, t, skipDir);
                    // skipDir is handed down to every nested call, so the excluded path is skipped
                    // at any depth, not just directly under src.
                    if (sub != null && firstFail == null) firstFail = sub;
                }
                else
                {
                    // 文件或任何 reparse 点：只复制自身，不跟穿。
                    try { File.Copy(e, t, true); }
                    catch (Exception ex) { if (firstFail == null) firstFail = "复制 " + e + " 失败: " + ex.Message; }
                }
            }
            return firstFail; // null = 全拷成功（跳过的不算失败）
        }

        // 同路径判（大小写不敏感 + 尾斜杠归一）；空路径或取不到全路径返 false。
        public static bool IsSamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // Trailing separators are removed before resolving, so C:\Data\ and c:\data
                // compare equal.
                string na = a.TrimEnd('\\', '/');
                string nb = b.TrimEnd('\\', '/');
                return string.Equals(Path.GetFullPath(na), Path.GetFullPath(nb),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 目标盘可用字节数（复制前空间判用）。
        // 盘无效/未就绪/取不到 返 long.MaxValue（调用方等同跳过空间判）。
        public static long GetFreeBytes(string path)
        {
            try
            {
                // Returning long.MaxValue whenever the drive is unknown makes a needed-bytes <=
                // free-bytes comparison always pass, so the space check is skipped rather than
                // blocking a copy.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root)) return long.MaxValue; // 取不到盘 = 跳过
                var di = new DriveInfo(root);
                if (!di.IsReady) return long.MaxValue; // 未 ready（可拔盘/CD）= 跳过
                return di.AvailableFreeSpace;
            }
            catch { return long.MaxValue; } // 远程路径/取不到 = 跳过
        }

        // 把当前工作目录挪到 %TEMP%，释放本进程对原目录的占用。
        public static bool MoveCurrentDirectoryToTemp()
        {
            // Windows keeps the process working directory open, which blocks deleting or renaming
            // it; pointing it at the temp folder releases that hold.
            try { Environment.CurrentDirectory = Path.GetTempPath(); return true; }
            catch { return false; }
        }

        // 确保目录存在（不抛）
        public static bool EnsureDir(string dir)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists and also creates
                // any missing parents.
                Directory.CreateDirectory(dir);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 目录不存在/无条目均视为「空」，I/O 异常视为非空（不会误删）
        public static bool IsDirEmpty(string dir)
        {
            try
            {
                // Returning false on an exception keeps callers that only delete empty directories
                // from acting on one they could not read.
                if (!Directory.Exists(dir)) return true;
                return Directory.GetFileSystemEntries(dir).Length == 0;
            }
            catch { return false; }
        }
    }
}
