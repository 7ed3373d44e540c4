/*
 * Runs the installer service against the test environment. The tests cover releasing embedded
 * content, and a full install that writes files, the uninstall registry entry, the scheduled task
 * and the language. They also cover refusal of bad folders, cleanup after failed installs,
 * detection of an existing install, the agreement link's source order and the remembered installer
 * language. xUnit runs the constructor before each test: it sets the language to cn and builds a
 * version 1.2.3 payload in the cache folder.
 */
using System;
using System.IO;
using Brabelio.Common;
using Brabelio.Setup;
using Microsoft.Win32;
using Xunit;

namespace Brabelio.Tests
{
    public class SetupJobTests : TestEnv
    {
        public SetupJobTests()
        {
            Lang.Set("cn");
            BuildSetupPayload(EmbeddedPayload.CachePayloadDir(), "1.2.3");
        }

        /// <summary>
        /// Wraps SetupService.Run with autostart on; the success callback sets done and the error
        /// callback's text is returned, so null with done true means success.
        /// </summary>
        string Install(string dir, string lang, out bool done)
        {
            string err = null;
            bool ok = false;
            new SetupService(Log).Run(new InstallOptions { InstallDir = dir, AutoStart = true, Lang = lang }, null, () => ok = true, e => err = e);
            done = ok;
            return err;
        }

        [Fact]
        public void Start_ReleasesEmbeddedArtworkAndPayloadWhereTheSetupLooks()
        {
            string output;
            int pid;
            // Runs the test exe as a child with --setup-start and expects exit code 0; the printed
            // @assets and @release lines report what the child did.
            Assert.Equal(0, UpdaterHost.RunChild(Path.Combine(FindUp("payload-setup"), "Brabelio.Tests.exe"), "--setup-start", out output, out pid));
            Assert.Contains("@assets -1", output);
            Assert.Contains("@release True", output);
            Assert.Equal("artwork", File.ReadAllText(Path.Combine(EmbeddedPayload.CacheAppAssetsDir(), "bg.png")).Trim());
            Assert.Equal("test app archive", File.ReadAllText(PathRules.PayloadArchive()).Trim());
            // The manifest now reads 9.9.9, not the constructor's 1.2.3, so the service sees the
            // payload the child released.
            Assert.Equal("9.9.9", new SetupService(Log).ReadManifest().Version);
            Assert.True(new SetupService(Log).IsPayloadReady());
        }

        [Fact]
        public void Install_PlacesPayloadRegistryEntryTaskAndLanguage()
        {
            string dir = Path.Combine(Root, "Program Files", "brabelio");
            bool done;
            Assert.Null(Install(dir, "tw", out done));
            Assert.True(done);
            Assert.Equal("main 1.2.3", File.ReadAllText(Path.Combine(dir, "brabelio.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "resources", "app.dat")));
            // The uninstall entry is read through the 64-bit registry view of the local machine
            // hive.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = baseKey.OpenSubKey(RegistryStore.UninstallKeyPath(Constants.DefaultAppId)))
            {
                Assert.Equal("1.2.3", k.GetValue("DisplayVersion"));
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                Assert.Equal("tw", k.GetValue("InstallerLang"));
                Assert.Equal("\"" + Path.Combine(dir, Constants.UninstallExeName) + "\"", k.GetValue("UninstallString"));
            }
            Assert.True(ScheduledTask.Exists());
            Assert.Equal("tw", KvStore.GetMainAppLang());
        }

        [Fact]
        public void InstallDirCheck_RefusesBadFolders_AndFailedInstallRollsBackOnlyAnEmptyFolder()
        {
            var svc = new SetupService(Log);
            string sys = Dir("Windows");
            Environment.SetEnvironmentVariable("SystemRoot", sys);
            // With SystemRoot pointed at a test folder, that folder counts as the system
            // directory; a < in a path is refused as a bad character.
            Assert.Equal("sysdir", svc.ValidateInstallDir(sys).Reason);
            Assert.Equal("badchar", svc.ValidateInstallDir(Path.Combine(Root, "a<b")).Reason);
            string used = Dir("used");
            Write(Path.Combine(used, "mine.txt"), "keep");
            var chk = svc.ValidateInstallDir(used);
            // A folder holding other files passes but is flagged non-empty and not an overwrite.
            Assert.True(chk.Ok && chk.NonEmpty && !chk.Overwrite);

            Lang.Set("tw");
            bool done;
            // The refusal text comes in the current language, here tw, and success is never
            // reported.
            Assert.Equal("安裝路徑不能位於系統目錄內，請更換其它資料夾。", Install(sys, "tw", out done));
            Assert.False(done);
            Environment.SetEnvironmentVariable("SystemRoot", null);

            // A damaged archive fails extraction after the folder was created.
            File.WriteAllText(PathRules.PayloadArchive(), "not a 7z archive");
            string fresh = Path.Combine(Root, "fresh");
            Assert.Contains("7za", Install(fresh, "cn", out done));
            // The folder the failed install created is removed, and no scheduled task is left.
            Assert.False(Directory.Exists(fresh));
            Assert.False(ScheduledTask.Exists());
            // With the product installed elsewhere, the failed install leaves that install's entry and task.
            string other = Dir("other");
            Assert.True(RegistryStore.WriteUninstallRegistry(other, svc.ReadManifest(), 2048, "cn") && ScheduledTask.CreateAutoLaunch(Path.Combine(other, "brabelio.exe")));
            Assert.NotNull(Install(fresh, "cn", out done));
            Assert.Equal(other, svc.DetectExisting().InstallDir);
            Assert.True(ScheduledTask.Exists());
            Assert.NotNull(Install(used, "cn", out done));
            // A failed install into a folder that already held files keeps those files.
            Assert.Equal("keep", File.ReadAllText(Path.Combine(used, "mine.txt")));
        }

        [Fact]
        public void ExistingInstall_IsDetected_AndSameFolderMeansOverwrite()
        {
            var svc = new SetupService(Log);
            Assert.Null(svc.DetectExisting());
            string dir = Dir("installed");
            Assert.True(RegistryStore.WriteUninstallRegistry(dir, svc.ReadManifest(), 2048, "tw"));
            InstallInfo info = svc.DetectExisting();
            Assert.Equal("1.2.3", info.Version);
            Assert.Equal(dir, info.InstallDir);
            // Picking the detected folder again counts as overwriting that install.
            Assert.True(svc.ValidateInstallDir(dir).Overwrite);
        }

        [Fact]
        public void AgreementUrl_PrefersEnvThenShellConfigThenManifest()
        {
            try
            {
                // Invalidate clears the cached result before each Resolve, so each new source is
                // seen; the order checked is environment, then shell config, then manifest.
                AgreementUrlProvider.Invalidate();
                Assert.Equal("https://manifest/agreement", AgreementUrlProvider.Resolve());
                Write(AgreementUrlProvider.ShellConfigPath(), "{\"agreement_url\":\" https://shell/agreement \"}");
                AgreementUrlProvider.Invalidate();
                // Spaces around the shell config value are trimmed.
                Assert.Equal("https://shell/agreement", AgreementUrlProvider.Resolve());
                Environment.SetEnvironmentVariable(AgreementUrlProvider.EnvKey, "https://env/agreement");
                AgreementUrlProvider.Invalidate();
                Assert.Equal("https://env/agreement", AgreementUrlProvider.Resolve());
            }
            finally
            {
                // Variable and cache are reset even on failure, so later tests resolve from the
                // manifest again.
                Environment.SetEnvironmentVariable(AgreementUrlProvider.EnvKey, null);
                AgreementUrlProvider.Invalidate();
            }
        }

        [Fact]
        public void Language_IsRememberedAcrossRuns()
        {
            Assert.Equal("cn", Lang.Load());
            Lang.SetAndPersist("tw");
            Lang.Set("cn");
            Assert.Equal("tw", Lang.Load());
            Assert.True(File.Exists(Path.Combine(PathRules.MainAppUserDataDir(), "installer-lang")));
            // An unknown code such as xx does not stick, and Load gives cn.
            Lang.SetAndPersist("xx");
            Assert.Equal("cn", Lang.Load());
        }
    }
}
