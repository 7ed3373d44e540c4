/*
 * Finds the agreement URL by trying three sources in order: the environment variable, the
 * agreement_url key in shell-config.json under the main app's user-data directory, and the payload
 * manifest. It takes the first value that is not blank after trimming. Resolve keeps the result in
 * two static fields, so the lookup runs once until Invalidate clears them. When no source yields a
 * value, the cached result is an empty string.
 */
using System;
using System.IO;

namespace Brabelio.Common
{
    public static class AgreementUrlProvider
    {
        public const string EnvKey = "BRABELIO_AGREEMENT_URL";
        public const string ShellConfigFile = "shell-config.json";
        public const string ShellConfigKey = "agreement_url";
        private static string _cached;
        private static bool _resolved;

        public static string Resolve()
        {
            // _resolved marks the cache as valid, not a null check on _cached. An empty result is
            // therefore cached too and is not looked up again until Invalidate runs.
            if (_resolved) return _cached ?? "";
            _cached = ResolveUncached() ?? "";
            _resolved = true;
            return _cached;
        }

        public static void Invalidate()
        {
            _cached = null;
            _resolved = false;
        }

        /// <summary>
        /// Each source sits in its own try, so a failure in one source falls through to the next.
        /// Such a failure can be an unreadable file, bad JSON or a missing manifest. A value made
        /// only of whitespace counts as absent.
        /// </summary>
        private static string ResolveUncached()
        {
            try
            {
                var env = Environment.GetEnvironmentVariable(EnvKey);
                if (!string.IsNullOrEmpty(env) && env.Trim().Length > 0) return env.Trim();
            }
            catch { }
            try
            {
                var path = ShellConfigPath();
                if (File.Exists(path))
                {
                    var obj = JsonUtil.ParseObject(File.ReadAllText(path, System.Text.Encoding.UTF8));
                    if (obj != null)
                    {
                        var v = JsonUtil.GetString(obj, ShellConfigKey, "");
                        if (!string.IsNullOrEmpty(v) && v.Trim().Length > 0) return v.Trim();
                    }
                }
            }
            catch { }
            try
            {
                var manifest = PayloadManifest.Load(PathRules.PayloadManifest());
                if (manifest != null && !string.IsNullOrEmpty(manifest.AgreementUrl) && manifest.AgreementUrl.Trim().Length > 0)
                    return manifest.AgreementUrl.Trim();
            }
            catch { }
            return "";
        }

        public static string ShellConfigPath()
        {
            return Path.Combine(PathRules.MainAppUserDataDir(), ShellConfigFile);
        }
    }
}
