/*
 * Runs the driver tools bundled under the install directory's resources\cpp\sdk-c\source tree,
 * first their install commands and then, in Uninstall, their removal commands. Each step checks
 * that its tool exists, runs it through ProcessRunner.RunOk with a time limit and logs the result.
 * The next step runs whatever happened before. Install returns how many of its three steps
 * succeeded, from 0 to 3.
 */
using System.IO;

namespace Brabelio.Common
{
    /// <summary>驱动预装：调用装机包自带 cpp 目录内的工具，容错不阻断装/更/卸。</summary>
    public static class DriverInstaller
    {
        /// <summary>
        /// Each tool run may take up to 120000 ms, which is two minutes.
        /// </summary>
        private const int StepTimeoutMs = 120000;

        /// <summary>cpp 核心根目录：{installDir}\resources\cpp\sdk-c\source</summary>
        public static string CppRoot(string installDir)
        {
            return Path.Combine(installDir, "resources", "cpp", "sdk-c", "source");
        }

        /// <summary>
        /// Returns the first devcon.exe under mode3\win10\&lt;arch&gt;, trying the folder for the
        /// OS architecture first. Arm64 maps to arm64, X64 to 64bit, and anything else to 32bit. It
        /// returns null when none exists. The fallback list repeats the first folder, which costs
        /// only one extra existence check.
        /// </summary>
        private static string FindDevcon(string cppRoot)
        {
            // 本机架构的目录优先，其余按原顺序兜底
            var os = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
            string own = os == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : os == System.Runtime.InteropServices.Architecture.X64 ? "64bit" : "32bit";
            foreach (string arch in new string[] { own, "64bit", "arm64", "32bit" })
            {
                string p = Path.Combine(cppRoot, "mode3", "win10", arch, "devcon.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>装/更后预装 LSP、TAP、Npcap。返回成功项数（供调用方记日志）。</summary>
        public static int Install(string installDir, FileLogger log)
        {
            int ok = 0;
            // An empty installDir or a missing cpp root returns 0 without running any tool.
            if (string.IsNullOrEmpty(installDir)) return ok;
            string cppRoot = CppRoot(installDir);
            if (!Directory.Exists(cppRoot))
            {
                if (log != null) log.Warn("未找到 C++ 核心目录，跳过驱动预装: " + cppRoot);
                return ok;
            }

            // 1) LSP（先装）
            string lsp = Path.Combine(cppRoot, "lsp", "AcSetup.exe");
            if (File.Exists(lsp))
            {
                if (ProcessRunner.RunOk(lsp, new string[0], StepTimeoutMs))
                {
                    ok++;
                    if (log != null) log.Ok("LSP 已安装（lsp/AcSetup.exe）");
                }
                else if (log != null) log.Warn("LSP 安装未成功（不阻断，C++ 运行时将兜底重试）");
            }
            else if (log != null) log.Warn("未找到 lsp/AcSetup.exe，跳过 LSP 安装");

            // 2) TAP（再装）
            string devcon = FindDevcon(cppRoot);
            if (devcon != null)
            {
                // The .inf is taken from the same folder as the chosen devcon.exe, so both always
                // come from the same architecture folder.
                string inf = Path.Combine(Path.GetDirectoryName(devcon), "OemVista.inf");
                if (File.Exists(inf))
                {
                    // devcon install takes the .inf path followed by the hardware ID tap0901 to
                    // install the adapter.
                    if (ProcessRunner.RunOk(devcon, new string[] { "install", inf, "tap0901" }, StepTimeoutMs))
                    {
                        ok++;
                        if (log != null) log.Ok("TAP 虚拟网卡已安装（devcon install tap0901）");
                    }
                    else if (log != null) log.Warn("TAP 虚拟网卡安装未成功（不阻断，C++ 运行时将兜底重试）");
                }
                else if (log != null) log.Warn("未找到 OemVista.inf，跳过 TAP 网卡安装");
            }
            else if (log != null) log.Warn("未找到 mode3 下 devcon.exe，跳过 TAP 网卡安装");

            // 3) Npcap
            string npf = Path.Combine(cppRoot, "pcap", "driver", "win10", "NPFInstall.exe");
            if (File.Exists(npf))
            {
                if (ProcessRunner.RunOk(npf, new string[] { "/silent", "/npf_only" }, StepTimeoutMs))
                {
                    ok++;
                    if (log != null) log.Ok("Npcap NPF 驱动已安装（NPFInstall /silent /npf_only）");
                }
                else if (log != null) log.Warn("Npcap NPF 驱动安装未成功（不阻断，C++ 运行时将兜底重试）");
            }
            else if (log != null) log.Warn("未找到 pcap/driver/win10/NPFInstall.exe，跳过 Npcap 安装");

            if (log != null) log.Log("驱动预装结束（成功 " + ok + " 项；WinDivert 由 C++ 运行时自装）");
            return ok;
        }

        /// <summary>卸/更前清理 TAP 与 Npcap 回环网卡（LSP 无独立卸载入口，随程序目录移除而失效）。任何步骤失败不影响后续卸载。</summary>
        public static void Uninstall(string installDir, FileLogger log)
        {
            // Returns nothing. Unlike Install, a missing tool here is skipped without writing any
            // log line.
            if (string.IsNullOrEmpty(installDir)) return;
            string cppRoot = CppRoot(installDir);
            if (!Directory.Exists(cppRoot))
            {
                if (log != null) log.Log("C++ 核心目录已不存在，跳过驱动清理");
                return;
            }

            // 1) 移除 TAP 虚拟网卡
            string devcon = FindDevcon(cppRoot);
            if (devcon != null)
            {
                // remove is given only the hardware ID, so devcon removes every device matching
                // tap0901.
                if (ProcessRunner.RunOk(devcon, new string[] { "remove", "tap0901" }, StepTimeoutMs))
                {
                    if (log != null) log.Ok("TAP 虚拟网卡已移除（devcon remove tap0901）");
                }
                else if (log != null) log.Warn("TAP 虚拟网卡移除未成功（忽略，不影响卸载）");
            }

            // 2) Npcap 回环适配器清理
            string npf = Path.Combine(cppRoot, "pcap", "driver", "win10", "NPFInstall.exe");
            if (File.Exists(npf))
            {
                if (ProcessRunner.RunOk(npf, new string[] { "-ul" }, StepTimeoutMs))
                {
                    if (log != null) log.Ok("Npcap 回环适配器已清理（NPFInstall -ul）");
                }
                else if (log != null) log.Warn("Npcap 回环适配器清理未成功（忽略，不影响卸载）");
            }

            if (log != null) log.Log("驱动清理结束（LSP 随程序目录移除而失效，无独立卸载入口）");
        }
    }
}
