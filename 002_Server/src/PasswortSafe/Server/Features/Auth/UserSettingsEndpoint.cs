/*
 * Stores each account's personal settings as one JSON dictionary of string keys and values in the
 * settings store, under a key built from the user's id. Both endpoints first resolve the current
 * user and answer 401 if there is none. Reading turns the stored JSON back into a dictionary, or
 * an empty one if nothing was saved. Writing checks the whole dictionary against fixed limits and
 * then replaces the stored value in one step.
 */
using System.Security.Claims;
using System.Text.Json;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features.Auth;

/// <summary>Persönliche Einstellungen: je Konto ein Eintrag "User:{id}:Settings" (JSON) in der Tabelle Settings.</summary>
public static class UserSettingsEndpoint
{
    /// <summary>
    /// Limits on one save: the number of entries, the length of each key and the length of each
    /// value.
    /// </summary>
    private const int MaxEntries = 100;
    private const int MaxKeyLength = 64;
    private const int MaxValueLength = 4000;

    /// <summary>
    /// One store key per account, so accounts never share settings; a user's Guid is placed between
    /// the fixed prefix and suffix.
    /// </summary>
    private static string Key(Guid userId) => $"User:{userId}:Settings";

    public static async Task<IResult> GetSettingsAsync(ClaimsPrincipal principal, AppDbContext db, SettingsService settings)
    {
        var user = await AuthEndpointsService.CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        var json = await settings.GetAsync(Key(user.Id));
        // A null or empty stored value means nothing was saved yet; a stored JSON null also gives
        // null here, and both cases fall back to an empty dictionary.
        var values = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        return Results.Ok(new UserSettings(values ?? []));
    }

    /// <summary>Ersetzt die Einstellungen des Kontos vollständig.</summary>
    public static async Task<IResult> SetSettingsAsync(UserSettings req, ClaimsPrincipal principal, AppDbContext db, SettingsService settings)
    {
        var user = await AuthEndpointsService.CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // A request without Values counts as empty, so saving it removes every setting.
        var values = req.Values ?? [];
        // One bad entry rejects the whole request. For example, 101 entries, a 65-character key, a
        // whitespace-only key or a null value all give 400.
        if (values.Count > MaxEntries || values.Any(v => string.IsNullOrWhiteSpace(v.Key) || v.Key.Length > MaxKeyLength
                                                         || v.Value is null || v.Value.Length > MaxValueLength))
            return Results.BadRequest(new ApiError(ErrorMessageService.SettingsTooLarge));
        // Replaces the stored value, so keys the client leaves out are dropped.
        await settings.SetAsync(Key(user.Id), JsonSerializer.Serialize(values));
        return Results.Ok(new UserSettings(values));
    }
}
