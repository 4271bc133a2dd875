using System.Net;
using System.Net.Sockets;

namespace PasswortSafe.Server.Services;

/// <summary>Namen der Ratenbegrenzungs-Richtlinien.</summary>
public sealed class RateLimitScopes
{
    /// <summary>Schlüsselabruf per Einmal-Code (/api/auth/get-key-from-otp).</summary>
    public const string KeyGuess = "key-guess";
}

public enum PortStatus { Available, PortUnavailable, UnknownError }

public enum HealthState { Healthy, Unhealthy }

/// <summary>Prüft, ob der eigene HTTPS-Port (Server:HttpsPort, Standard 7048) auf localhost Verbindungen annimmt.</summary>
public class HealthcheckService(IConfiguration cfg)
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private readonly int _port = int.TryParse(cfg["Server:HttpsPort"], out var p) ? p : 7048;

    public PortStatus CheckPort()
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(IPAddress.Loopback, _port).Wait(ConnectTimeout)
                ? PortStatus.Available
                : PortStatus.PortUnavailable;
        }
        catch (AggregateException ex) when (ex.InnerException is SocketException)
        {
            return PortStatus.PortUnavailable;   // abgewiesen: dort lauscht niemand
        }
        catch (Exception)
        {
            return PortStatus.UnknownError;
        }
    }
}

/// <summary>
/// Wachsende Wartezeit nach falschen Einmal-Codes beim Schlüsselabruf. Der Zähler gilt serverweit
/// und über Anfragen hinweg (statisch); <see cref="RetryAfterSeconds"/> zeigt beim Erzeugen die noch
/// verbleibende Wartezeit, nach <see cref="Register"/> die neu verhängte.
/// </summary>
public class GetKeyRateLimiterService
{
    private const int MaxSeconds = 900;
    private static readonly object Gate = new();
    private static int _failures;
    private static DateTimeOffset _blockedUntil;

    public GetKeyRateLimiterService()
    {
        lock (Gate)
            RetryAfterSeconds.value = Math.Max(0, (int)Math.Ceiling((_blockedUntil - DateTimeOffset.UtcNow).TotalSeconds));
    }

    /// <summary>Wartezeit in Sekunden (0 = keine).</summary>
    public RetryAfter RetryAfterSeconds { get; } = new();

    /// <summary>Zählt einen Fehlversuch; liefert die Wartezeit: 1, 2, 4, … Sekunden, höchstens 15 Minuten.</summary>
    public int Register()
    {
        lock (Gate)
        {
            _failures++;
            var seconds = Math.Min(MaxSeconds, 1 << Math.Min(_failures - 1, 10));
            _blockedUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
            return seconds;
        }
    }

    /// <summary>Nach erfolgreichem Abruf: Zähler und Wartezeit löschen.</summary>
    public void Reset()
    {
        lock (Gate)
        {
            _failures = 0;
            _blockedUntil = default;
        }
        RetryAfterSeconds.value = 0;
    }

    public sealed class RetryAfter
    {
        public int value;
    }
}
