// 更新服务器的替身（stand-in）：真实的更新服务器在这里拿不到。
// 只提供 UpdateService 调用的三个接口，应答都由配置和 PackageDirectory 里的 v{version}.zip 文件算出。
// 启动：dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5080 --PackageDirectory <folder>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var clientId = app.Configuration["ClientId"] ?? "your-client-id";
var clientSecret = app.Configuration["ClientSecret"] ?? "your-client-secret";
var configKey = app.Configuration["ConfigKey"] ?? "windows.client.update";
var packageDirectory = Path.GetFullPath(app.Configuration["PackageDirectory"] ?? "packages");
var tokens = new ConcurrentDictionary<string, DateTime>();
var tokenLifetime = TimeSpan.FromHours(1);

// 统一响应体 {code, msg, errCode, data}，与启动器的 ApiResponse 对应。
static IResult Reply(int code, string msg, object data = null, string errCode = null) =>
    Results.Json(new { code, msg, errCode, data });

app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    if (form["grant_type"] != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
    {
        return Reply(401, "客户端认证失败", errCode: "invalid_client");
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTime.UtcNow + tokenLifetime;
    return Reply(200, "操作成功", new { access_token = token, token_type = "Bearer", expires_in = (long)tokenLifetime.TotalSeconds });
});

app.MapGet("/system/config/key/{key}", (string key, HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    var token = authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : "";
    if (!tokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
    {
        return Reply(401, "未登录或令牌已过期", errCode: "invalid_token");
    }
    if (key != configKey)
    {
        return Reply(404, "配置不存在：" + key, errCode: "config_not_found");
    }

    var files = Directory.Exists(packageDirectory) ? Directory.GetFiles(packageDirectory, "v*.zip") : [];
    var items = files.Select(Path.GetFileName).Select(name => new
    {
        version = name[1..^".zip".Length],
        url = $"{request.Scheme}://{request.Host}/packages/{Uri.EscapeDataString(name)}"
    });
    return Reply(200, "操作成功", new { configKey, configName = "Windows 客户端更新", configValue = JsonSerializer.Serialize(items), status = "0" });
});

app.MapGet("/packages/{file}", (string file) =>
{
    var path = Path.Combine(packageDirectory, file);
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});

app.Run();
