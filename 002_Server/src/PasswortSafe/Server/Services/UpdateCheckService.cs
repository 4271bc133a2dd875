/*
 * Refreshes the cached server update status one minute after start and then every twelve hours.
 * Each pass reads Update:AutoCheck from a fresh scope and, only when it is true, calls
 * UpdateChecker.CheckAsync with the named "updatecheck" HTTP client. The feed URL comes from
 * configuration and falls back to UpdateChecker.DefaultFeedUrl when it is empty or whitespace. The
 * setting is read on every pass, so turning it on or off takes effect at the next tick without a
 * restart.
 */
namespace PasswortSafe.Server.Services;

/// <summary>
/// Hintergrund-Update-Prüfung (nur wenn <c>Update:AutoCheck</c> aktiv ist) gegen die version.json
/// des Server-Releases. Standard: <see cref="UpdateChecker.DefaultFeedUrl"/>, überschreibbar per
/// <c>Update:FeedUrl</c>.
/// </summary>
public class UpdateCheckService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<UpdateCheckService> _log;

    public UpdateCheckService(IServiceScopeFactory scopeFactory, IHttpClientFactory httpFactory,
        IConfiguration config, ILogger<UpdateCheckService> log)
    {
        _scopeFactory = scopeFactory;
        _httpFactory = httpFactory;
        _config = config;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during the initial delay, the service returns before any check.
        try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); } catch { return; }

        using var timer = new PeriodicTimer(TimeSpan.FromHours(12));
        do
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
                // The default is false, so a missing setting leaves automatic checking off.
                var autoCheck = await settings.GetBoolAsync("Update:AutoCheck", false);
                if (autoCheck)
                {
                    var feedUrl = _config["Update:FeedUrl"];
                    if (string.IsNullOrWhiteSpace(feedUrl)) feedUrl = UpdateChecker.DefaultFeedUrl;
                    var http = _httpFactory.CreateClient("updatecheck");
                    var status = await UpdateChecker.CheckAsync(http, settings, UpdateChecker.CurrentVersion(), feedUrl, stoppingToken);
                    if (status.UpdateAvailable)
                        _log.LogInformation("Update-Prüfung: neue Server-Version {Version} verfügbar.", status.LatestVersion);
                }
            }
            catch (Exception ex)
            {
                // CheckAsync already stores fetch and parse failures itself, so this catch sees
                // what escapes it, such as failures resolving services or accessing settings. It
                // logs at information level only, and the loop goes on to the next tick.
                _log.LogInformation(ex, "Update-Prüfung fehlgeschlagen (evtl. offline).");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
