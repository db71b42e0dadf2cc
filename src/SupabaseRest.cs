using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace basictranscription_csharp;

/// <summary>
/// Table (PostgREST) and storage calls to the account backend, made as the signed-in user: every
/// request carries the anon key and the user's access token, and the server scopes rows to that
/// user. Failures never throw; they come back as null/false with the reason in LastError.
/// </summary>
public static class SupabaseRest
{
    /// <summary>Backend base address; MonkAuth's sign-in calls use it too.</summary>
    internal static string Url { get; set; } = MonkAuth.SupabaseUrl;

    public static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Why the last failed call failed, for the sync status line.</summary>
    public static string? LastError { get; private set; }

    /// <summary>GET a stored object. Null when the request itself failed; otherwise the status and
    /// body, so the caller can tell "no copy" from an error.</summary>
    public static async Task<(int Status, string Body)?> StorageGetAsync(string objectPath)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"/storage/v1/object/{objectPath}", null);
        if (resp == null) return null;
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    /// <summary>Creates or overwrites a stored JSON object.</summary>
    public static async Task<bool> StoragePutAsync(string objectPath, string json)
    {
        using var resp = await SendAsync(HttpMethod.Post, $"/storage/v1/object/{objectPath}", json,
            r => r.Headers.Add("x-upsert", "true"));
        return await OkAsync(resp);
    }

    /// <summary>The rows of a query plus their total count (Content-Range), as one string that
    /// changes whenever either does. Null on failure.</summary>
    public static async Task<string?> RawWithCountAsync(string table, string query)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"/rest/v1/{table}?{query}", null,
            r => r.Headers.Add("Prefer", "count=exact"));
        if (!await OkAsync(resp)) return null;
        var range = resp!.Content.Headers.TryGetValues("Content-Range", out var v) ? string.Join(",", v) : "";
        return range + "|" + await resp.Content.ReadAsStringAsync();
    }

    public static async Task<List<T>?> SelectAsync<T>(string table, string query)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"/rest/v1/{table}?{query}", null);
        if (!await OkAsync(resp)) return null;
        try { return JsonSerializer.Deserialize<List<T>>(await resp!.Content.ReadAsStringAsync()) ?? new(); }
        catch (Exception e) { LastError = e.Message; return null; }
    }

    /// <summary>Inserts the rows, merging into any row that matches on the onConflict columns.</summary>
    public static async Task<bool> UpsertAsync<T>(string table, IEnumerable<T> rows, string onConflict)
    {
        using var resp = await SendAsync(HttpMethod.Post, $"/rest/v1/{table}?on_conflict={onConflict}",
            JsonSerializer.Serialize(rows.ToList()),
            r => r.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal"));
        return await OkAsync(resp);
    }

    /// <summary>Deletes the rows matching a PostgREST filter ("col=eq.value&amp;...").</summary>
    public static async Task<bool> DeleteAsync(string table, string filter)
    {
        using var resp = await SendAsync(HttpMethod.Delete, $"/rest/v1/{table}?{filter}", null);
        return await OkAsync(resp);
    }

    /// <summary>Null when there is no token or the request could not be made.</summary>
    private static async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string pathAndQuery, string? json,
        Action<HttpRequestMessage>? extra = null)
    {
        var token = await MonkAuth.GetValidAccessTokenAsync();
        if (token == null) { LastError = "not signed in"; return null; }
        try
        {
            var req = new HttpRequestMessage(method, Url + pathAndQuery);
            req.Headers.Add("apikey", MonkAuth.AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            extra?.Invoke(req);
            return await Http.SendAsync(req);
        }
        catch (Exception e) { LastError = e.Message; return null; }
    }

    private static async Task<bool> OkAsync(HttpResponseMessage? resp)
    {
        if (resp == null) return false;
        if (resp.IsSuccessStatusCode) return true;
        var body = await resp.Content.ReadAsStringAsync();
        LastError = $"HTTP {(int)resp.StatusCode}: {(body.Length > 200 ? body[..200] : body)}";
        return false;
    }
}
