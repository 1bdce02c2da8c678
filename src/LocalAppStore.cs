/*
 * Persists the installed-version record as indented JSON and answers questions about it: whether
 * it points at an existing exe, whether that exe lies under the current app directory, and where
 * the exe ended up after extraction. Read and Write swallow I/O and parse errors, so a broken
 * record counts as not installed. Cleanup removes leftover subfolders of the legacy app directory.
 * The file also defines the download progress snapshot used for status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Launcher
{
    public static class LocalAppStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>读取已安装版本；
        /// 出现解析异常、文件损坏或路径无效时一律返回 null，视作未安装。</summary>
        public static InstalledApp Read()
        {
            try
            {
                if (!File.Exists(LauncherConfig.VersionFile))
                {
                    return null;
                }

                var text = File.ReadAllText(LauncherConfig.VersionFile);
                var app = JsonSerializer.Deserialize<InstalledApp>(text, JsonOptions);
                // A record without an exe path is treated the same as a missing file.
                return app == null || string.IsNullOrWhiteSpace(app.ExePath) ? null : app;
            }
            catch
            {
                return null;
            }
        }

        public static void Write(InstalledApp app)
        {
            try
            {
                var directory = Path.GetDirectoryName(LauncherConfig.VersionFile);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(LauncherConfig.VersionFile, JsonSerializer.Serialize(app, JsonOptions));
            }
            catch
            {
                // 写入失败不影响启动，下次启动仍能重新检测并解包。
            }
        }

        /// <summary>判断已安装版本是否真的可用：状态文件里的 exe 路径必须存在。</summary>
        public static bool IsUsable(InstalledApp app)
        {
            return app != null && !string.IsNullOrWhiteSpace(app.ExePath) && File.Exists(app.ExePath);
        }

        /// <summary>当前安装目录下定位应用 exe（优先最短路径，避免 plugins 产生干扰）。</summary>
        public static string FindExe(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return null;
            }

            // Searches every subfolder and takes the shortest full path, so a copy one level down
            // wins over one nested in a plugin folder. A scan error is not caught here and reaches
            // the caller's handler.
            return Directory.GetFiles(directory, LauncherConfig.AppExeName, SearchOption.AllDirectories)
                .OrderBy(path => path.Length)
                .FirstOrDefault();
        }

        /// <summary>判断 exe 是否位于启动器自己的应用目录里。</summary>
        public static bool IsInAppDirectory(InstalledApp app)
        {
            if (app == null || string.IsNullOrWhiteSpace(app.ExePath))
            {
                return false;
            }
            try
            {
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(LauncherConfig.AppDirectory));
                var exe = Path.GetFullPath(app.ExePath);
                // The appended separator keeps a sibling folder such as common2 from matching the
                // root common.
                return exe.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>清理旧版本遗留在本地应用数据里的应用子目录；它正是当前应用目录时不动。</summary>
        public static void Cleanup()
        {
            try
            {
                var legacyAppDirectory = LauncherConfig.LegacyAppDirectory;
                // Returning when the legacy folder is itself the resolved app directory keeps the
                // installed app from being deleted.
                if (!Directory.Exists(legacyAppDirectory) || string.Equals(legacyAppDirectory, LauncherConfig.AppDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Only subfolders are removed; files lying directly in the legacy folder stay.
                foreach (var directory in Directory.GetDirectories(legacyAppDirectory))
                {
                    try
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                    catch
                    {
                        // 删除失败时保留该目录。
                    }
                }
            }
            catch
            {
                // 清理失败不影响启动流程。
            }
        }
    }

    public readonly record struct DownloadProgress(long Received, long Total, double ElapsedSeconds)
    {
        /// <summary>
        /// Clamped to the range 0 to 1, and 0 when the total size is unknown.
        /// </summary>
        public double Percent => Total > 0 ? Math.Min(1d, (double)Received / Total) : 0;

        /// <summary>"12.5 MB / 56.0 MB，3.4 MB/s，剩余约 13 秒"</summary>
        public string ToText()
        {
            var recv = Received / 1024d / 1024d;
            var speed = ElapsedSeconds > 0 ? recv / ElapsedSeconds : 0;
            if (Total > 0)
            {
                var total = Total / 1024d / 1024d;
                // Example: 12.5 MB of 56.0 MB after 4 s gives 3.125 MB/s and ceil(43.5 / 3.125) =
                // 14 seconds left.
                var remaining = speed > 0 ? (int)Math.Ceiling((Total - Received) / 1024d / 1024d / speed) : 0;
                return $"{recv:F1} MB / {total:F1} MB，{speed:F1} MB/s，剩余约 {Math.Max(0, remaining)} 秒";
            }
            return $"已下载 {recv:F1} MB，{speed:F1} MB/s";
        }
    }
}
