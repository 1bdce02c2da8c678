/*
 * Finds, downloads and unpacks the newest client package from an update server.
 * GetLatestVersionAsync logs in with client credentials, uses the token to read one config entry
 * whose value is a JSON list of versions, and returns the highest parseable one. That item's Url
 * feeds DownloadAsync, and the resulting zip feeds ExtractAsync; IsPackageReady decides whether an
 * existing zip can skip the download. Every request goes through one HttpClient on the single
 * Instance, and every exception the class throws itself is built by Fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    public sealed class UpdateService
    {
        public static UpdateService Instance { get; } = new();

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// The timeout is read once, when Instance is built, so changing
        /// LauncherConfig.TimeoutSeconds later has no effect on this client.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(LauncherConfig.TimeoutSeconds) };

        /// <summary>登录更新服务器，读取系统配置里的版本列表，返回版本号最高的一项。</summary>
        public async Task<ClientVersionItem> GetLatestVersionAsync(CancellationToken ct)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = LauncherConfig.ClientId,
                ["client_secret"] = LauncherConfig.ClientSecret
            });
            // BaseUrl is read on every call rather than stored, so each call uses whatever it
            // yields at that moment.
            using var loginResponse = await _http.PostAsync(LauncherConfig.BaseUrl + "/oauth2/token", form, ct).ConfigureAwait(false);
            // ReadAsync throws unless the reply is a success with data, so login is never null
            // below.
            var login = await ReadAsync<AppLoginResult>(loginResponse, "登录更新服务器", ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, LauncherConfig.BaseUrl + "/system/config/key/" + LauncherConfig.UpdateConfigKey);
            // The header joins the token type and the token with a space, e.g. type Bearer and
            // token abc give "Bearer abc".
            request.Headers.TryAddWithoutValidation("Authorization", login.TokenType + " " + login.AccessToken);
            using var configResponse = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The versions sit in ConfigValue as a JSON string inside the JSON reply, hence a
            // second Deserialize; a null value is read as an empty list.
            var config = await ReadAsync<SysConfigVO>(configResponse, "读取更新配置", ct).ConfigureAwait(false);

            // 版本号按 System.Version 比较（1.10.0 高于 1.9.0），无法解析的项跳过。
            var items = JsonSerializer.Deserialize<List<ClientVersionItem>>(config.ConfigValue ?? "[]", JsonOptions);
            // Null entries drop out too, because item?.Version is null and fails TryParse. An
            // empty list, a JSON null or a list with no parseable version all reach the throw.
            // OrderByDescending is stable, so of two equal versions the earlier entry wins.
            return items?.Where(item => Version.TryParse(item?.Version, out _))
                       .OrderByDescending(item => Version.Parse(item.Version))
                       .FirstOrDefault()
                   ?? throw Fail("更新配置中没有可用的版本");
        }

        /// <summary>安装包存在且能作为 zip 打开、至少含一项时才可复用；缺失、残缺或损坏时重新下载。</summary>
        public static bool IsPackageReady(string zipPath)
        {
            // Any exception counts as not ready: a missing file, a locked one, or a truncated
            // download whose central directory at the end of the zip is gone.
            try
            {
                using var archive = ZipFile.OpenRead(zipPath);
                // Only the directory listing is read, not entry data, so damaged entry bytes still
                // pass; an archive with no entries does not.
                return archive.Entries.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>先写入同目录的临时文件，下载完整后再移动到 zipPath。</summary>
        public async Task DownloadAsync(string url, string zipPath, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
            // The temp file sits beside the target, so zipPath only ever holds a finished download
            // and the final move stays on one volume.
            var tempPath = zipPath + ".download";
            var watch = Stopwatch.StartNew();
            // ResponseHeadersRead returns once headers arrive, so the body is streamed chunk by
            // chunk instead of buffered whole, which is what makes progress reports possible.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // Checked before the temp file exists, so a failed status leaves nothing on disk.
                if (!response.IsSuccessStatusCode)
                {
                    throw Fail($"下载安装包失败：HTTP {(int)response.StatusCode}");
                }

                // 0 stands for an unknown size when the server sends no Content-Length.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // File.Create truncates a temp file left by an earlier attempt; if a read fails or
                // is cancelled, the temp file stays behind and zipPath is untouched.
                await using var target = File.Create(tempPath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    received += read;
                    // Reports are cumulative, one per chunk; elapsed time counts from before the
                    // request, so it includes waiting for headers. progress may be null.
                    progress?.Report(new DownloadProgress(received, total, watch.Elapsed.TotalSeconds));
                }
            }
            // Runs after the using block so both streams are closed first; overwrite replaces an
            // older zip of the same name.
            File.Move(tempPath, zipPath, overwrite: true);
        }

        /// <summary>在后台线程解包到 directory，覆盖旧版本留下的文件，按已完成的条目比例报告进度。</summary>
        public Task ExtractAsync(string zipPath, string directory, IProgress<double> progress, CancellationToken ct)
        {
            // Passing ct here skips the work if the token is already cancelled, and with the check
            // below the task ends as cancelled rather than faulted.
            return Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipPath);
                var entries = archive.Entries;
                for (var i = 0; i < entries.Count; i++)
                {
                    // Checked only between entries, so a large entry finishes first, and entries
                    // already written stay on disk.
                    ct.ThrowIfCancellationRequested();
                    var target = Path.Combine(directory, entries[i].FullName);
                    // Directory entries have an empty Name because their FullName ends in a slash,
                    // e.g. "bin/".
                    if (string.IsNullOrEmpty(entries[i].Name))
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        // Parents are created even without a directory entry, e.g.
                        // "bin/data/readme.txt" in an archive that lists only "bin/".
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // Overwrites files from the older version; files the new package lacks are
                        // left in place.
                        entries[i].ExtractToFile(target, overwrite: true);
                    }
                    // The ratio counts entries, not bytes: three entries report 1/3, 2/3 and 1. An
                    // empty archive reports nothing. Reports come from the worker thread.
                    progress?.Report((i + 1d) / entries.Count);
                }
            }, ct);
        }

        /// <summary>读取统一响应体；非成功时带上服务端的 msg 与 errCode 抛出。</summary>
        private static async Task<T> ReadAsync<T>(HttpResponseMessage response, string step, CancellationToken ct)
        {
            // The body is read whatever the status, so a 401 that still carries the wrapper yields
            // the server's msg.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ApiResponse<T> body;
            try
            {
                body = JsonSerializer.Deserialize<ApiResponse<T>>(text, JsonOptions);
            }
            catch (JsonException)
            {
                // A body that is not JSON, such as an HTML error page or an empty string, is
                // treated like a missing wrapper.
                body = null;
            }

            if (body == null || !body.Success || body.Data == null)
            {
                // Example: a login reply with msg 客户端认证失败 and errCode invalid_client gives
                // "登录更新服务器失败：客户端认证失败（invalid_client）" plus the hint from Fail; with no wrapper the
                // reason is the status, e.g. "HTTP 502".
                var reason = body?.Msg ?? "HTTP " + (int)response.StatusCode;
                throw Fail(string.IsNullOrEmpty(body?.ErrCode) ? $"{step}失败：{reason}" : $"{step}失败：{reason}（{body.ErrCode}）");
            }
            return body.Data;
        }

        /// <summary>
        /// All three throws in this class pass through here, so each message ends with the website
        /// where the client can be downloaded by hand.
        /// </summary>
        private static InvalidOperationException Fail(string message)
        {
            return new InvalidOperationException($"{message}。也可前往 {LauncherConfig.WebsiteUrl} 下载");
        }
    }
}
