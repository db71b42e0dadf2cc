/*
 * Keeps a small settings record in step between ConfigManager and a JSON object stored under the
 * signed-in user's id, copying whichever side carries the later timestamp. SyncAsync is the entry
 * point: it checks sign-in, fetches the object while holding Gate, parses it and asks Decide which
 * way to go. Take copies the stored values into ConfigManager and raises Applied, while Push
 * uploads a Snapshot of the local values. LocalChanged stamps each local edit and schedules a
 * delayed SyncAsync, and every outcome is recorded in LastResult.
 */
using System.Globalization;
using System.Text.Json;

namespace basictranscription_csharp;

/// <summary>
/// Keeps the API keys, vocabulary and languages in step with a copy
/// stored under the signed-in account. Whichever side was changed last
/// wins.
/// </summary>
public static class AccountSettings
{
    private const string Bucket = "calvitor-drive";

    /// <summary>
    /// The pending delayed push. Each LocalChanged cancels it and replaces it, so only the latest
    /// schedule reaches SyncAsync.
    /// </summary>
    private static CancellationTokenSource? _pushDelay;

    /// <summary>
    /// A one-slot semaphore, so only one SyncAsync reads or writes the stored copy at a time; a
    /// second call waits instead of overlapping.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// One object per user id; both the read and the write in SyncAsync use this same path.
    /// </summary>
    private static string ObjectPath(string uid) => $"{Bucket}/users/{uid}/basictranscription/settings.json";

    /// <summary>
    /// Raised after settings from the account replaced the local ones.
    /// </summary>
    public static event Action? Applied;

    /// <summary>
    /// What the last sync did: "signed out", "failed", "took", "pushed"
    /// or "same".
    /// </summary>
    public static string LastResult { get; private set; } = "";

    public sealed class Stored
    {
        public string OpenAIKey { get; set; } = "";
        public string GeminiKey { get; set; } = "";
        public string Vocabulary { get; set; } = "";
        public string AutoLanguages { get; set; } = "";
        /// <summary>
        /// A round-trip UTC string as written by Now, read back by TryTime and compared in Decide.
        /// </summary>
        public string UpdatedAt { get; set; } = "";
    }

    public enum Step
    {
        Nothing = 0,
        Take = 1,
        Push = 2,
    }

    /// <summary>
    /// Which way to copy, given the stored copy (null when there is none)
    /// and the local change time.
    /// </summary>
    public static Step Decide(Stored? cloud, string localUpdatedAt, bool localHasAny)
    {
        // With no stored copy, push only when there is something worth uploading (a key or
        // vocabulary), so an empty install creates no record.
        if (cloud == null)
            return localHasAny ? Step.Push : Step.Nothing;

        // A missing or unparseable local stamp means nothing was ever edited locally, so the
        // stored copy wins.
        if (!TryTime(localUpdatedAt, out var local))
            return Step.Take;

        // The stored copy's time is unusable but the local one is valid, so the local values
        // replace it.
        if (!TryTime(cloud.UpdatedAt, out var remote))
            return Step.Push;

        // For example, remote 10:05Z against local 10:00Z gives Take; equal times give Nothing.
        if (remote > local) return Step.Take;
        if (local > remote) return Step.Push;
        return Step.Nothing;
    }

    public static async Task SyncAsync()
    {
        if (!MonkAuth.IsSignedIn || MonkAuth.UserId is not { } uid)
        {
            LastResult = "signed out";
            return;
        }

        await Gate.WaitAsync();
        try
        {
            // A null response means the request itself did not complete; otherwise it carries the
            // status and body.
            if (await SupabaseRest.StorageGetAsync(ObjectPath(uid)) is not { } response)
            {
                LastResult = "failed";
                return;
            }

            var (status, body) = response;

            Stored? cloud = null;
            // Only 200 yields a stored copy; a not-found answer leaves cloud null, and any other
            // status fails without touching local settings.
            if (status == 200)
            {
                cloud = JsonSerializer.Deserialize<Stored>(body);
            }
            else if (!IsNotFound(status, body))
            {
                LastResult = "failed";
                return;
            }

            bool localHasAny = ConfigManager.WhisperApiKey.Length > 0
                || ConfigManager.GeminiApiKey.Length > 0
                || ConfigManager.Vocabulary.Length > 0;

            switch (Decide(cloud, ConfigManager.SettingsUpdatedAt, localHasAny))
            {
                case Step.Take:
                    // Decide returns Take only when cloud is non-null, so the null-forgiving
                    // operator holds.
                    Take(cloud!);
                    LastResult = "took";
                    Applied?.Invoke();
                    return;

                case Step.Push:
                    // The valid local stamp is reused so both copies carry the same time; a fresh
                    // stamp is saved locally below, so the next sync compares equal and reports
                    // "same".
                    var at = TryTime(ConfigManager.SettingsUpdatedAt, out _) ? ConfigManager.SettingsUpdatedAt : Now();
                    if (!await SupabaseRest.StoragePutAsync(ObjectPath(uid), JsonSerializer.Serialize(Snapshot(at))))
                    {
                        LastResult = "failed";
                        return;
                    }
                    if (ConfigManager.SettingsUpdatedAt != at)
                    {
                        ConfigManager.SettingsUpdatedAt = at;
                        ConfigManager.Save();
                    }
                    LastResult = "pushed";
                    return;

                default:
                    LastResult = "same";
                    return;
            }
        }
        catch
        {
            // Any exception, such as malformed JSON or a network error, is reported as "failed".
            LastResult = "failed";
        }
        finally
        {
            // Released in finally, so the early returns inside try also free the gate.
            Gate.Release();
        }
    }

    /// <summary>
    /// Stamps a local change and pushes it two seconds later, so a run of
    /// edits goes up as one.
    /// </summary>
    public static void LocalChanged()
    {
        ConfigManager.SettingsUpdatedAt = Now();
        ConfigManager.Save();

        // Debounce: edits at 0 s and 1 s cancel the first delay, and one push runs at about 3 s.
        _pushDelay?.Cancel();
        var cts = _pushDelay = new CancellationTokenSource();
        Task.Delay(TimeSpan.FromSeconds(2), cts.Token).ContinueWith(t =>
        {
            // ContinueWith with default options also runs after cancellation, hence this check;
            // SyncAsync is not awaited and records its own outcome.
            if (!t.IsCanceled)
                _ = SyncAsync();
        }, TaskScheduler.Default);
    }

    private static void Take(Stored cloud)
    {
        // Empty stored keys do not wipe local keys, but vocabulary and languages are replaced even
        // when empty.
        if (cloud.OpenAIKey.Length > 0)
            ConfigManager.WhisperApiKey = cloud.OpenAIKey;
        if (cloud.GeminiKey.Length > 0)
            ConfigManager.GeminiApiKey = cloud.GeminiKey;
        ConfigManager.Vocabulary = cloud.Vocabulary;
        ConfigManager.AutoLanguages = cloud.AutoLanguages;
        ConfigManager.Language = "auto";
        // Adopting the stored stamp makes the next Decide see equal times.
        ConfigManager.SettingsUpdatedAt = cloud.UpdatedAt;
        ConfigManager.Save();
    }

    /// <summary>
    /// AutoLanguages is taken from Utilities.ExpectedLanguages, joined with commas, not from
    /// ConfigManager.AutoLanguages.
    /// </summary>
    private static Stored Snapshot(string updatedAt) => new()
    {
        OpenAIKey = ConfigManager.WhisperApiKey,
        GeminiKey = ConfigManager.GeminiApiKey,
        Vocabulary = ConfigManager.Vocabulary,
        AutoLanguages = string.Join(",", Utilities.ExpectedLanguages()),
        UpdatedAt = updatedAt
    };

    /// <summary>
    /// A missing object counts as not found by status 404 or by either phrase in the body,
    /// case-insensitive, whatever the status.
    /// </summary>
    private static bool IsNotFound(int status, string body)
        => status == 404
           || body.Contains("not_found", StringComparison.OrdinalIgnoreCase)
           || body.Contains("Object not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// AssumeUniversal treats strings without a zone as UTC, and AdjustToUniversal converts
    /// offsets, so Decide compares on one clock; an empty string fails.
    /// </summary>
    private static bool TryTime(string s, out DateTime t)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t);

    /// <summary>
    /// The "o" format writes a UTC value ending in Z, which TryTime reads back to the same instant.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
}
