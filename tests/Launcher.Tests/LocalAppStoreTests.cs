/*
 * Checks LocalAppStore's install record, exe lookup and cleanup, DownloadProgress text and the
 * LauncherLog rollover. All paths come from LauncherConfig, which TestEnvironment's module
 * initializer has already pointed at temporary folders, so nothing here touches real user data.
 * The cleanup test switches the data home and puts it back in finally, because later tests share
 * it.
 */
using System;
using System.IO;
using Xunit;

namespace Launcher.Tests
{
    public class LocalAppStoreTests
    {
        [Fact]
        public void InstallRecordReadsBackAndIsUsableUntilExeIsGone()
        {
            // The "record" subfolder keeps this exe apart from the bin exe that the update test
            // installs in the same AppDirectory.
            var exePath = Path.Combine(LauncherConfig.AppDirectory, "record", LauncherConfig.AppExeName);
            Directory.CreateDirectory(Path.GetDirectoryName(exePath));
            // Empty content is enough: usability follows whether the exe file exists, as the
            // delete below shows.
            File.WriteAllText(exePath, "");

            LocalAppStore.Write(new InstalledApp { Version = "2.5.1", ExePath = exePath, UpdateTime = DateTime.Now });
            var installed = LocalAppStore.Read();
            // Comparing a tuple checks version and path in one assertion.
            Assert.Equal(("2.5.1", exePath), (installed.Version, installed.ExePath));
            Assert.True(LocalAppStore.IsUsable(installed));
            File.Delete(exePath);
            Assert.False(LocalAppStore.IsUsable(installed));

            // Overwrites the record with truncated JSON; Read must return null rather than throw.
            File.WriteAllText(LauncherConfig.VersionFile, "{ \"Version\": ");
            Assert.Null(LocalAppStore.Read());
        }

        [Fact]
        public void OnlyExeInsideAppDirectoryIsInAppDirectory()
        {
            Assert.True(LocalAppStore.IsInAppDirectory(new InstalledApp { ExePath = Path.Combine(LauncherConfig.AppDirectory, "bin", LauncherConfig.AppExeName) }));
            // This sibling folder starts with the same text as AppDirectory, so it would pass a
            // bare prefix check, yet it must be rejected.
            Assert.False(LocalAppStore.IsInAppDirectory(new InstalledApp { ExePath = Path.Combine(LauncherConfig.AppDirectory + "-old", LauncherConfig.AppExeName) }));
        }

        [Fact]
        public void FindExePicksShortestPath()
        {
            var directory = TestEnvironment.NewDirectory();
            // Three copies at different depths; the one under "app" has the shortest full path and
            // must win over "app/x" and "plugins/tool".
            foreach (var folder in new[] { "plugins/tool", "app", "app/x" })
            {
                Directory.CreateDirectory(Path.Combine(directory, folder));
                File.WriteAllText(Path.Combine(directory, folder, LauncherConfig.AppExeName), "");
            }

            Assert.Equal(Path.Combine(directory, "app", LauncherConfig.AppExeName), LocalAppStore.FindExe(directory));
            // A folder that does not exist gives null rather than an exception.
            Assert.Null(LocalAppStore.FindExe(Path.Combine(directory, "missing")));
        }

        [Fact]
        public void CleanupRemovesLegacyAppSubfolders()
        {
            // A fresh data home makes the legacy folder filled below new and empty; finally
            // restores the shared DataHome even if an assertion fails.
            TestEnvironment.UseDataHome(TestEnvironment.NewDirectory());
            try
            {
                // A version folder with its own subfolder must be removed as a whole, leaving no
                // directories.
                Directory.CreateDirectory(Path.Combine(LauncherConfig.LegacyAppDirectory, "2.0.0", "bin"));
                LocalAppStore.Cleanup();
                Assert.Empty(Directory.GetDirectories(LauncherConfig.LegacyAppDirectory));
            }
            finally
            {
                TestEnvironment.UseDataHome(TestEnvironment.DataHome);
            }
        }

        [Fact]
        public void ProgressTextWithAndWithoutTotal()
        {
            // 1<<20 bytes is 1 MiB: 1 MB of 4 MB in 2 seconds gives 0.5 MB/s, and the 3 MB left at
            // that rate take 6 seconds.
            Assert.Equal("1.0 MB / 4.0 MB，0.5 MB/s，剩余约 6 秒", new DownloadProgress(1 << 20, 4 << 20, 2).ToText());
            // A total of 0 means unknown, so the text drops the total and the time left.
            Assert.Equal("已下载 1.0 MB，0.5 MB/s", new DownloadProgress(1 << 20, 0, 2).ToText());
        }

        [Fact]
        public void LogStartsNewFileOncePastOneMegabyte()
        {
            Directory.CreateDirectory(LauncherConfig.RootDirectory);
            // One MiB plus one byte puts the log just past the limit, so the first Write starts a
            // new file and only the two new lines remain.
            File.WriteAllText(LauncherLog.FilePath, new string('x', 1024 * 1024 + 1));

            LauncherLog.Write("第一行");
            LauncherLog.Write("第二行", new InvalidOperationException("出错"));

            var lines = File.ReadAllLines(LauncherLog.FilePath);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" 第一行", lines[0]);
            // An exception is appended after a full-width colon as its type name followed by its
            // message.
            Assert.EndsWith(" 第二行：InvalidOperationException 出错", lines[1]);
        }
    }
}
