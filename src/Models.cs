/*
 * Data shapes for JSON exchanged with the server and for the local install record.
 */
using System;
using System.Text.Json.Serialization;

namespace Launcher
{
    /// <summary>
    /// Generic envelope around a server result; the attributes bind its lower-case JSON keys.
    /// </summary>
    public class ApiResponse<T>
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("msg")]
        public string Msg { get; set; }

        [JsonPropertyName("errCode")]
        public string ErrCode { get; set; }

        [JsonPropertyName("data")]
        public T Data { get; set; }

        /// <summary>
        /// Both 0 and 200 count as success; any other code is a failure.
        /// </summary>
        public bool Success => Code == 0 || Code == 200;
    }

    public class AppLoginResult
    {
        /// <summary>
        /// Maps the snake_case token fields of a login response.
        /// </summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public long ExpiresIn { get; set; }
    }

    public class SysConfigVO
    {
        public string ConfigKey { get; set; }
        public string ConfigName { get; set; }
        public string ConfigValue { get; set; }
        public string Remark { get; set; }
        public string Status { get; set; }
    }

    public class ClientVersionItem
    {
        /// <summary>服务器返回的版本号，例如 "2.5.1"。</summary>
        public string Version { get; set; }
        /// <summary>更新包下载地址。</summary>
        public string Url { get; set; }
    }

    /// <summary>本机安装状态记录。</summary>
    public class InstalledApp
    {
        /// <summary>
        /// Stored as text and parsed with Version.TryParse by the main window; a value that does
        /// not parse makes the launcher reinstall.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Full path of the installed exe; the store treats a blank value as having no record.
        /// </summary>
        public string ExePath { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
