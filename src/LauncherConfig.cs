/*
 * Central settings for the launcher: fixed constants plus paths that are computed again on each
 * access. The app install directory is the exception: it is chosen once per process by probing for
 * write access. It prefers a folder beside the launcher and falls back to the legacy folder under
 * local application data.
 */
using System;
using System.IO;

namespace Launcher
{
    public static class LauncherConfig
    {
        /// <summary>远程服务地址，设置环境变量 LAUNCHER_BASE_URL 时以它为准</summary>
        public static string BaseUrl => Environment.GetEnvironmentVariable("LAUNCHER_BASE_URL") ?? "https://api.campus-portal.example";

        /// <summary>OAuth2 客户端标识</summary>
        public const string ClientId = "your-client-id";

        /// <summary>OAuth2 客户端密钥</summary>
        public const string ClientSecret = "your-client-secret";

        /// <summary>系统配置中保存更新信息的 key</summary>
        public const string UpdateConfigKey = "windows.client.update";

        /// <summary>启动失败时的兜底下载地址</summary>
        public const string WebsiteUrl = "https://www.campus-portal.example";

        /// <summary>应用可执行文件名</summary>
        public const string AppExeName = "Application.exe";

        /// <summary>应用程序所在的子文件夹名称</summary>
        public const string AppFolderName = "common";

        /// <summary>所有网络请求的超时时间，单位：秒</summary>
        public const int TimeoutSeconds = 30;

        /// <summary>启动器数据的根目录（本地应用数据）</summary>
        public static string RootDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CampusPortal");

        /// <summary>启动器所在目录</summary>
        public static string ProgramDirectory =>
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// Lazy resolves the directory on first access only, so the write probe runs once and every
        /// later read returns the same path.
        /// </summary>
        private static readonly Lazy<string> _appDirectory = new(ResolveAppDirectory);

        /// <summary>应用程序目录：启动器同级的 common 文件夹</summary>
        public static string AppDirectory => _appDirectory.Value;

        /// <summary>压缩包下载缓存目录</summary>
        public static string PackageDirectory => Path.Combine(RootDirectory, "packages");

        /// <summary>旧版本遗留在本地应用数据里的应用目录。</summary>
        public static string LegacyAppDirectory => Path.Combine(RootDirectory, "app");

        /// <summary>安装状态文件</summary>
        public static string VersionFile => Path.Combine(RootDirectory, "version.json");

        /// <summary>
        /// Tries the folder next to the launcher first, then the legacy data folder. If the
        /// launcher's own folder rejects writes, for example, the legacy path is returned, and the
        /// same string is later compared in LocalAppStore.Cleanup.
        /// </summary>
        private static string ResolveAppDirectory()
        {
            var preferred = Path.Combine(ProgramDirectory, AppFolderName);
            if (IsWritable(preferred))
            {
                return preferred;
            }

            var legacy = LegacyAppDirectory;
            if (IsWritable(legacy))
            {
                return legacy;
            }

            // 都不可写时仍然使用启动器目录，下载解包时会得到明确的权限错误。
            return preferred;
        }

        /// <summary>
        /// Checks write access by creating the directory, then writing and deleting a probe file;
        /// any exception gives false. The directory stays created whatever the result.
        /// </summary>
        private static bool IsWritable(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var probe = Path.Combine(directory, ".write-test.tmp");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
