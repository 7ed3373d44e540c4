/*
 * Drives the uninstall service through whole jobs in the environment TestEnv provides. One test
 * installs from a freshly built payload and then uninstalls with user data removal, checking every
 * trace is gone. Another uninstalls with no registry entry. A third ends running product processes
 * on behalf of both the installer and the uninstaller.
 */
using System.IO;
using Brabelio.Common;
using Brabelio.Setup;
using Brabelio.Uninstall;
using Xunit;

namespace Brabelio.Tests
{
    public class UninstallJobTests : TestEnv
    {
        [Fact]
        public void Uninstall_RemovesFolderRegistryTaskAndUserData()
        {
            // The payload has to sit in the cache folder before SetupService.Run, which installs
            // from it.
            BuildSetupPayload(EmbeddedPayload.CachePayloadDir(), "1.2.3");
            string dir = Path.Combine(Root, "brabelio");
            string err = null;
            new SetupService(Log).Run(new InstallOptions { InstallDir = dir, AutoStart = true }, null, null, e => err = e);
            Assert.Null(err);
            var svc = new UninstallService(Log);
            InstallInfo info = svc.ReadInfo();
            Assert.Equal(dir, info.InstallDir);
            Assert.Equal("cn", info.Lang);

            bool done = false;
            int last = -1;
            // The progress callback keeps only the latest value, so the assertion below checks
            // that the final report is 100.
            svc.Run(new UninstallOptions { RemoveUserData = true }, svc.GuessMainExeName(info), p => last = p, () => done = true, e => err = e);
            Assert.Null(err);
            Assert.True(done);
            Assert.Equal(100, last);
            Assert.False(Directory.Exists(dir));
            Assert.Null(svc.ReadInfo());
            Assert.False(ScheduledTask.Exists());
            Assert.False(Directory.Exists(PathRules.MainAppUserDataDir()));
        }

        [Fact]
        public void Uninstall_WithoutRegistryEntry_ReportsNotInstalled()
        {
            string err = null;
            bool done = false;
            new UninstallService(Log).Run(new UninstallOptions(), "brabelio.exe", null, () => done = true, e => err = e);
            // The error is the localized "notInstalled" text, and the completion callback must not
            // fire.
            Assert.Equal(Brabelio.Uninstall.Lang.T("notInstalled"), err);
            Assert.False(done);
        }

        [Fact]
        public void CloseRunningProductPrograms_EndsThemForSetupAndUninstaller()
        {
            var main = StartFakeImage("brabelio.exe");
            var updater = StartFakeImage(Constants.UpdaterExeName);
            Assert.True(ProcessUtil.IsImageRunning("brabelio.exe"));
            Assert.True(new SetupService(Log).CloseRunningSetupApps());
            // HasExited is read right after the call returns, so the test expects the processes to
            // have ended by then.
            Assert.True(main.HasExited && updater.HasExited);

            var setup = StartFakeImage(Constants.SetupExeName);
            Assert.True(new UninstallService(Log).CloseRunningSetupApps("brabelio.exe"));
            Assert.True(setup.HasExited);
            // A second call with nothing left to close still has to report success.
            Assert.True(new UninstallService(Log).CloseRunningSetupApps("brabelio.exe"));
        }
    }
}
