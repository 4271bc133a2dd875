/*
 * Manages the login-page branding. Text and link fields are validated, trimmed and stored as
 * settings, and the logo is kept as a base64 data URI under one key. An upload reads the raw body
 * or the first form file up to a size cap and is accepted only when its leading bytes match a
 * known raster image signature. The image route parses the data URI back, checks the signature
 * again and returns the bytes.
 */
using System.Text.RegularExpressions;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features.Auth;

public static class HttpConstants
{
    public const string Index = "index.html";
}

/// <summary>
/// Branding der Anmeldeseite: schreibt die Schlüssel, die GET /api/branding liest (Branding:FooterText, PrivacyUrl,
/// HomepageUrl, AccentColor, CustomerName). Das Logo liegt als Data-URI in Branding:LogoDataUri.
/// </summary>
public static partial class SetupEndpointsService
{
    /// <summary>
    /// 524288 bytes, used both as the read cap in ReadLimitedAsync and as the final size check.
    /// </summary>
    private const int MaxLogoBytes = 512 * 1024;
    private const string LogoKey = "Branding:LogoDataUri";

    public static async Task<IResult> SetBrandingAsync(SaveBrandingRequest req, SettingsService settings)
    {
        // Text lengths are checked on the untrimmed values, while PutAsync stores trimmed ones.
        // The accent color is trimmed before matching.
        if (req.FooterText?.Length > 200 || req.CustomerName?.Length > 100
            || !IsWebLink(req.PrivacyUrl) || !IsWebLink(req.HomepageUrl)
            || (!string.IsNullOrWhiteSpace(req.AccentColor) && !AccentColor().IsMatch(req.AccentColor.Trim())))
            return Results.BadRequest(new ApiError(ErrorMessageService.BrandingInvalid));

        // Leere Angaben entfernen den Eintrag, dann gilt wieder der Standard (z. B. die Fußzeile).
        await PutAsync(settings, "Branding:FooterText", req.FooterText);
        await PutAsync(settings, "Branding:PrivacyUrl", req.PrivacyUrl);
        await PutAsync(settings, "Branding:HomepageUrl", req.HomepageUrl);
        await PutAsync(settings, "Branding:AccentColor", req.AccentColor);
        await PutAsync(settings, "Branding:CustomerName", req.CustomerName);
        return Results.NoContent();
    }

    /// <summary>Logo hochladen (nur Administratoren): Datei im Formular oder Bild als Anfrage-Inhalt.</summary>
    public static async Task<IResult> PostBrandingImageAsync(HttpContext http, IWebHostEnvironment env, SettingsService settings)
    {
        var db = http.RequestServices.GetRequiredService<AppDbContext>();
        // The role check happens inside the handler: no active user gives 401, and a non-admin
        // gets 403.
        var caller = await AuthEndpointsService.CurrentUserAsync(http.User, db);
        if (caller is null) return Results.Unauthorized();
        if (!caller.IsAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);

        byte[] bytes;
        // For form uploads only the first file is used; any further files are ignored.
        if (http.Request.HasFormContentType)
        {
            var file = (await http.Request.ReadFormAsync(http.RequestAborted)).Files.FirstOrDefault();
            if (file is null) return Results.BadRequest(new ApiError(ErrorMessageService.ImageInvalid));
            await using var stream = file.OpenReadStream();
            bytes = await ReadLimitedAsync(stream, http.RequestAborted);
        }
        else bytes = await ReadLimitedAsync(http.Request.Body, http.RequestAborted);
        var mime = ImageType(bytes);
        // An unknown signature and an oversized image get the same ImageInvalid response.
        if (mime is null || bytes.Length > MaxLogoBytes) return Results.BadRequest(new ApiError(ErrorMessageService.ImageInvalid));

        // The MIME type comes from the detected signature, not from the request's content type.
        await settings.SetAsync(LogoKey, $"data:{mime};base64,{Convert.ToBase64String(bytes)}");
        return Results.NoContent();
    }

    /// <summary>Liefert das Logo als Bild (öffentlich, wie /api/branding).</summary>
    public static async Task<IResult> GetBrandingImageAsync(HttpContext http, IWebHostEnvironment env, SettingsService settings)
    {
        var uri = await settings.GetAsync(LogoKey);
        var comma = uri?.IndexOf(',') ?? -1;
        // The value must start with "data:" and contain a comma, with ";base64" directly before
        // that comma; anything else gives 404.
        if (uri is null || !uri.StartsWith("data:") || comma < 0 || !uri[..comma].EndsWith(";base64")) return Results.NotFound();
        byte[] bytes;
        // Corrupt base64 gives 404 instead of an exception.
        try { bytes = Convert.FromBase64String(uri[(comma + 1)..]); }
        catch (FormatException) { return Results.NotFound(); }
        // The signature is checked again, so a stored value that is not a recognized image is
        // never served.
        var mime = ImageType(bytes);
        if (mime is null) return Results.NotFound();
        // no-cache makes browsers revalidate, so a replaced logo appears without a stale copy.
        http.Response.Headers.CacheControl = "no-cache";
        return Results.File(bytes, mime);
    }

    public static async Task<IResult> DeleteBrandingImageAsync(SettingsService settings, IWebHostEnvironment env)
    {
        // RemoveAsync does nothing when no logo is stored, so deleting twice also returns 204.
        await settings.RemoveAsync(LogoKey);
        return Results.NoContent();
    }

    /// <summary>Liest höchstens MaxLogoBytes + 1 Bytes: mehr heißt zu groß.</summary>
    private static async Task<byte[]> ReadLimitedAsync(Stream source, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The length is checked before each read, so reading stops after the first chunk that
        // passes the cap. Example: a 600 KB body reaches 491520 bytes after six chunks and 573440
        // after the seventh; the loop ends, and the caller rejects the data as too large.
        while (buffer.Length <= MaxLogoBytes && (read = await source.ReadAsync(chunk, ct)) > 0)
            buffer.Write(chunk, 0, read);
        return buffer.ToArray();
    }

    private static async Task PutAsync(SettingsService settings, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) await settings.RemoveAsync(key);
        else await settings.SetAsync(key, value.Trim());
    }

    private static bool IsWebLink(string? url) => string.IsNullOrWhiteSpace(url)
        || (url.Length <= 500 && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp));

    /// <summary>Bildtyp anhand der Signatur; SVG wird nicht angenommen (könnte Skript enthalten).</summary>
    private static string? ImageType(byte[] b) => b switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
        _ => null
    };

    /// <summary>
    /// "#0af" and "#00AAFF" match, while "#00AAF" and "00AAFF" do not.
    /// </summary>
    [GeneratedRegex("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex AccentColor();
}
