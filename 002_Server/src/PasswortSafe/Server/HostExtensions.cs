using System.Security.Claims;

namespace PasswortSafe.Server;

/// <summary>
/// UserId throws UnauthorizedAccessException when the NameIdentifier claim is missing; Guid.Parse
/// throws FormatException when it is present but not a GUID.
/// </summary>
public static class HostExtensions
{
    /// <summary>Kennung des angemeldeten Benutzers aus dem Token.</summary>
    public static Guid UserId(this ClaimsPrincipal principal) =>
        Guid.Parse(principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? throw new UnauthorizedAccessException());

    /// <summary>Eigener Scope, dessen Freigabe keine Ausnahme nach außen gibt.</summary>
    public static SafeScope CreateScopedSafe(this IServiceProvider services) => new(services.CreateScope());
}

public sealed class SafeScope(IServiceScope value) : IDisposable
{
    public IServiceScope Value { get; } = value;

    public void Dispose()
    {
        // Any exception from disposing the scope is swallowed, so Dispose never throws to the
        // caller.
        try { Value.Dispose(); } catch { /* Freigabe beim Start ist nicht kritisch */ }
    }
}

/// <summary>Sicherheits-Header für alle Antworten.</summary>
public class SecurityHeadersMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext ctx)
    {
        // The headers are set before calling next, so they are in place before the response
        // starts.
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Response.Headers["X-Frame-Options"] = "DENY";
        ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
        return next(ctx);
    }
}
