/*
 * Wraps the mobile JSON endpoints of the shop backend: registration, login, profile, search and
 * orders. All calls go through one HttpClient per instance. Every method except register and login
 * first calls Auth(), which copies the current session token into the client's default
 * Authorization header. Failures surface as a fallback message, null, an empty list or false, and
 * are not thrown. The error text is read from an "error" field in the response body when the
 * server sends one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixroto.Mobi.Android;

/// <summary>Клиент /api/mobi (телефон-ключ + профиль в облаке).</summary>
public sealed class MobiApi
{
    private readonly HttpClient http;
    private readonly MobiSession session;

    public MobiApi(MobiSession session)
    {
        this.session = session;
        // The base URL comes from the IXROTO_API_URL environment variable once, at construction.
        // Later changes to the variable have no effect on an existing instance.
        var baseUrl = Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://shop.example";
        http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Reads session.Token on every call, so a token stored after construction is used by the next
    /// request. A null, empty or whitespace token removes the header. The header is on
    /// DefaultRequestHeaders, so it stays on the client until the next Auth call.
    /// </summary>
    private void Auth()
        => http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(session.Token)
            ? null
            : new AuthenticationHeaderValue("Bearer", session.Token);

    public async Task<(MobiAuth? auth, string? error)> RegisterAsync(string phone, string password, string name, CancellationToken ct = default)
    {
        using var resp = await http.PostAsJsonAsync("/api/mobi/register", new MobiRegisterBody(phone, password, name), MobiSession.Json, ct);
        // A 409 gets a fixed message before the generic failure branch, so the server's own error
        // text is not used for this status.
        if (resp.StatusCode == HttpStatusCode.Conflict)
            return (null, "Этот номер уже зарегистрирован. Войдите с паролем.");
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Не удалось зарегистрироваться."));
        return (await resp.Content.ReadFromJsonAsync<MobiAuth>(MobiSession.Json, ct), null);
    }

    public async Task<(MobiAuth? auth, string? error)> LoginAsync(string phone, string password, CancellationToken ct = default)
    {
        using var resp = await http.PostAsJsonAsync("/api/mobi/login", new MobiLoginBody(phone, password), MobiSession.Json, ct);
        // A 401 is mapped to a fixed wrong-credentials message in the same way as the 409 at
        // registration.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            return (null, "Неверный номер или пароль.");
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Не удалось войти."));
        return (await resp.Content.ReadFromJsonAsync<MobiAuth>(MobiSession.Json, ct), null);
    }

    public async Task<MobiProfile?> GetProfileAsync(CancellationToken ct)
    {
        Auth();
        using var resp = await http.GetAsync("/api/mobi/profile", ct);
        // Any non-success status, including 401, becomes null, so callers cannot tell an expired
        // token from a server error.
        return resp.IsSuccessStatusCode
            ? await resp.Content.ReadFromJsonAsync<MobiProfile>(MobiSession.Json, ct)
            : null;
    }

    public async Task<(MobiProfile? profile, string? error)> UpdateProfileAsync(MobiProfileUpdateBody body, CancellationToken ct)
    {
        Auth();
        using var resp = await http.PutAsJsonAsync("/api/mobi/profile", body, MobiSession.Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Не удалось сохранить профиль."));
        return (await resp.Content.ReadFromJsonAsync<MobiProfile>(MobiSession.Json, ct), null);
    }

    public async Task<(IReadOnlyList<MobiSearchItem> items, string? error)> SearchAsync(string query, CancellationToken ct = default)
    {
        Auth();
        // The query is percent-encoded, so "a b&c" is sent as q=a%20b%26c.
        using var resp = await http.GetAsync($"/api/mobi/search?q={Uri.EscapeDataString(query)}", ct);
        if (!resp.IsSuccessStatusCode)
            return (Array.Empty<MobiSearchItem>(), await ReadErrorAsync(resp, "Поиск недоступен."));
        var list = await resp.Content.ReadFromJsonAsync<List<MobiSearchItem>>(MobiSession.Json, ct);
        // A body of JSON null yields an empty list rather than null.
        return (list ?? new(), null);
    }

    public async Task<(OnlineOrder? order, string? error)> CreateOrderAsync(MobiCreateOrderBody body, CancellationToken ct = default)
    {
        Auth();
        using var resp = await http.PostAsJsonAsync("/api/mobi/orders", body, MobiSession.Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Не удалось оформить заказ."));
        return (await resp.Content.ReadFromJsonAsync<OnlineOrder>(MobiSession.Json, ct), null);
    }

    public async Task<IReadOnlyList<OnlineOrder>> GetOrdersAsync(CancellationToken ct)
    {
        Auth();
        using var resp = await http.GetAsync("/api/mobi/orders", ct);
        if (!resp.IsSuccessStatusCode)
            return Array.Empty<OnlineOrder>();
        return await resp.Content.ReadFromJsonAsync<List<OnlineOrder>>(MobiSession.Json, ct) ?? new();
    }

    public async Task<bool> CancelOrderAsync(Guid orderId, CancellationToken ct)
    {
        Auth();
        // The POST has no body and the response content is ignored; only the status code decides
        // the result.
        using var resp = await http.PostAsync($"/api/mobi/orders/{orderId}/cancel", null, ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Expects a body like {"error":"text"}. Any failure, such as a non-JSON body or an error value
    /// that is not a string, is swallowed and gives the fallback. A JSON null value also gives the
    /// fallback.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var msg))
                return msg.GetString() ?? fallback;
        }
        catch { }
        return fallback;
    }

    public sealed record ApiResult(bool Ok, string? Error, HttpStatusCode Status);
}

/// <summary>
/// The location fields default to null, so a profile without coordinates still deserializes.
/// </summary>
public sealed record MobiProfile(
    Guid Id, string Phone, string ContactName, string Address, string? Comment,
    double? Latitude = null, double? Longitude = null, string? LocationLabel = null);

/// <summary>
/// Returned by both registration and login. It pairs the access token with the caller's profile.
/// </summary>
public sealed record MobiAuth(string AccessToken, MobiProfile Profile);
