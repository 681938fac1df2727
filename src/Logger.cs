using System;
using System.IO;

namespace NortaTo
{
    public static class Logger
    {
        static readonly string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTo", "error.log");
        static readonly object fileLock = new object();

        /// <summary>
        /// Appends the error to the log file. A log that cannot be written is passed over, so
        /// logging never adds a failure of its own.
        /// </summary>
        public static void WriteLog(Exception ex)
        {
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
