using System;
using System.IO;

namespace CCLockEject
{
    /// <summary>
    /// Appends time-stamped lines to CCLockEject.log in the user's local application-data folder,
    /// only when enabled. The message given to the constructor is the first line.
    /// </summary>
    class LogWriter
    {
        private static readonly object padlock = new object();
        private static readonly string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CCLockEject", "CCLockEject.log");
        private readonly bool _enabled;

        public LogWriter(string message, bool enabled)
        {
            _enabled = enabled;
            LogWrite(message);
        }

        public void LogWrite(string message)
        {
            if (!_enabled)
            {
                return;
            }

            try
            {
                lock (padlock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // another instance may hold the file; a lost log line must not stop the caller
            }
        }
    }
}
