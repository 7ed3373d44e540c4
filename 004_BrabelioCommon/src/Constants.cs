/*
 * Holds the shared names, file names, timings, disk factors, progress ranges and error codes as
 * constants, so every user of this namespace refers to the same values. For example, ChainLog
 * builds its path from UpdaterLogFile, and Downloader takes its retry count, delays, HTTP timeout
 * and redirect limit from here.
 */
namespace Brabelio.Common
{
    public static class Constants
    {
        public const string ProductName = "归豆加速器";
        public const string ShortName = "brabelio";
        public const string DefaultAppId = "com.brabelio.accelerator";
        public const string InstallDirName = "brabelio";
        public const string MainAppExeNameFallback = "brabelio.exe";
        public const string MainAppUserDataName = "brabelio";
        public const string SetupExeName = "brabelio_setup.exe";
        public const string UpdaterExeName = "brabelio_updater.exe";
        public const string UninstallExeName = "brabelio_uninstall.exe";

        public const string TaskFile = "update-task.json";
        public const string ReadyFile = ".apply-ready";
        public const string JournalFile = "journal.json";
        public const string FailedFile = "update-failed.json";
        public const string UpdaterLogFile = "update-chain.log";
        public const string LogsDirName = "logs";

        public const string StagingDirName = "update-staging";
        public const string LegacyStagingDirName = ".update-staging";
        /// <summary>
        /// Each download name has a matching .part name. This fits Downloader, which writes into a
        /// part path and moves it to the final path only after the transfer and the md5 check
        /// succeed.
        /// </summary>
        public const string NewExeName = ".new.exe";
        public const string OldDirPrefix = ".old";
        public const string DownloadZipName = "download.zip";
        public const string DownloadPartName = "download.zip.part";
        public const string Download7zName = "download.7z";
        public const string Download7zPartName = "download.7z.part";
        public const string DownloadDiffName = "download-diff.zip";
        public const string DownloadDiffPartName = "download-diff.zip.part";
        public const string DiffUnpackDirPrefix = "diff";
        public const string DiffInfoFile = "diff.json";
        public const string CriticalFile = "critical.json";
        public const string DiffFilesSubDir = "files";

        public const string PayloadReadyFile = ".payload_ready";
        public const string PayloadManifestFile = "payload-manifest.json";
        public const string PayloadArchiveName = "app.7z";
        public const string SevenZipExeName = "7za.exe";
        public const string PayloadDirName = "payload";

        public const string SetupCacheDirName = "brabelio_setup_cache";
        public const string SetupCacheAppDirName = "app";
        public const string UninstallRegSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string AutoLaunchTaskName = "brabelio_auto_launch";
        public const string InstallerLangValueName = "InstallerLang";

        /// <summary>
        /// All wait values are in milliseconds. A timeout divided by its poll interval gives the
        /// number of checks: 60000 / 250 = 240 payload polls, 60000 / 500 = 120 parent polls, and
        /// 10000 / 300 gives about 33 ready polls.
        /// </summary>
        public const int PayloadWaitTimeoutMs = 60000;
        public const int PayloadPollIntervalMs = 250;
        public const int ParentWaitTimeoutMs = 60000;
        public const int ParentPollIntervalMs = 500;
        public const int HandleGraceMs = 1500;
        public const int ReadyTimeoutMs = 10000;
        public const int ReadyPollIntervalMs = 300;
        public const int RetryIntervalMs = 250;
        public const int RetryMax = 20;
        public const int DoneLingerMs = 2000;
        public const int FailedWaitTimeoutMs = 60000;

        /// <summary>
        /// Downloader gives each request and each stream read or write 30 s. It makes at most 3
        /// attempts with 2 s between them. The redirect loop runs from 0 to MaxRedirects, so it
        /// sends up to 4 requests.
        /// </summary>
        public const int HttpTimeoutMs = 30000;
        public const int DownloadRetryMax = 3;
        public const int DownloadRetryDelayMs = 2000;
        public const int MaxRedirects = 3;

        public const double DownloadDiskFactor = 2.2;
        public const double ExtractDiskFactor = 2.5;
        public const double CrossVolumeFactor = 1.2;

        /// <summary>
        /// Overall progress percentages for a full update. The ranges leave gaps between stages: 60
        /// to 62, 75 to 80 and 98 to 100.
        /// </summary>
        public const int ProgressDownloadMax = 60;
        public const int ProgressExtractStart = 62;
        public const int ProgressExtractEnd = 75;
        public const int ProgressReplaceStart = 80;
        public const int ProgressReplaceEnd = 98;

        /// <summary>
        /// Diff updates use their own ranges: download 0 to 50, extract 50 to 62 and assemble 62 to
        /// 75. Each stage starts exactly where the previous one ends, with no gaps.
        /// </summary>
        public const int ProgressDiffDownloadMax = 50;
        public const int ProgressDiffExtractStart = 50;
        public const int ProgressDiffExtractEnd = 62;
        public const int ProgressDiffAssembleStart = 62;
        public const int ProgressDiffAssembleEnd = 75;

        public const int ErrApplyFailed = 200405;
        public const int ErrApplyBusy = 200408;

        /// <summary>
        /// Groups the executable names besides the main app's, including the .new.exe name.
        /// </summary>
        public static readonly string[] AuxExeNames = new string[]
        {
            UpdaterExeName,
            UninstallExeName,
            NewExeName
        };
    }
}
