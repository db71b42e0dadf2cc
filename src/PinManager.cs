using System.Globalization;
using System.IO;

namespace basictranscription_csharp;

/// <summary>
/// Manages whether a transcription is "pinned" (kept out of cleanup and sorted
/// to the top of the history list), and the transcription's last-interaction
/// time (the "heat" signal). Each flag is a plain marker file next to the
/// transcription — <c>output_{ts}.txt.pinned</c> — and the time signal is
/// <c>output_{ts}.txt.heat</c>, a plain decimal file holding a Unix-milliseconds
/// timestamp.
///
/// <para><b>Hyper-pinned</b> (<c>.hyperpinned</c>) follows the same plain-file
/// convention. A hyper-pinned transcription is pinned as well (hyper-pinning
/// also writes <c>.pinned</c>, see <see cref="SetHyperPinned"/>) and is listed by
/// <see cref="GetHyperPinnedTxtPaths"/> so cleanup can keep it.</para>
/// </summary>
public static class PinManager
{
    /// <summary>
    /// Returns false for a null or empty path and for any I/O error, so callers never need their
    /// own guard or try.
    /// </summary>
    public static bool IsPinned(string? txtPath)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return false;
        }
        try
        {
            return File.Exists(txtPath + ".pinned");
        }
        catch
        {
            return false;
        }
    }

    public static void SetPinned(string? txtPath, bool pinned)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return;
        }
        // Only the marker's existence counts; it is written empty and its contents are never read.
        string markerPath = txtPath + ".pinned";
        try
        {
            if (pinned)
            {
                // Skipping the write when the marker already exists keeps pinning idempotent and
                // leaves the file untouched.
                if (!File.Exists(markerPath))
                {
                    File.WriteAllBytes(markerPath, []);
                }
            }
            else if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch
        {
            // Pinning is a convenience, not something worth interrupting the user over.
        }
    }

    /// <summary>Flips the pinned state and returns the new state (true = pinned).</summary>
    public static bool Toggle(string? txtPath)
    {
        // Read-then-write is not atomic, so two concurrent toggles on the same path can both land
        // on the same state.
        bool newState = !IsPinned(txtPath);
        SetPinned(txtPath, newState);
        return newState;
    }

    public static bool IsHyperPinned(string? txtPath)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return false;
        }
        try
        {
            return File.Exists(txtPath + ".hyperpinned");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hyper-pinning always also sets the plain pinned flag (via-pinned for
    /// free — every place that already reads <c>IsPinned</c> also sees a
    /// hyper-pinned file as pinned, with no second check needed). Un-hyper-
    /// pinning only clears <c>.hyperpinned</c>; it deliberately leaves
    /// <c>.pinned</c> alone, since the item was still pinned before it was
    /// hyper-pinned and the user hasn't asked to un-pin it entirely.
    /// </summary>
    public static void SetHyperPinned(string? txtPath, bool pinned)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return;
        }
        string markerPath = txtPath + ".hyperpinned";
        try
        {
            if (pinned)
            {
                if (!File.Exists(markerPath))
                {
                    File.WriteAllBytes(markerPath, []);
                }
                // Sets the plain pin even when the hyper-pin marker already existed, so a
                // hyper-pinned item whose .pinned was removed gets it back.
                SetPinned(txtPath, true);
            }
            else if (File.Exists(markerPath))
            {
                // The .pinned marker stays, so un-hyper-pinning leaves the item still pinned.
                File.Delete(markerPath);
            }
        }
        catch
        {
            // Same convenience-not-interruption posture as SetPinned above.
        }
    }

    /// <summary>Flips the hyper-pinned state (which also sets the plain pinned flag) and returns the new hyper-pin state (true = hyper-pinned).</summary>
    public static bool ToggleHyperPin(string? txtPath)
    {
        // Only the hyper-pin state decides the flip; the plain pin never affects which way this
        // goes.
        bool newState = !IsHyperPinned(txtPath);
        SetHyperPinned(txtPath, newState);
        return newState;
    }

    /// <summary>
    /// Every saved <c>.txt</c> with a <c>.hyperpinned</c> marker next to it, for
    /// cleanup to seed its keep-set from — the marker file is found on its own,
    /// so a recording that fell out of whatever window the caller would
    /// otherwise iterate still survives.
    /// </summary>
    public static List<string> GetHyperPinnedTxtPaths()
    {
        List<string> paths = [];
        try
        {
            // Only the top level of the save folder is scanned; markers in subfolders are not
            // found.
            string dir = ConfigManager.SavePath;
            if (!Directory.Exists(dir))
            {
                return paths;
            }
            foreach (string markerPath in Directory.GetFiles(dir, "*.hyperpinned"))
            {
                // ".hyperpinned" is 12 chars — strip both the extension and the
                // original dot so this lands back on "output_{ts}.txt".
                string txtPath = markerPath[..^".hyperpinned".Length];
                // A marker whose .txt is gone is skipped, so an orphaned marker never puts a
                // missing file into the keep-set.
                if (File.Exists(txtPath))
                {
                    paths.Add(txtPath);
                }
            }
        }
        catch
        {
            // Best-effort: if the save dir can't be enumerated, the list is
            // returned with whatever was found so far.
        }
        return paths;
    }

    /// <summary>
    /// Note keys (file stems) of the hyper-pinned notes in the save folder, matched the way
    /// note keys are compared elsewhere: ignoring case.
    /// </summary>
    public static HashSet<string> HyperPinnedNotes =>
        GetHyperPinnedTxtPaths().Select(p => Path.GetFileNameWithoutExtension(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The list-row pin is the plain <c>.pinned</c> marker.</summary>
    public static bool IsNoteSidebarPinned(string? txtPath) => IsPinned(txtPath);

    // ==================== HEAT / SORT-RECENCY SIGNAL ====================

    /// <summary>
    /// Records that the user just interacted with this transcription (copied,
    /// hid, un-hid, etc.) by writing the current time to its <c>.heat</c> file.
    /// This is the "heat" signal's single write path — it deliberately knows
    /// nothing about what kind of interaction it was.
    /// </summary>
    public static void RecordInteraction(string? txtPath)
    {
        // Stored in Unix milliseconds, e.g. a value near 1.7e12, as one plain decimal line.
        WriteHeat(txtPath, DateTimeOffset.Now.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Writes a heat timestamp directly, for callers that need to restore one
    /// they previously read with <see cref="GetLastInteractionMs"/> rather than
    /// record a fresh interaction — e.g. undoing a delete that should restore
    /// the previous timestamp exactly rather than treating it as a brand-new
    /// interaction.
    /// </summary>
    public static void WriteHeat(string? txtPath, long unixMs)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return;
        }
        try
        {
            // Overwrites any earlier value, so only the latest interaction is kept.
            File.WriteAllText(txtPath + ".heat", unixMs.ToString());
        }
        catch
        {
            // Same silent-failure posture as the rest of PinManager.
        }
    }

    /// <summary>
    /// Removes this transcription's heat file entirely, so everything that
    /// reads it falls back to its normal "no signal" default.
    /// </summary>
    public static void ClearHeat(string? txtPath)
    {
        if (string.IsNullOrEmpty(txtPath))
        {
            return;
        }
        try
        {
            string heatPath = txtPath + ".heat";
            if (File.Exists(heatPath))
            {
                File.Delete(heatPath);
            }
        }
        catch
        {
            // Same silent-failure posture as the rest of PinManager.
        }
    }

    /// <summary>
    /// Last explicit user interaction (Unix ms), or 0 when there's no heat
    /// signal — callers treat 0 as "unknown".
    /// </summary>
    public static long GetLastInteractionMs(string? txtPath)
    {
        // A null path needs no early return: it concatenates to ".heat", which is then looked up
        // in the working directory.
        try
        {
            string heatPath = txtPath + ".heat";
            if (!File.Exists(heatPath))
            {
                return 0;
            }
            // Whitespace is trimmed before parsing; any content that does not parse as a long
            // reads as 0, the same as a missing file.
            return long.TryParse(File.ReadAllText(heatPath).Trim(), out long ms) ? ms : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Reads a saved window geometry, or null if none is stored for this transcription.</summary>
    public static (double X, double Y, double W, double H)? GetLayout(string txtPath)
    {
        try
        {
            string layoutPath = txtPath + ".layout";
            if (!File.Exists(layoutPath))
            {
                return null;
            }
            // Expects exactly four InvariantCulture numbers, e.g. "100|200|640|480"; any other
            // count gives null rather than a partial layout.
            string[] parts = File.ReadAllText(layoutPath).Trim().Split('|');
            if (parts.Length != 4)
            {
                return null;
            }
            // A field that fails to parse throws into the catch below, so a damaged file reads as
            // having no layout.
            return (
                double.Parse(parts[0], CultureInfo.InvariantCulture),
                double.Parse(parts[1], CultureInfo.InvariantCulture),
                double.Parse(parts[2], CultureInfo.InvariantCulture),
                double.Parse(parts[3], CultureInfo.InvariantCulture));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The raw pipe-delimited <c>x|y|w|h</c> layout string exactly as last saved
    /// (same format <see cref="SaveLayout"/> writes and <see cref="GetLayout"/>
    /// parses) — for carrying a layout forward unchanged to a fresh .txt without
    /// the float round-trip <c>GetLayout</c> + <c>SaveLayout</c> would introduce,
    /// and without needing this file to know how to format numbers at all.
    /// </summary>
    public static string? ReadLayoutRaw(string txtPath)
    {
        try
        {
            string layoutPath = txtPath + ".layout";
            // Trimmed the same way GetLayout trims, so a raw copy and a parsed read see the same
            // text.
            return File.Exists(layoutPath) ? File.ReadAllText(layoutPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a raw layout string (same format <see cref="ReadLayoutRaw"/>
    /// returns, from <see cref="GetLayout"/>'s tuple or anywhere else) to this
    /// transcription's layout file — empty/whitespace clears it instead, matching
    /// the rest of PinManager's "absence of the file is a valid state" convention.
    /// </summary>
    public static void WriteLayoutRaw(string txtPath, string layout)
    {
        try
        {
            string layoutPath = txtPath + ".layout";
            // A blank layout removes the file instead of writing an empty one that GetLayout would
            // reject anyway.
            if (string.IsNullOrWhiteSpace(layout))
            {
                if (File.Exists(layoutPath))
                {
                    File.Delete(layoutPath);
                }
                return;
            }
            File.WriteAllText(layoutPath, layout);
        }
        catch
        {
            // Same silent-failure posture as the rest of PinManager.
        }
    }

    /// <summary>Persists a window geometry for this transcription, keyed to its .txt path.</summary>
    public static void SaveLayout(string txtPath, double x, double y, double w, double h)
    {
        try
        {
            // InvariantCulture keeps '.' as the decimal separator, so a locale using ',' cannot
            // produce something that looks like extra fields.
            var ci = CultureInfo.InvariantCulture;
            File.WriteAllText(
                txtPath + ".layout",
                $"{x.ToString(ci)}|{y.ToString(ci)}|{w.ToString(ci)}|{h.ToString(ci)}");
        }
        catch
        {
            // Same silent-failure posture as the rest of PinManager.
        }
    }
}
