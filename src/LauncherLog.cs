/*
 * Appends timestamped lines to a log file under the launcher's data root. Writers in this process
 * are serialized with a lock, and any failure while writing is swallowed so logging does not
 * interrupt the caller.
 */
using System;
using System.IO;

namespace Launcher
{
    public static class LauncherLog
    {
        private static readonly object Sync = new();
        /// <summary>
        /// One MiB (1048576 bytes). Once the file is larger than this, the next write deletes it
        /// and starts a new log.
        /// </summary>
        private const long MaxFileSize = 1024 * 1024;

        public static string FilePath => Path.Combine(LauncherConfig.RootDirectory, "launcher.log");

        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(LauncherConfig.RootDirectory);
                lock (Sync)
                {
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxFileSize)
                    {
                        info.Delete();
                    }
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 日志失败不影响启动流程。
            }
        }

        public static void Write(string title, Exception exception)
        {
            if (exception == null)
            {
                Write(title);
                return;
            }

            // Only the exception's type name and message are written, plus one level of inner
            // exception; no stack trace is recorded.
            Write($"{title}：{exception.GetType().Name} {exception.Message}");
            if (exception.InnerException != null)
            {
                Write("  内部异常：" + exception.InnerException.GetType().Name + " " + exception.InnerException.Message);
            }
        }
    }
}
