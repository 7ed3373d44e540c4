/*
 * Appends timestamped lines to a UTF-8 log file and can also echo each message to the console. A
 * byte-order mark is written only at the start of a new or empty file. Ok, Warn and Error only put
 * a marker in front of the message before calling Log.
 */
using System;
using System.IO;
using System.Text;

namespace Brabelio.Common
{
    /// <summary>
    /// 文件 + 可选控制台日志器（UTF-8 BOM）。
    /// </summary>
    public sealed class FileLogger
    {
        private readonly string _filePath;
        private readonly bool _echoConsole;
        private readonly string _prefix;
        private bool _bomWritten;
        private readonly object _gate = new object();

        /// <summary>
        /// The constructor creates the directory and decides from the file's current length whether
        /// a BOM is still needed. If that check throws, _bomWritten is set, so a BOM is never
        /// written into the middle of an existing file.
        /// </summary>
        public FileLogger(string filePath, bool echoConsole, string prefix = "")
        {
            _filePath = filePath;
            _echoConsole = echoConsole;
            _prefix = prefix ?? "";
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                _bomWritten = File.Exists(_filePath) && new FileInfo(_filePath).Length > 0;
            }
            catch { _bomWritten = true; }
        }

        public string FilePath { get { return _filePath; } }

        public void Log(string message)
        {
            // The line is built before taking the lock, with the timestamp and prefix. The console
            // copy leaves out the timestamp.
            string line = "[" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "] " + _prefix + message + "\n";
            if (_echoConsole) Console.WriteLine(_prefix + message);
            // The lock serialises writes within this instance. The file is reopened for each line
            // with FileShare.ReadWrite, so other handles can keep it open. Any write error is
            // swallowed, so logging never throws.
            lock (_gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_filePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The encoder has no preamble because the BOM is written by hand only once.
                    var enc = new UTF8Encoding(false);
                    using (var fs = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        if (!_bomWritten)
                        {
                            byte[] bom = new byte[] { 0xEF, 0xBB, 0xBF };
                            fs.Write(bom, 0, bom.Length);
                            _bomWritten = true;
                        }
                        byte[] data = enc.GetBytes(line);
                        fs.Write(data, 0, data.Length);
                    }
                }
                catch { }
            }
        }

        public void Ok(string message) { Log("✓ " + message); }
        public void Warn(string message) { Log("⚠ " + message); }
        public void Error(string message) { Log("✗ " + message); }
    }
}
