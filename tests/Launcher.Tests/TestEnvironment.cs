/*
 * Process-wide setup shared by every test in the assembly, plus helpers for folders, zip files and
 * an in-process update server. The module initializer runs before any test class is used, so the
 * base-directory override and data home are in place before LauncherConfig first resolves
 * AppDirectory. Parallel runs are disabled because tests change environment variables such as
 * XDG_DATA_HOME and LAUNCHER_BASE_URL and share the folders under them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// 测试进程共用的环境：本地应用数据指向临时目录（Linux 上为 XDG_DATA_HOME），从不碰用户自己的目录；
    /// 启动器目录旁的 common 被同名文件占住，应用目录因此回落到旧版目录，正是 LocalAppStore.Cleanup 要避开的情形。
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Created during the initializer's UseDataHome call and kept for the whole run; a test
        /// that switches away restores this value.
        /// </summary>
        public static string DataHome { get; } = NewDirectory();

        [ModuleInitializer]
        internal static void Initialize()
        {
            var programDirectory = NewDirectory();
            File.WriteAllText(Path.Combine(programDirectory, LauncherConfig.AppFolderName), "");
            // AppContext.BaseDirectory reads this value, so the launcher takes programDirectory as
            // its own folder; it must be set before AppDirectory is first read below.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", programDirectory);
            UseDataHome(DataHome);
            _ = LauncherConfig.AppDirectory; // 只解析一次，此后切换数据目录也不变
        }

        public static string NewDirectory()
        {
            // The N format gives 32 hex digits without dashes, a new folder on each call under one
            // shared temp root.
            var directory = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static void UseDataHome(string directory) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", directory);

        public static void WriteZip(string path, params string[] entryNames)
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var name in entryNames)
            {
                // Each writer is disposed before the next CreateEntry, since a zip in Create mode
                // allows only one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                // Names ending in a slash become empty directory entries; file entries hold "zip
                // path:entry name", so a test can tell which package and entry an extracted file
                // came from.
                writer.Write(name.EndsWith('/') ? "" : path + ":" + name);
            }
        }

        /// <summary>在空闲的回环端口上于本进程内启动替身更新服务器，返回它的地址。</summary>
        public static string StartUpdateServer(string packageDirectory, params string[] settings)
        {
            // Port 0 lets the OS choose a free port; the listener stops at once so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // settings go last, e.g. "--ClientSecret", "another-secret" to start a server
            // expecting a different secret.
            string[] args = ["--urls", url, "--PackageDirectory", packageDirectory, "--Logging:LogLevel:Default", "Warning", .. settings];
            // Runs the server's entry point on a pool thread inside this process without awaiting
            // it, so it keeps running until the process ends.
            _ = Task.Run(() => Assembly.Load("UpdateServer").EntryPoint!.Invoke(null, new object[] { args }));
            using var client = new HttpClient();
            // Polls up to 100 times, 100 ms apart; any HTTP response, even a 404 for the root,
            // shows the server is listening, while a refused connection surfaces as
            // AggregateException from Wait.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    client.GetAsync(url).Wait();
                    return url;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("替身更新服务器未能启动：" + url);
        }
    }

    /// <summary>同步收集进度报告。</summary>
    internal sealed class Reports<T> : List<T>, IProgress<T>
    {
        /// <summary>
        /// Report adds on the caller's thread, so every report is already in the list when the
        /// awaited call returns; Progress&lt;T&gt; would post them later instead.
        /// </summary>
        public void Report(T value) => Add(value);
    }
}
