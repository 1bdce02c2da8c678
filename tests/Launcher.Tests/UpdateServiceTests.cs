/*
 * Runs UpdateService against the in-process update server over real HTTP. The static fields build
 * one package folder and start one server for the class; the constructor, run before each test,
 * points LAUNCHER_BASE_URL back at it because some tests switch to a server of their own. The
 * packages cover numeric ordering (v1.9.0 against v1.10.0), an unparseable version (vbeta) and a
 * nested layout with directory entries.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Launcher.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Static initializers run in text order, so Packages exists before ServerUrl starts a
        /// server on it.
        /// </summary>
        private static readonly string Packages = CreatePackages();
        private static readonly string ServerUrl = TestEnvironment.StartUpdateServer(Packages);

        public UpdateServiceTests() => Environment.SetEnvironmentVariable("LAUNCHER_BASE_URL", ServerUrl);

        private static string CreatePackages()
        {
            var directory = TestEnvironment.NewDirectory();
            TestEnvironment.WriteZip(Path.Combine(directory, "v1.9.0.zip"), LauncherConfig.AppExeName);
            // Lists "bin/" as a directory entry but not "bin/data/", so extraction must create
            // that parent itself.
            TestEnvironment.WriteZip(Path.Combine(directory, "v1.10.0.zip"), "bin/", "bin/" + LauncherConfig.AppExeName, "bin/data/readme.txt");
            TestEnvironment.WriteZip(Path.Combine(directory, "vbeta.zip"), LauncherConfig.AppExeName);
            return directory;
        }

        /// <summary>与 MainWindow.RunAsync 相同的更新流程：应用目录回落到旧版目录时，清理不能删掉刚解包的应用。</summary>
        [Fact]
        public async Task NewestVersionIsDownloadedUnpackedAndKeptAfterCleanup()
        {
            // 1.10.0 must beat 1.9.0, an order a string comparison would reverse, and vbeta must
            // be skipped.
            var latest = await UpdateService.Instance.GetLatestVersionAsync(CancellationToken.None);
            Assert.Equal("1.10.0", latest.Version);

            // Version.Parse followed by ToString keeps "1.10.0" unchanged, giving v1.10.0.zip in
            // the launcher's package folder.
            var zipPath = Path.Combine(LauncherConfig.PackageDirectory, "v" + Version.Parse(latest.Version) + ".zip");
            var downloads = new Reports<DownloadProgress>();
            await UpdateService.Instance.DownloadAsync(latest.Url, zipPath, downloads, CancellationToken.None);
            var served = File.ReadAllBytes(Path.Combine(Packages, "v1.10.0.zip"));
            Assert.Equal(served, File.ReadAllBytes(zipPath));
            // The server sends Content-Length, so the last report has a Total equal to the bytes
            // received.
            Assert.Equal((served.Length, served.Length), (downloads[^1].Received, downloads[^1].Total));
            Assert.True(UpdateService.IsPackageReady(zipPath));
            // Half the zip loses the central directory at its end, so the check must fail.
            File.WriteAllBytes(zipPath + ".part", served[..(served.Length / 2)]);
            Assert.False(UpdateService.IsPackageReady(zipPath + ".part"));

            var oldExe = Path.Combine(LauncherConfig.AppDirectory, "bin", LauncherConfig.AppExeName);
            Directory.CreateDirectory(Path.GetDirectoryName(oldExe));
            // An old exe at the same relative path must be replaced: FindExe returns that path and
            // its text ends with the entry name the new zip wrote.
            File.WriteAllText(oldExe, "old");
            var ratios = new Reports<double>();
            await UpdateService.Instance.ExtractAsync(zipPath, LauncherConfig.AppDirectory, ratios, CancellationToken.None);
            Assert.Equal(1d, ratios[^1]);
            var exePath = LocalAppStore.FindExe(LauncherConfig.AppDirectory);
            Assert.Equal(oldExe, exePath);
            Assert.EndsWith(":bin/" + LauncherConfig.AppExeName, File.ReadAllText(exePath));

            LocalAppStore.Write(new InstalledApp { Version = latest.Version, ExePath = exePath, UpdateTime = DateTime.Now });
            // AppDirectory here is the legacy fallback set up by TestEnvironment, so Cleanup must
            // keep the folder that the record points to.
            LocalAppStore.Cleanup();
            var installed = LocalAppStore.Read();
            Assert.True(LocalAppStore.IsUsable(installed) && LocalAppStore.IsInAppDirectory(installed));
        }

        [Fact]
        public async Task WrongClientSecretFailsWithServerMessage()
        {
            // A server expecting another secret rejects the launcher's own, and the message must
            // carry the server's msg, errCode and the website hint.
            Environment.SetEnvironmentVariable("LAUNCHER_BASE_URL", TestEnvironment.StartUpdateServer(Packages, "--ClientSecret", "another-secret"));

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.Instance.GetLatestVersionAsync(CancellationToken.None));
            Assert.Contains("客户端认证失败（invalid_client）", error.Message);
            Assert.Contains(LauncherConfig.WebsiteUrl, error.Message);
        }

        [Fact]
        public async Task SettingWithoutUsableVersionFails()
        {
            var packages = TestEnvironment.NewDirectory();
            // The only package is vbeta, so the config lists one version and it does not parse.
            File.Copy(Path.Combine(Packages, "vbeta.zip"), Path.Combine(packages, "vbeta.zip"));
            Environment.SetEnvironmentVariable("LAUNCHER_BASE_URL", TestEnvironment.StartUpdateServer(packages));

            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.Instance.GetLatestVersionAsync(CancellationToken.None));
        }

        [Fact]
        public async Task MissingPackageFailsTheDownload()
        {
            var zipPath = Path.Combine(TestEnvironment.NewDirectory(), "v9.9.9.zip");

            // The server answers 404 without the wrapper; DownloadAsync throws on the status
            // before any file is created, so zipPath never appears.
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.Instance.DownloadAsync(ServerUrl + "/packages/v9.9.9.zip", zipPath, null, CancellationToken.None));
            Assert.False(File.Exists(zipPath));
        }
    }
}
