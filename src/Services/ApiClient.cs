/*
 * Wraps calls to a JSON web API behind one HttpClient with a 10-second timeout, with Req building
 * every request. Req adds BaseUrl and, while Token is set, a Bearer header, so Token must be
 * assigned after login for authorized calls to carry it. Registration and login share
 * PostAuthAsync, which throws ApiException with the server's "error" text on a non-success status.
 * Status, news and mods return null on any failure instead, and logout discards every error.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ValnoZo.Services;

public class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

// Клиент веб-API: авторизация, статус сервера, новости, моды.
public class ApiClient
{
    /// <summary>
    /// The environment variable, when set, replaces the built-in address; it is read once, when the
    /// type is first initialized.
    /// </summary>
    public static readonly string DefaultBaseUrl =
        Environment.GetEnvironmentVariable("PRIRADEX_API_URL") ?? "https://game-server.example";
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string? Token { get; set; } // JWT для авторизованных запросов

    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Web defaults match JSON property names case-insensitively in camelCase, so server fields
    /// like "nickname" bind to record members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public async Task<ApiAuth?> RegisterAsync(string nickname, string password)
        => await PostAuthAsync("/api/auth/register", nickname, password);

    public async Task<ApiAuth?> LoginAsync(string nickname, string password)
        => await PostAuthAsync("/api/auth/login", nickname, password);

    public async Task LogoutAsync()
    {
        try
        {
            using var req = Req(HttpMethod.Post, "/api/auth/logout");
            // The response is disposed unread and its status code is not checked.
            using var _ = await _http.SendAsync(req);
        }
        catch { /* offline */ }
    }

    public async Task<ApiStatus?> GetStatusAsync()
    {
        try
        {
            using var req = Req(HttpMethod.Get, "/api/server/status");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<ApiStatus>(JsonOpts);
        }
        catch { return null; }
    }

    public async Task<List<ApiNews>?> GetNewsAsync()
    {
        try
        {
            using var req = Req(HttpMethod.Get, "/api/news");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<List<ApiNews>>(JsonOpts);
        }
        catch { return null; }
    }

    // Манифест модов: только моды с известным файлом.
    public async Task<List<ApiMod>?> GetModsAsync()
    {
        try
        {
            using var req = Req(HttpMethod.Get, "/api/manifest");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            // A missing or non-array "mods" yields null, not an empty list.
            if (!doc.RootElement.TryGetProperty("mods", out var mods) || mods.ValueKind != JsonValueKind.Array) return null;
            // Missing name, version or file become empty strings, and a missing "required" becomes
            // false; a non-boolean "required" makes GetBoolean throw, so the whole call returns
            // null.
            return mods.EnumerateArray()
                .Select(m => new ApiMod(
                    m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    m.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                    m.TryGetProperty("required", out var r) && r.GetBoolean(),
                    m.TryGetProperty("file", out var f) ? f.GetString() ?? "" : ""))
                .Where(m => !string.IsNullOrEmpty(m.File))
                .ToList();
        }
        catch { return null; }
    }

    private async Task<ApiAuth?> PostAuthAsync(string path, string nickname, string password)
    {
        using var req = Req(HttpMethod.Post, path);
        // The anonymous object serializes to a body with the fields nickname and password.
        req.Content = JsonContent.Create(new { nickname, password });
        using var resp = await _http.SendAsync(req);
        // The body is read as text before the status check so the same string serves both error
        // parsing and deserialization.
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(ParseError(body));
        // A literal JSON null body deserializes to null rather than throwing.
        return JsonSerializer.Deserialize<ApiAuth>(body, JsonOpts);
    }

    private HttpRequestMessage Req(HttpMethod method, string path)
    {
        // BaseUrl and path are joined by plain concatenation, so a BaseUrl ending in a slash gives
        // a doubled slash before "api".
        var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.Add("Accept", "application/json");
        // A null or empty Token sends no Authorization header at all.
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        return req;
    }

    /// <summary>
    /// Falls back to the fixed message when the body isn't JSON, has no "error" field, or that
    /// field isn't a string or is null.
    /// </summary>
    private static string ParseError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetString() ?? "Ошибка сервера";
        }
        catch { return "Ошибка сервера"; }
    }
}
