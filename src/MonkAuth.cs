// Account sign-in - the desktop app is a separate native client of the same
// backend, so it signs in the same way: email + password -> access JWT (1 h) +
// rotating refresh token.

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace basictranscription_csharp;

public static class MonkAuth
{
    public const string SupabaseUrl = "https://backend.example";
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

    /// A non-200 answer from GoTrue. <see cref="ErrorCode"/> is its
    /// stable machine key - the prose behind it is free to change.
    sealed class AuthException(int status, string message, string? errorCode = null)
        : Exception(message)
    {
        public int Status { get; } = status;
        public string? ErrorCode { get; } = errorCode;

        /// <summary>
        /// Only these end a session for good. "Too many requests" and a
        /// plain 401 are not among them.
        /// </summary>
        public bool IsSessionFatal => ErrorCode switch
        {
            "refresh_token_not_found" or "refresh_token_already_used"
                or "refresh_token_revoked" or "session_not_found"
                or "session_expired" or "user_not_found" or "user_banned" => true,
            "" or null => Status == 400 && Message.Contains("Refresh Token", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    static readonly string SessionPath = Environment.GetEnvironmentVariable("BT_SESSION_FILE") is { Length: > 0 } overridePath
        ? overridePath
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BasicTranscription", "session.json");

    static readonly SemaphoreSlim RefreshLock = new(1, 1);
    static readonly object _authGate = new();
    static long _sessionGen;   // bumped by sign-out and new sign-ins

    static string? _accessToken, _refreshToken;
    static long _expiresAtUnix;

    public static string? UserId { get; private set; }
    public static string? Email { get; private set; }

    // Raised on the thread that decided the session died - marshal before
    // touching UI. Which thread is not hypothetical: SignOut runs on
    // whatever thread Tray called it from.
    public static event Action? AuthStateChanged;

    /// <summary>
    /// The refresh token is dead (single-use and rotating) and the session
    /// has just been cleared. The only thing that can follow is a new
    /// sign-in - whoever hears this should say so plainly and get out of the
    /// user's way, not wait for a number to change. Never raised for a
    /// transient failure (timeouts, 429).
    /// </summary>
    public static event Action? ForcedSignOut;

    public static bool IsSignedIn => !string.IsNullOrEmpty(_refreshToken) && !string.IsNullOrEmpty(UserId);

    public static void Restore()
    {
        try
        {
            if (!File.Exists(SessionPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SessionPath));
            var r = doc.RootElement;
            _accessToken = Str(r, "access_token");
            _refreshToken = Str(r, "refresh_token");
            UserId = Str(r, "user_id");
            Email = Str(r, "email");
            // A missing expiry reads as 0, which makes the first GetValidAccessTokenAsync refresh
            // at once.
            _expiresAtUnix = r.TryGetProperty("expires_at", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0;
            // A file without a refresh token or user id is treated as no session at all, so
            // IsSignedIn and the stored fields never disagree.
            if (!IsSignedIn) ClearMemory();
        }
        catch { ClearMemory(); }   // corrupt session file -> signed out
    }

    /// Email + password sign-in.
    public static async Task<string?> SignInAsync(string email, string password)
    {
        try
        {
            using var doc = await AuthPostAsync("password", JsonSerializer.Serialize(new { email, password }));
            lock (_authGate)
            {
                // A refresh already in flight sees the changed generation and drops its reply
                // instead of overwriting this sign-in.
                _sessionGen++;           // cancel any refresh already in flight
                ApplyLocked(doc.RootElement);
            }
            AuthStateChanged?.Invoke();
            return null;
        }
        catch (AuthException e) when (e.Message.Contains("not confirmed", StringComparison.OrdinalIgnoreCase))
        {
            // Runs before the message is returned, so the sign-in call waits for the resend; its
            // failures are swallowed there.
            await ResendConfirmationAsync(email);
            return $"Confirm your email first. We sent the link again to {email}: open it, then sign in here.";
        }
        catch (AuthException e) { return e.Message; }
        catch (Exception e) { return "Network error: " + e.Message; }
    }

    /// <summary>Resend the confirmation email.</summary>
    static async Task ResendConfirmationAsync(string email)
    {
        try
        {
            var redirect = Uri.EscapeDataString("https://basictranscription.example/confirmed.html");
            var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseRest.Url}/auth/v1/resend?redirect_to={redirect}");
            req.Headers.Add("apikey", AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(new { type = "signup", email }), Encoding.UTF8, "application/json");
            using var _ = await SupabaseRest.Http.SendAsync(req);
        }
        catch { /* best effort: the user still sees the confirm-your-email message */ }
    }

    /// <summary>
    /// Finish a sign-in that happened in the browser. Returns null on
    /// success, otherwise what to tell the user.
    /// </summary>
    public static string? SignInWithSession(string sessionJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(sessionJson);
            var r = doc.RootElement;
            if (Str(r, "access_token") is not { Length: > 0 } ||
                Str(r, "refresh_token") is not { Length: > 0 } ||
                !r.TryGetProperty("user", out var u) ||
                u.ValueKind != JsonValueKind.Object ||
                Str(u, "id") is not { Length: > 0 })
                return "The sign-in did not come back whole. Show a new code and try again.";

            lock (_authGate)
            {
                _sessionGen++;
                ApplyLocked(r);
            }
            // ApplyLocked keeps the old user id when the reply's id is not a string, so the
            // signed-in state is checked again after applying.
            if (!IsSignedIn)
                return "The sign-in did not come back whole. Show a new code and try again.";
            AuthStateChanged?.Invoke();
            return null;
        }
        catch (Exception e) { return "The sign-in could not be read: " + e.Message; }
    }

    public static void SignOut()
    {
        string? token;
        lock (_authGate)
        {
            // Any refresh holding the old generation then discards its result instead of writing
            // tokens back.
            _sessionGen++;               // stale refreshes cannot resurrect
            // Copied under the gate so the background logout still has the token after memory is
            // cleared.
            token = _accessToken;
            ClearMemory();
        }

        if (token != null)
            _ = Task.Run(async () =>
            {
                try
                {
                    // scope=local revokes the refresh token server-side;
                    // the bearer header only needs the access token's value.
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseRest.Url}/auth/v1/logout?scope=local");
                    req.Headers.Add("apikey", AnonKey);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using var _ = await SupabaseRest.Http.SendAsync(req);
                }
                catch { /* best-effort: the bearer may die with its refresh token anyway */ }
            });

        // Runs without waiting for the logout request, so the disk state matches memory at once
        // even when offline.
        DeleteSessionFile();
        AuthStateChanged?.Invoke();
    }

    /// A valid access token, rotating if it is near expiry. Never throws.
    public static async Task<string?> GetValidAccessTokenAsync()
    {
        if (!IsSignedIn) return null;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Treat the token as stale 120 seconds early, so a request started now does not reach the
        // server just after expiry. With expires_at 10000, refresh starts at 9880.
        if (!string.IsNullOrEmpty(_accessToken) && now < _expiresAtUnix - 120)
            return _accessToken;

        await RefreshInternalAsync(force: false);
        // This may still be the old token or null if the refresh failed; callers must handle a
        // null return.
        return _accessToken;
    }

    /// Rotate now, whatever the stored expiry says.
    public static Task<bool> ForceRefreshAsync() => RefreshInternalAsync(force: true);

    /// <summary>Returns true when a usable access token is held, false when no refresh could be done.</summary>
    static async Task<bool> RefreshInternalAsync(bool force)
    {
        string? refreshToken;
        long gen;
        lock (_authGate) { refreshToken = _refreshToken; gen = _sessionGen; }
        if (string.IsNullOrEmpty(refreshToken)) return false;

        // Only one refresh runs at a time. The generation and token read before the wait are
        // checked again inside it, because the token may have rotated or the session ended while
        // this caller waited.
        await RefreshLock.WaitAsync();
        try
        {
            // A caller waiting behind another's refresh must take the new
            // token, not spend its single-use refresh token a second time.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (_authGate)
            {
                // A changed generation means a sign-out or a new sign-in happened after this call
                // began; this caller's refresh token belongs to a session that no longer exists.
                if (_sessionGen != gen) return false;   // signed out meanwhile
                if (!force && !string.IsNullOrEmpty(_accessToken) && now < _expiresAtUnix - 120)
                    return true;
                // Re-read under the gate: a refresh that finished while this one waited has
                // already replaced the single-use token, and sending the old one would come back
                // as already used.
                refreshToken = _refreshToken;
            }

            try
            {
                using var doc = await AuthPostAsync("refresh_token", JsonSerializer.Serialize(new { refresh_token = refreshToken }));
                lock (_authGate)
                {
                    // A sign-out or new sign-in during the request wins; applying this reply would
                    // bring back a session the user just left.
                    if (_sessionGen != gen) return false;   // signed out during the refresh
                    ApplyLocked(doc.RootElement);
                }
                return true;
            }
            catch (AuthException e) when (e.IsSessionFatal)
            {
                // Session genuinely dead (refresh token gone stale or revoked):
                // clean logout. Only this gets the UI pushed to the door -
                // a rate limit or a transient failure must not.
                bool cleared;
                // Clear only if no sign-in replaced this session meanwhile, so a fresh session is
                // not wiped by the old one's fatal reply.
                lock (_authGate) { cleared = _sessionGen == gen; if (cleared) ClearMemory(); }
                if (cleared)
                {
                    DeleteSessionFile();
                    AuthStateChanged?.Invoke();
                    // AuthStateChanged fires first so listeners see the signed-out state before
                    // ForcedSignOut asks them to react to it.
                    ForcedSignOut?.Invoke();
                }
                return false;
            }
            catch { return false; }    // network trouble: report it, keep the session
        }
        finally { RefreshLock.Release(); }
    }

    static async Task<JsonDocument> AuthPostAsync(string grantType, string json)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseRest.Url}/auth/v1/token?grant_type={grantType}");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resp = await SupabaseRest.Http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new AuthException((int)resp.StatusCode, ExtractAuthError(body, (int)resp.StatusCode), ExtractErrorCode(body));
        return JsonDocument.Parse(body);
    }

    /// <summary>May only be called under <see cref="_authGate"/>.</summary>
    static void ApplyLocked(JsonElement root)
    {
        _accessToken = Str(root, "access_token");
        var newRefresh = Str(root, "refresh_token");
        // An empty or absent refresh token leaves the current one in place instead of signing the
        // user out.
        if (!string.IsNullOrEmpty(newRefresh))
            _refreshToken = newRefresh;    // ROTATED - never reuse the old one;
                                           // a reply without one keeps the session

        var expiresIn = root.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number ? ei.GetInt64() : 3600;
        _expiresAtUnix = root.TryGetProperty("expires_at", out var ea) && ea.ValueKind == JsonValueKind.Number ? ea.GetInt64() : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn;

        if (root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
        {
            // A reply without these fields keeps the known user instead of clearing it.
            UserId = Str(user, "id") ?? UserId;
            Email = Str(user, "email") ?? Email;
        }

        // Written while the gate is held, so two writers cannot interleave their snapshots of the
        // fields.
        Persist();
        // Deliberately no UI refresh here: callers raise AuthStateChanged
        // after releasing _authGate.
    }

    static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            var json = JsonSerializer.Serialize(new
            {
                access_token = _accessToken, refresh_token = _refreshToken,
                user_id = UserId, email = Email, expires_at = _expiresAtUnix,
            });
            // Write a temp file beside the session file, then move it over.
            var tmp = SessionPath + ".tmp";
            File.WriteAllText(tmp, json);
            // Moving over the file means a reader sees either the old or the new session, never a
            // half-written one; any failure leaves the session only in memory.
            File.Move(tmp, SessionPath, overwrite: true);
        }
        catch { }
    }

    static void ClearMemory()
    {
        _accessToken = _refreshToken = null;
        _expiresAtUnix = 0;
        UserId = Email = null;
    }

    static void DeleteSessionFile()
    {
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
    }

    static string? Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static string? ExtractErrorCode(string body)
    {
        // GoTrue's stable machine key. Absent on old or unusual builds -
        // the caller then falls back to prose, which is how this decision
        // was made before and should only fail the way it always did.
        try { using var doc = JsonDocument.Parse(body); return Str(doc.RootElement, "error_code"); }
        catch { return null; }
    }

    static string ExtractAuthError(string body, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // The first string field in this order becomes the user-facing message; a body that is
            // not JSON or has none of them gets the HTTP status text.
            foreach (var f in new[] { "error_description", "msg", "message", "error" })
                if (r.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString()!;
        }
        catch { }
        return $"Sign-in failed (HTTP {status})";
    }
}
