/*
 * Fetches a JSON version feed and stores the raw response, a timestamp and any error text through
 * the settings service. It then turns the stored copy into a ServerUpdateStatusDto. CheckAsync
 * always builds its result through BuildStatusAsync, so a fresh check and a cached read give the
 * same shape. When a check fails, the previously stored feed JSON is kept, so the last good result
 * is still reported next to the new error.
 */
using System.Reflection;
using System.Text.Json;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Update-Prüfung gegen die version.json. Kanal-URL-Map `urls.full`/`urls.free`.
/// </summary>
public static class UpdateChecker
{
    public const string DefaultFeedUrl = "https://updates.example/version.json";

    /// <summary>
    /// Case-insensitive matching lets the lowercase record properties bind to feed keys in any
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Version der laufenden Server-Assembly (Major.Minor.Build).</summary>
    public static string CurrentVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        if (v == null) return "1.1.103";
        return $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Host-Aufruf: ruft <paramref name="feedUrl"/> ab, parst und persistiert JSON + Zeitstempel in
    /// den Server-Einstellungen. Liefert den aufbereiteten Status (Erfolg oder Fehler).
    /// <paramref name="currentVersion"/> ist die Version der aufrufenden Host-Assembly.
    /// </summary>
    public static async Task<ServerUpdateStatusDto> CheckAsync(HttpClient http, SettingsService settings, string currentVersion, string feedUrl, CancellationToken ct = default)
    {
        try
        {
            var json = await http.GetStringAsync(feedUrl, ct);
            var feed = JsonSerializer.Deserialize<Feed>(json, JsonOpts);
            // The feed is validated before anything is stored, so an unparsable feed never
            // replaces the cached copy. The exception sends control into the error branch.
            if (feed?.latest == null || !Version.TryParse(feed.latest, out _))
                throw new InvalidOperationException("Ungültige version.json (kein gültiges 'latest').");
            await settings.SetAsync("Update:LastResultJson", json);
            await settings.SetAsync("Update:CheckedAt", DateTimeOffset.UtcNow.ToString("o"));
            await settings.SetAsync("Update:LastError", "");
        }
        catch (Exception ex)
        {
            await settings.SetAsync("Update:CheckedAt", DateTimeOffset.UtcNow.ToString("o"));
            // Shorten caps the stored error text at 200 characters.
            await settings.SetAsync("Update:LastError", Shorten(ex.Message));
        }

        return await BuildStatusAsync(settings, currentVersion);
    }

    /// <summary>Liest das zuletzt gecachte Ergebnis (sofortige Anzeige ohne Netzwerk).</summary>
    public static async Task<ServerUpdateStatusDto> BuildStatusAsync(SettingsService settings, string currentVersion)
    {
        var checkedStr = await settings.GetAsync("Update:CheckedAt", null);
        // An unset or malformed timestamp gives null instead of throwing.
        DateTimeOffset? checkedAt = DateTimeOffset.TryParse(checkedStr, out var d) ? d : null;
        var error = await settings.GetAsync("Update:LastError", null);
        if (string.IsNullOrWhiteSpace(error)) error = null;

        var raw = await settings.GetAsync("Update:LastResultJson", null);
        Feed? feed = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Corrupt cached JSON is treated the same as having no cache.
            try { feed = JsonSerializer.Deserialize<Feed>(raw, JsonOpts); } catch { }
        }
        if (feed?.latest == null)
            return new ServerUpdateStatusDto(currentVersion, null, false, false, null, checkedAt, error, Array.Empty<ChangelogItem>());

        // Only changelog entries newer than the running version are kept. For example, when
        // running 1.2.0 with entries 1.1.9, 1.2.0 and 1.3.0, only 1.3.0 is kept. Entries with a
        // null or unparsable version are skipped.
        var newer = (feed.changelog ?? Array.Empty<FeedEntry>())
            .Where(e => e?.version != null && IsNewer(e.version, currentVersion))
            .Select(e => new ChangelogItem(e!.version!, e.notes ?? ""))
            .ToArray();

        // Nach Edition aufgelöste Download-URL.
        var edition = Security.Edition.IsPrivate ? "free" : "full";
        // Uses the edition's entry from urls when it exists and is not blank, and otherwise the
        // generic url.
        var resolvedUrl = feed.urls != null && feed.urls.TryGetValue(edition, out var u) && !string.IsNullOrWhiteSpace(u)
            ? u
            : feed.url;
        return new ServerUpdateStatusDto(
            currentVersion,
            feed.latest,
            IsNewer(feed.latest, currentVersion),
            feed.security,
            resolvedUrl,
            checkedAt, error, newer);
    }

    private static bool IsNewer(string candidate, string current)
    {
        if (!Version.TryParse(candidate, out var c)) return false;
        // If the current version cannot be parsed, any parsable candidate counts as newer.
        return !Version.TryParse(current, out var cur) || c > cur;
    }

    private static string Shorten(string s) => s.Length <= 200 ? s : s[..200];

    private record Feed(string? latest, string? released, string? url, bool security, FeedEntry[]? changelog,
        Dictionary<string, string>? urls = null);
    private record FeedEntry(string? version, string? notes);
}
