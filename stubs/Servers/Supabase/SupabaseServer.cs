// Stands in for the account backend (Supabase): GoTrue sign-in (/auth/v1), PostgREST tables
// (/rest/v1) and storage objects (/storage/v1/object). Sign-in is a plain stand-in for users the
// test adds; tables keep their rows per user of the bearer token, as row-level security would.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class SupabaseServer : IDisposable
{
    sealed record User(string Id, string Email, string Password, bool Confirmed);
    sealed record Access(string UserId, DateTimeOffset Expires);

    readonly HttpListener _listener = new();
    readonly object _gate = new();
    readonly List<User> _users = new();
    readonly Dictionary<string, Access> _access = new();
    readonly Dictionary<string, string> _refresh = new();      // live refresh token -> user id
    readonly HashSet<string> _usedRefresh = new();
    readonly Dictionary<(string User, string Table), List<JsonObject>> _tables = new();
    readonly Dictionary<string, string> _objects = new();

    public string Url { get; }
    /// <summary>Lifetime of the access tokens handed out.</summary>
    public int ExpiresIn { get; set; } = 3600;
    /// <summary>Emails a confirmation link was resent to.</summary>
    public List<string> Resent { get; } = new();

    public SupabaseServer()
    {
        Url = $"http://127.0.0.1:{Loopback.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string AddUser(string email, string password, bool confirmed = true)
    {
        var u = new User(Guid.NewGuid().ToString(), email, password, confirmed);
        lock (_gate) _users.Add(u);
        return u.Id;
    }

    /// <summary>A session for a user as a sign-in would give it: (access token, refresh token).</summary>
    public (string Access, string Refresh) IssueSession(string userId)
    {
        lock (_gate) return Issue(userId);
    }

    /// <summary>The user's rows of a table, as stored.</summary>
    public List<JsonObject> Rows(string userId, string table)
    {
        lock (_gate) return Table(userId, table).Select(r => (JsonObject)r.DeepClone()).ToList();
    }

    public void AddRow(string userId, string table, JsonObject row)
    {
        lock (_gate) Table(userId, table).Add(row);
    }

    public string? GetObject(string path) { lock (_gate) return _objects.GetValueOrDefault(path); }
    public void PutObject(string path, string body) { lock (_gate) _objects[path] = body; }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }

    List<JsonObject> Table(string user, string table)
        => _tables.TryGetValue((user, table), out var t) ? t : _tables[(user, table)] = new();

    (string, string) Issue(string userId)
    {
        // Tokens are random strings looked up in _access, not the signed JWTs that GoTrue issues.
        var access = "at-" + Guid.NewGuid().ToString("N");
        var refresh = "rt-" + Guid.NewGuid().ToString("N");
        _access[access] = new Access(userId, DateTimeOffset.UtcNow.AddSeconds(ExpiresIn));
        _refresh[refresh] = userId;
        return (access, refresh);
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int status; string body;
        try
        {
            var reqBody = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            var path = req.Url!.AbsolutePath;
            var query = ParseQuery(req.Url.Query);
            lock (_gate)
            {
                // Unlike the hosted service, which checks the apikey header and serves
                // unauthenticated calls as the anon role, this stub ignores apikey. Any /rest or
                // /storage call without a live bearer token gets this 401.
                if (path.StartsWith("/auth/v1/")) (status, body) = Auth(path[9..], query, reqBody, Bearer(req));
                else if (UserOf(req) is not { } user) (status, body) = (401, "{\"code\":\"PGRST301\",\"message\":\"JWT expired\"}");
                else if (path.StartsWith("/rest/v1/")) (status, body) = Rest(ctx, user, path[9..], query, reqBody);
                else if (path.StartsWith("/storage/v1/object/")) (status, body) = Storage(req.HttpMethod, Uri.UnescapeDataString(path[19..]), reqBody);
                else (status, body) = (404, "{}");
            }
        }
        catch (Exception e) { (status, body) = (500, JsonSerializer.Serialize(new { message = e.Message })); }
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    static string? Bearer(HttpListenerRequest req)
        => req.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a[7..] : null;

    string? UserOf(HttpListenerRequest req)
        => Bearer(req) is { } t && _access.TryGetValue(t, out var a) && a.Expires > DateTimeOffset.UtcNow ? a.UserId : null;

    // ---- GoTrue ----

    (int, string) Auth(string op, Dictionary<string, string> q, string body, string? bearer)
    {
        // The access token is dropped at once, so later calls with it get 401, whereas a GoTrue
        // JWT stays usable until it expires. Every live refresh token of the user goes, not only
        // this session's.
        if (op == "logout")
        {
            // scope=local: the session's refresh tokens die with its access token.
            if (bearer != null && _access.Remove(bearer, out var a))
                foreach (var rt in _refresh.Where(p => p.Value == a.UserId).Select(p => p.Key).ToList()) _refresh.Remove(rt);
            return (204, "");
        }
        var json = JsonNode.Parse(body)!.AsObject();
        if (op == "resend")
        {
            Resent.Add((string)json["email"]!);
            return (200, "{}");
        }
        if (op != "token") return (404, "{}");

        string userId;
        if (q.GetValueOrDefault("grant_type") == "password")
        {
            var u = _users.FirstOrDefault(x => x.Email == (string?)json["email"] && x.Password == (string?)json["password"]);
            if (u == null) return Error(400, "invalid_credentials", "Invalid login credentials");
            if (!u.Confirmed) return Error(400, "email_not_confirmed", "Email not confirmed");
            userId = u.Id;
        }
        else
        {
            var rt = (string?)json["refresh_token"] ?? "";
            if (_usedRefresh.Contains(rt)) return Error(400, "refresh_token_already_used", "Invalid Refresh Token: Already Used");
            if (!_refresh.Remove(rt, out userId!)) return Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            _usedRefresh.Add(rt);   // single-use: rotated below
        }
        var (access, refresh) = Issue(userId);
        var user = _users.First(x => x.Id == userId);
        return (200, JsonSerializer.Serialize(new
        {
            access_token = access, token_type = "bearer", expires_in = ExpiresIn,
            expires_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ExpiresIn,
            refresh_token = refresh, user = new { id = user.Id, email = user.Email },
        }));
    }

    static (int, string) Error(int status, string code, string msg)
        => (status, JsonSerializer.Serialize(new { code = status, error_code = code, msg }));

    // ---- PostgREST ----

    (int, string) Rest(HttpListenerContext ctx, string user, string table, Dictionary<string, string> q, string body)
    {
        var rows = Table(user, table);
        switch (ctx.Request.HttpMethod)
        {
            case "GET":
            {
                var hits = rows.Where(r => Matches(r, q)).ToList();
                if (q.TryGetValue("order", out var order))
                    hits.Sort((a, b) =>
                    {
                        foreach (var part in order.Split(','))
                        {
                            var bits = part.Split('.');
                            var c = Compare(a[bits[0]], b[bits[0]]);
                            if (c != 0) return bits.Length > 1 && bits[1] == "desc" ? -c : c;
                        }
                        return 0;
                    });
                var total = hits.Count;
                var offset = q.TryGetValue("offset", out var o) ? int.Parse(o) : 0;
                var limit = q.TryGetValue("limit", out var l) ? int.Parse(l) : int.MaxValue;
                var page = hits.Skip(offset).Take(limit).Select(r => Project(r, q.GetValueOrDefault("select", "*"))).ToList();
                if ((ctx.Request.Headers["Prefer"] ?? "").Contains("count=exact"))
                    ctx.Response.AddHeader("Content-Range", page.Count == 0 ? $"*/{total}" : $"{offset}-{offset + page.Count - 1}/{total}");
                return (200, new JsonArray(page.ToArray<JsonNode?>()).ToJsonString());
            }
            case "POST":
            {
                var node = JsonNode.Parse(body)!;
                var incoming = node is JsonArray arr ? arr.Select(n => n!.AsObject()).ToList() : new() { node.AsObject() };
                // Rows merge on the on_conflict columns whatever the Prefer header asks. Without
                // on_conflict a row is appended even if its key repeats. The 201 never has a body,
                // even when return=representation is requested.
                var keys = q.TryGetValue("on_conflict", out var oc) ? oc.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
                foreach (var row in incoming)
                {
                    var copy = (JsonObject)row.DeepClone();
                    var existing = keys.Length == 0 ? null
                        : rows.FirstOrDefault(r => keys.All(k => JsonNode.DeepEquals(r[k], copy[k])));
                    if (existing == null) { rows.Add(copy); continue; }
                    // merge-duplicates: the columns sent replace the stored ones
                    foreach (var (k, v) in copy) existing[k] = v?.DeepClone();
                }
                return (201, "");
            }
            case "DELETE":
                rows.RemoveAll(r => Matches(r, q));
                return (204, "");
        }
        // PATCH ends here with 405, though PostgREST updates rows by PATCH.
        return (405, "{}");
    }

    static readonly HashSet<string> Reserved = new() { "select", "order", "limit", "offset", "on_conflict" };

    /// <summary>The eq. and is.null filters of the query string.</summary>
    static bool Matches(JsonObject row, Dictionary<string, string> q)
    {
        // Only eq. and is.null are read. Any other PostgREST operator throws and comes back as a
        // 500.
        foreach (var (col, cond) in q)
        {
            if (Reserved.Contains(col)) continue;
            var v = row[col];
            if (cond == "is.null") { if (v != null) return false; }
            else if (cond.StartsWith("eq.")) { if (v == null || Text(v) != cond[3..]) return false; }
            else throw new NotSupportedException("filter " + cond);
        }
        return true;
    }

    static JsonObject Project(JsonObject row, string select)
    {
        if (select == "*") return (JsonObject)row.DeepClone();
        var o = new JsonObject();
        foreach (var c in select.Split(',')) o[c] = row[c]?.DeepClone();
        return o;
    }

    static string Text(JsonNode v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v.ToJsonString();

    /// <summary>Timestamps compare as times, numbers as numbers, the rest as text; nulls last.</summary>
    static int Compare(JsonNode? a, JsonNode? b)
    {
        if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
        if (a is JsonValue x && b is JsonValue y)
        {
            if (x.TryGetValue<double>(out var dx) && y.TryGetValue<double>(out var dy)) return dx.CompareTo(dy);
            if (DateTimeOffset.TryParse(Text(a), out var ta) && DateTimeOffset.TryParse(Text(b), out var tb)) return ta.CompareTo(tb);
        }
        return string.CompareOrdinal(Text(a), Text(b));
    }

    // ---- Storage ----

    (int, string) Storage(string method, string path, string body)
    {
        if (method == "GET")
            return _objects.TryGetValue(path, out var stored)
                ? (200, stored)
                : (404, "{\"statusCode\":\"404\",\"error\":\"not_found\",\"message\":\"Object not found\"}");
        // Every method but GET stores the body over any existing object, so DELETE stores an empty
        // body. Supabase Storage deletes on DELETE and refuses to overwrite on POST unless upsert
        // is asked.
        _objects[path] = body;
        return (200, JsonSerializer.Serialize(new { Key = path }));
    }

    static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            d[Uri.UnescapeDataString(i < 0 ? part : part[..i])] = i < 0 ? "" : Uri.UnescapeDataString(part[(i + 1)..]);
        }
        return d;
    }
}
