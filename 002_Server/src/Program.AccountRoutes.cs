/*
 * Registers the services behind the account, vault, department, send and administration routes,
 * then wires their middleware and HTTP endpoints onto the app. AddAccountServices must run on the
 * builder before Build; MapAccountRoutes runs on the built app after the main startup pipeline, so
 * its CORS, rate-limiter and static-file middleware follow authentication. Most routes only bind
 * the request body, route values, the caller's ClaimsPrincipal and scoped services, then hand off
 * to a static *EndpointsService method that produces the IResult. The setup, refresh, trash,
 * greylist, schedule and fallback handlers do their work inline against AppDbContext. Admin routes
 * are gated by Roles.AdminPolicy.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Features;
using PasswortSafe.Server.Features.Admin;
using PasswortSafe.Server.Features.Auth;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

internal partial class Program
{
    /// <summary>Dienste der Konto-, Tresor-, Abteilungs-, Versand- und Verwaltungs-Routen (vor Build).</summary>
    internal static void AddAccountServices(WebApplicationBuilder builder)
    {
        // Registers IHttpClientFactory so services resolved from the container can create pooled
        // HttpClient instances.
        builder.Services.AddHttpClient();

        // Singletons live for the whole process, so the policy names and the port health check are
        // shared by every request.
        builder.Services.AddSingleton<RateLimitScopes>();
        builder.Services.AddSingleton<HealthcheckService>();
        // Scoped, so each request resolves its own instance; the get-key route registers failed
        // attempts and resets it on success.
        builder.Services.AddScoped<GetKeyRateLimiterService>();

        // Key storage location, lifetime and application name come from the AddDataProtection call
        // in the main startup code; this call adds no settings of its own.
        builder.Services.AddDataProtection();

        builder.Services.AddProblemDetails();
        // AddAuthorization may be called more than once; each delegate adds to the same
        // AuthorizationOptions.
        builder.Services.AddAuthorization(options =>
        {
            // Every admin route below that uses RequireAuthorization(Roles.AdminPolicy) is served
            // only when the authenticated principal carries the Admin role.
            options.AddPolicy(Roles.AdminPolicy, policy => { policy.RequireRole(Roles.Admin); });
        });

        builder.Services.AddCors(options =>
        {
            // Applied by UseCors("pc") in MapAccountRoutes; it admits only the two listed loopback
            // origins on one local port.
            options.AddPolicy("pc", policy =>
            {
                policy.WithOrigins("http://127.0.0.1:5180", "http://localhost:5180");

                // Credentials are not allowed for this policy, so browser calls from these origins
                // cannot send cookies across origins.
                policy.AllowAnyHeader().AllowAnyMethod();
            });
        });

        // Rate-limiter options delegates accumulate, so this policy sits next to the login policy
        // added in the main startup code.
        builder.Services.AddRateLimiter(options =>
        {
            // Rejected requests get 429 instead of the middleware's default 503.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // All callers share the single "global" partition: the sixth request inside a
            // 30-second window is rejected with 429, whoever sends it, until the window resets.
            options.AddPolicy<string>(RateLimitScopes.KeyGuess, _ =>
                RateLimitPartition.GetFixedWindowLimiter("global", _ => new FixedWindowRateLimiterOptions
                { Window = TimeSpan.FromSeconds(30), PermitLimit = 5 }));
        });

        // Scoped crypto, token and AD services: each HTTP request gets fresh instances that share
        // that request's AppDbContext.
        builder.Services.AddScoped<ServerKeyService>();
        builder.Services.AddScoped<ServerPasswordHasher>();
        builder.Services.AddScoped<TokenService>();
        builder.Services.AddScoped<PasskeyService>();
        builder.Services.AddScoped<TwoFactorProtector>();
        builder.Services.AddScoped<AuthCryptoService>();
        // Registered as a singleton, unlike the scoped AD services around it, so its state
        // survives from one request to the next.
        builder.Services.AddSingleton<AdSyncStateService>();
        builder.Services.AddScoped<AdVerificationService>();
        builder.Services.AddScoped<AdOuComparerService>();
        // Makes the current HttpContext reachable from services that are not given it as a handler
        // parameter.
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<AdMatchSettingsService>();
    }

    /// <summary>Middleware und Routen der Konto-, Tresor-, Abteilungs-, Versand- und Verwaltungs-Jobs.</summary>
    internal static void MapAccountRoutes(WebApplication app)
    {
        // This middleware is added after the pipeline built in the main startup code, so it runs
        // after authentication and authorization.
        app.UseCors("pc");

        // The limiter is added to the pipeline again here so the KeyGuess policy on the get-key
        // route is enforced at this point.
        app.UseRateLimiter();

        // Must precede UseStaticFiles: it rewrites a directory request to its default document,
        // which the static-file middleware then serves.
        app.UseDefaultFiles();

        app.UseStaticFiles();

        // Path has no /api prefix, so the expired-license gate in the main startup code never
        // blocks it.
        app.MapGet("/health", () => Results.Ok(new { ok = true }));

        // Returns the user's protected key after an OTP check, behind the KeyGuess limit of 5
        // requests per 30 seconds.
        app.MapPost("/api/auth/get-key-from-otp", async (
            GetKeyFromOtpRequest req,
            AppDbContext db,
            ServerKeyService keys,
            ServerPasswordHasher hasher,
            HealthcheckService localPortCheckService,
            GetKeyRateLimiterService getKeyRateLimiter) =>
        {
            // Runs before any credential check, so an unhealthy server refuses every request
            // whether or not the OTP is right.
            var hasDatabase = await db.Database.CanConnectAsync();

            // Only PortStatus.Available counts as healthy; UnknownError, PortUnavailable and any
            // future value fall to the default branch.
            var port = localPortCheckService.CheckPort();
            bool hasLocalPort;

            switch (port)
            {
                case PortStatus.Available:
                    hasLocalPort = true;
                    break;
                case PortStatus.UnknownError:
                case PortStatus.PortUnavailable:
                default:
                    hasLocalPort = false;
                    break;
            }

            // Both checks must pass: a reachable database with an unavailable port still yields
            // Unhealthy.
            var healthState = hasDatabase && hasLocalPort ? HealthState.Healthy : HealthState.Unhealthy;

            // Forbid is returned instead of a 5xx, so clients see a refusal rather than a server
            // error.
            if (healthState != HealthState.Healthy) return Results.Forbid();

            // Only surrounding whitespace is removed; the lookup still compares case-sensitively
            // on the stored username.
            var username = req.Username.Trim();
            var user = await db.Users.SingleOrDefaultAsync(u => u.Username == username);

            // An unknown user and a wrong OTP share one branch and one 401, so the response does
            // not reveal which check failed.
            if (user is null || !hasher.Verify(req.OtpCode, user.OtpHash))
            {
                // The failed attempt is registered with the per-request limiter service and its
                // result is stored in RetryAfterSeconds.
                getKeyRateLimiter.RetryAfterSeconds.value = getKeyRateLimiter.Register();
                return Results.Unauthorized();
            }


            // A successful OTP resets the limiter's failure state before the key is issued.
            getKeyRateLimiter.Reset();

            // KeyBytes are passed through ServerKeyService.Protect, and only that result goes into
            // the response.
            var key = keys.Protect(user.KeyBytes);
            return Results.Json(new GetKeyFromOtpResponse(key));
        }).RequireRateLimiting(RateLimitScopes.KeyGuess);

        //--Setup route--
        app.MapGet("/api/setup/status", async (AppDbContext db) =>
        {
            // The three SetupGuard checks run one after another on the same DbContext, because a
            // DbContext does not allow concurrent operations.
            var stat = new PasswortSafe.Shared.SetupStatus(
                await SetupGuard.IsCompleteAsync(db),
                await SetupGuard.HasAdminAsync(db),
                await SetupGuard.HasMailAsync(db));
            return Results.Ok(stat);
        });

        // TryActivate returning null maps to 401; any non-null result counts as success and maps
        // to 204.
        app.MapPost("/api/activate-license", async (ActivateLicenseRequest req, LicenseService license,
                SettingsService settings) =>
            await license.TryActivate(req.LicenseKey, req.ActivationCode, req.SetupToken, settings) is null
                ? Results.Unauthorized()
                : Results.NoContent());


        //--Auth Operations--
        app.MapPost("/api/setup/complete", async (AppDbContext db, SettingsService settings) =>
        {
            //Prevents halfway creation
            if (await SetupGuard.IsCompleteAsync(db))
                return Results.Conflict();

            // A second guard: even before the setup flag is set, any existing admin user blocks
            // completion with 409.
            if (await db.Users.AnyAsync(u => u.IsAdmin))
                return Results.Conflict();

            // Mail configuration must pass CheckMailConfigAsync; its error text is returned as the
            // 400 body.
            var err = await settings.CheckMailConfigAsync();
            if (err is not null)
                return Results.BadRequest(err);

            // The flag is written only after both conflict checks and the mail check pass.
            await settings.SetSetupCompleteAsync(true);
            return Results.NoContent();
        });

        // Nach abgeschlossener Einrichtung nur noch für Administratoren
        app.MapGet("/api/setup/mail-settings",
            async (SettingsService settings, AppDbContext db, ClaimsPrincipal principal) =>
                await SetupGuard.IsCompleteAsync(db) && !principal.IsInRole(Roles.Admin)
                    ? Results.Forbid()
                    : Results.Ok(await settings.GetMailSettingsAsync()));

        app.MapPost("/api/setup/mail-settings", async (SaveMailSettingsRequest req, SettingsService settings,
            AppDbContext db, ClaimsPrincipal principal) =>
        {
            if (await SetupGuard.IsCompleteAsync(db) && !principal.IsInRole(Roles.Admin))
                return Results.Forbid();
            // Reached while setup is incomplete (anyone) or afterwards only by an Admin-role
            // principal; e.g. a User role after setup gets Forbid.
            await settings.SaveMailSettingsAsync(req);
            return Results.NoContent();
        });

        app.MapPost("/api/setup/test-email", async (TestEmailRequest req, EmailService email) =>
        {
            // SendTestAsync reports success and an error text as a tuple; the error text is used
            // only on failure.
            var (ok, error) = await email.SendTestAsync(req.To);
            return ok ? Results.Ok(new OkResult(ok)) : Results.BadRequest(new ErrorResult(error));
        });

        // Exchanges a refresh token for a new JWT, re-checking the stored user before signing.
        app.MapPost("/api/auth/refresh", async (RefreshRequest req, TokenService tokens, AppDbContext db) =>
        {
            // Blank tokens are rejected before any database work is done.
            if (string.IsNullOrWhiteSpace(req.RefreshToken))
                return Results.BadRequest(new ErrorResult(ErrorMessageService.RefreshRequired));
            // On failure tok is null and err carries the message returned as a 400 body.
            var (tok, err) = await tokens.RedeemRefreshAsync(req.RefreshToken);
            if (tok is null)
                return Results.BadRequest(new ErrorResult(err));
            // Refresh re-signs the JWT and re-reads the Role claim. Without this
            // re-check a demoted user keeps Admin through every refresh forever:
            // the only restart is logout + login, which they'd have stopped doing.
            var current = await db.Users.FindAsync(tok.UserId);
            // A deleted user gets 401; an Admin-role token for a user whose IsAdmin is now false
            // also gets 401 instead of a quietly downgraded token.
            if (current is null ||
                (tok.Role == Roles.Admin && !current.IsAdmin))
                return Results.Unauthorized();
            // The new role comes from the current IsAdmin flag, not from tok.Role; a user promoted
            // since the last login receives Admin here.
            return Results.Ok(new LoginResponse(tokens.Create(tok.UserId, tok.FullName, current.IsAdmin ? Roles.Admin : Roles.User), tok.Key, tok.Username,
                tok.CanViewEmail, tok.UserId, tok.LicenseCheckedAt));
        });

        // Responds 204 once RevokeRefreshAsync completes and does not report whether the token was
        // known.
        app.MapPost("/api/auth/logout",
            async (RefreshRequest req, TokenService tokens) =>
            {
                await tokens.RevokeRefreshAsync(req.RefreshToken);
                return Results.NoContent();
            });

        // This route and the auth routes below it only bind parameters and return whatever IResult
        // AuthEndpointsService produces.
        app.MapPost("/api/auth/set-keys", async (
            SetKeysRequest req,
            ClaimsPrincipal principal,
            AppDbContext db) =>
            await AuthEndpointsService.SetKeysAsync(req, principal, db));

        app.MapPost("/api/auth/name", async (
            SetNameRequest req,
            ClaimsPrincipal principal,
            AppDbContext db) =>
            await AuthEndpointsService.UpdateNameAsync(req, principal, db));

        app.MapPost("/api/auth/login-change-password", async (
            ChangePasswordRequest req,
            ClaimsPrincipal principal,
            AppDbContext db,
            ServerPasswordHasher hasher,
            EmailService email) =>
            await AuthEndpointsService.LoginChangePassword(req, principal, db, hasher, email));

        app.MapPost("/api/auth/recovery/set", async (
            SetRecoveryKeyRequest req,
            ClaimsPrincipal principal,
            AppDbContext db) =>
            await AuthEndpointsService.SetRecoveryKeyAsync(principal, db, req));

        app.MapGet("/api/auth/recovery/status", async (
            ClaimsPrincipal principal,
            AppDbContext db) =>
            await AuthEndpointsService.GetRecoveryStatusAsync(principal, db));

        // Start recovery
        app.MapPost("/api/auth/login-2fa/recovery/start", async (
            ClaimsPrincipal principal,
            AppDbContext db,
            TwoFactorProtector tfp,
            EmailService email) =>
            await AuthEndpointsService.StartRecoveryLogin2Fa(principal, db, tfp, email));

        // Complete login 2FA with code OR recovery key
        app.MapPost("/api/auth/login-2fa", async (
            TwoFactorCodeRequest req,
            ClaimsPrincipal principal,
            AppDbContext db,
            EmailService email,
            TwoFactorProtector tfp) =>
            await AuthEndpointsService.PostLogin2Fa(req, principal, db, email, tfp));

        app.MapPost("/api/auth/2fa/verify", async (
            TwoFactorCodeRequest req,
            ClaimsPrincipal principal,
            AppDbContext db,
            EmailService email,
            TwoFactorProtector tfp) =>
            await AuthEndpointsService.PostEmail2Fa(req, principal, db, email, tfp));

        //--Vault Item requests--
        app.MapGet("/api/vault/items", async (ClaimsPrincipal principal, AppDbContext db) =>
        {
            // AccessContext.From reads identity from the claims; without an authenticated
            // principal the route stops with 401 before any query.
            var access = AccessContext.From(principal);
            if (!access.IsAuthenticated) return Results.Unauthorized();
            // Only the caller's items that are not soft-deleted (DeletedAt null) are loaded.
            var items = await db.VaultItems
                .Where(i => i.UserId == access.UserId && i.DeletedAt == null)
                .ToListAsync();
            // Sorting by UpdatedAt happens in memory after ToListAsync, newest first.
            var result = items
                .OrderByDescending(i => i.UpdatedAt)
                .Select(i => new VaultItemDto(i.Id, (VaultItemType)i.Type, i.Name, i.Data, i.FolderId,
                    i.Favorite, i.CreatedAt, i.UpdatedAt));
            return Results.Ok(result);
        });

        // Vault item create, update, move, restore, trash and delete routes delegate entirely to
        // VaultItemEndpointsService.
        app.MapPost("/api/vault/items", async (SaveVaultItemRequest req, ClaimsPrincipal principal,
            AppDbContext db) =>
            await VaultItemEndpointsService.CreateVaultItemAsync(req, principal, db));

        //--Single Vault Item requests--
        app.MapPut("/api/vault/items/{id:guid}", async (Guid id, SaveVaultItemRequest req, ClaimsPrincipal principal,
            AppDbContext db) =>
            await VaultItemEndpointsService.UpdateVaultItemAsync(id, req, principal, db));

        //--Move item to another folder in the same vault--
        app.MapPut("/api/vault/items/{id:guid}/move", async (
            Guid id, MoveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db) =>
            await VaultItemEndpointsService.MoveVaultItemAsync(id, req, principal, db));

        //--Restore vault item from trash--
        app.MapPost("/api/vault/items/{id:guid}/restore", async (Guid id, ClaimsPrincipal principal,
                AppDbContext db) =>
            await VaultItemEndpointsService.RestoreAsync(id, principal, db));

        //--Batch trash vault items--
        app.MapPost("/api/vault/items/trash", async (TrashRequest req, ClaimsPrincipal principal,
            AppDbContext db) =>
            await VaultItemEndpointsService.TrashAsync(req, principal, db));

        //--Empty vault trash--
        app.MapDelete("/api/vault/items/trash", async (ClaimsPrincipal principal,
            AppDbContext db, SettingsService settings) =>
        {
            // Unlike the neighbouring vault routes, the authentication check is done here, and
            // EmptyTrashAsync receives the resolved AccessContext.
            var access = AccessContext.From(principal);
            if (!access.IsAuthenticated) return Results.Unauthorized();
            await VaultItemEndpointsService.EmptyTrashAsync(db, access, settings);
            // Always 204 after EmptyTrashAsync returns; the response carries no count of removed
            // items.
            return Results.NoContent();
        });

        //--Batch restore vault items--
        app.MapPost("/api/vault/items/restore", async (IdsRequest req, ClaimsPrincipal principal,
            AppDbContext db) =>
            await VaultItemEndpointsService.RestoreAsync(req, principal, db));

        //--Batch permanently delete vault items--
        app.MapPost("/api/vault/items/delete", async (IdsRequest req, ClaimsPrincipal principal,
                AppDbContext db) =>
            await VaultItemEndpointsService.DeleteAsync(req, principal, db));

        // Secure-send routes are delegated to SendEndpointsService, with settings passed so
        // creation can apply configured defaults.
        app.MapPost("/api/sends", async (CreateSecureSendRequest req, ClaimsPrincipal principal, AppDbContext db,
                SettingsService settings) =>
            await SendEndpointsService.CreateSendAsync(req, principal, db, settings));

        // This GET returns only the default send expiry in hours from settings, not a list of
        // sends; the list lives at /api/sends/all.
        app.MapGet("/api/sends", async (SettingsService settings) => await settings.GetDefaultSendExpiryHoursAsync());

        app.MapGet("/api/sends/all", async (ClaimsPrincipal principal, AppDbContext db) =>
            await SendEndpointsService.GetAllSendsAsync(principal, db));

        app.MapDelete("/api/sends/{id:guid}", async (Guid id, ClaimsPrincipal principal, AppDbContext db) =>
            await SendEndpointsService.DeleteSend(id, principal, db));

        // The route id is not passed on; SecureSendEmail works from the request body, principal
        // and HttpContext.
        app.MapPost("/api/sends/{id:guid}/email",
            async (SecureSendEmailRequest req, ClaimsPrincipal principal, AppDbContext db, EmailService email,
                HttpContext ctx) =>
                await SendEndpointsService.SecureSendEmail(req, principal, db, email, ctx));

        // Lists departments the caller manages; served by SendEndpointsService, not
        // DepartmentEndpointsService.
        app.MapGet("/api/departments/managed", async (ClaimsPrincipal principal, AppDbContext db) =>
            await SendEndpointsService.GetManagedDepartmentsAsync(principal, db));

        // Department item routes take the department id from the route and delegate to
        // VaultItemEndpointsService.
        app.MapPost("/api/departments/{id:guid}/items", async (Guid id, SaveVaultItemRequest req,
                ClaimsPrincipal principal,
                AppDbContext db) =>
            await VaultItemEndpointsService.CreateDepartmentItemAsync(id, req, principal, db));

        app.MapPut("/api/departments/{deptId:guid}/items/{itemId:guid}", async (Guid deptId, Guid itemId,
            SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db) =>
            await VaultItemEndpointsService.UpdateDepartmentItemAsync(deptId, itemId, req, principal,
                db));

        app.MapPut("/api/departments/{deptId:guid}/items/{itemId:guid}/move",
            async (Guid deptId, Guid itemId, MoveVaultItemRequest req, ClaimsPrincipal principal,
                AppDbContext db) =>
                await VaultItemEndpointsService.MoveDepartmentItemAsync(deptId, itemId, req, principal,
                    db));

        app.MapPost("/api/departments/{deptId:guid}/items/trash",
            async (Guid deptId, TrashRequest req, ClaimsPrincipal principal,
                    AppDbContext db) =>
                await VaultItemEndpointsService.TrashDepartmentItemsAsync(deptId, req, principal,
                    db));

        //--User settings--
        app.MapGet("/api/user-settings", async (ClaimsPrincipal principal, AppDbContext db,
            SettingsService settings) =>
            await UserSettingsEndpoint.GetSettingsAsync(principal, db, settings));

        // Department and membership routes pass principal and db to DepartmentEndpointsService;
        // add and revoke also receive EmailService.
        app.MapPost("/api/departments", async (CreateDepartmentRequest req, ClaimsPrincipal principal, AppDbContext db) =>
            await DepartmentEndpointsService.CreateDepartmentAsync(req, principal, db));

        app.MapPost("/api/departments/{id:guid}/rename",
            async (Guid id, RenameDepartmentRequest req, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.RenameDepartmentAsync(id, req, principal, db));

        app.MapDelete("/api/departments/{id:guid}",
            async (Guid id, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.DeleteDepartmentAsync(id, principal, db));

        app.MapPost("/api/departments/{id:guid}/members",
            async (Guid id, AddMemberRequest req, ClaimsPrincipal principal, AppDbContext db, EmailService email) =>
                await DepartmentEndpointsService.AddDepartmentMemberAsync(id, req, principal, db, email));

        app.MapPost("/api/departments/{deptId:guid}/revoke/{memberUserId:guid}",
            async (Guid deptId, Guid memberUserId, ClaimsPrincipal principal, AppDbContext db, EmailService email) =>
                await DepartmentEndpointsService.RevokeDepartmentMemberAsync(deptId, memberUserId, principal, db, email));

        // No principal is bound here; the invitation is looked up from the token in the path
        // alone.
        app.MapGet("/api/invitations/{token}",
            async (string token, AppDbContext db) =>
                await DepartmentEndpointsService.GetInvitationAsync(token, db));

        app.MapGet("/api/invitations",
            async (ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.GetAllInvitationsAsync(principal, db));

        app.MapPost("/api/invitations",
            async (CreateInvitationRequest req, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.CreateInvitationAsync(req, principal, db));

        // Deletion is keyed only by the path token; no principal is passed on.
        app.MapDelete("/api/invitations/{token}",
            async (string token, AppDbContext db) =>
                await DepartmentEndpointsService.DeleteInvitationAsync(token, db));

        app.MapGet("/api/invitations/pending",
            async (ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.GetPendingInvitationsAsync(principal, db));

        app.MapPost("/api/departments/{deptId:guid}/members/{memberUserId:guid}/finalize-key",
            async (Guid deptId, Guid memberUserId, FinalizeMemberKeyRequest req, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.FinalizeMemberKeyAsync(deptId, memberUserId, req, principal, db));

        app.MapPost("/api/departments/{deptId:guid}/members/{memberUserId:guid}/role",
            async (Guid deptId, Guid memberUserId, SetMemberRoleRequest req, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.SetMemberRoleAsync(deptId, memberUserId, req, principal, db));

        app.MapPost("/api/departments/{id:guid}/request-key-rotation",
            async (Guid id, ClaimsPrincipal principal, AppDbContext db) =>
                await DepartmentEndpointsService.RequestKeyRotationAsync(id, principal, db));

        // Saving user settings uses the same UserSettingsEndpoint class as the GET route above,
        // with SettingsService passed in.
        app.MapPut("/api/user-settings", async (UserSettings req, ClaimsPrincipal principal, AppDbContext db,
            SettingsService settings) =>
            await UserSettingsEndpoint.SetSettingsAsync(req, principal, db, settings));

        //--Admin settings--
        app.MapGet("/api/admin/settings",
            async (SettingsService settings) =>
                await AdminEndpointsService.AdminGetSettingsAsync(settings)).RequireAuthorization(Roles.AdminPolicy);

        // Admin settings, analytics, migration and backup routes delegate to
        // AdminEndpointsService, each behind Roles.AdminPolicy.
        app.MapPost("/api/admin/settings",
            async (AdminSettingsDto req, SettingsService settings) =>
                await AdminEndpointsService.AdminPostSettingsAsync(settings, req)).RequireAuthorization(Roles.AdminPolicy);

        app.MapGet("/api/admin/analytics",
            async (AppDbContext db, SettingsService settings) =>
                await AdminEndpointsService.AdminGetAnalyticsAsync(db, settings)).RequireAuthorization(Roles.AdminPolicy);

        //--Database Migration--
        app.MapGet("/api/admin/migration/caps",
            async (SettingsService settings) =>
                await AdminEndpointsService.AdminGetMigrationCapsAsync(settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapGet("/api/admin/migration/export",
            async (AppDbContext db, SettingsService settings) =>
                await AdminEndpointsService.MigrationExportAsync(settings, db)).RequireAuthorization(Roles.AdminPolicy);

        //--Backup Config--
        app.MapGet("/api/admin/backup-settings",
            async (SettingsService settings) =>
                await AdminEndpointsService.AdminGetBackupAsync(settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/backup-settings",
            async (SaveBackupSettingsRequest req, SettingsService settings) =>
                await AdminEndpointsService.AdminPostBackup(settings, req)).RequireAuthorization(Roles.AdminPolicy);

        app.MapGet("/api/admin/backups",
            async (SettingsService settings) =>
                await AdminEndpointsService.AdminGetBackupListAsync(settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/backups/restore",
            async (RestoreRequest req, SettingsService settings) =>
                await AdminEndpointsService.AdminRestoreBackupAsync(settings, req)).RequireAuthorization(Roles.AdminPolicy);

        // The current HTTP settings are read with IConfiguration, which supplies the startup
        // values.
        app.MapGet("/api/admin/http-config", async (SettingsService settings, IConfiguration config) =>
            Results.Ok(await settings.GetHttpSettingsAsync(config))).RequireAuthorization(Roles.AdminPolicy);

        // The port comes from the query string as a string, and AdminPostHttpPortAsync is left to
        // validate it.
        app.MapPost("/api/admin/http-config", async (
            string port,
            SettingsService settings) =>
            await AdminEndpointsService.AdminPostHttpPortAsync(port, settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/http-disabled", async (HttpDisabledRequest req, SettingsService settings) =>
        {
            // Only the stored flag changes; the startup code reads it once, so the localhost HTTP
            // listener changes on the next start.
            await settings.SetHttpDisabledAsync(req.Disabled);
            return Results.NoContent();
        }).RequireAuthorization(Roles.AdminPolicy);

        //--Admin clear user lockout--
        app.MapPost("/api/admin/users/{id:guid}/clear-lockout", async (Guid id, AppDbContext db) =>
        {
            // Unknown ids return 404 before any change is made.
            var u = await db.Users.FindAsync(id);
            if (u is null) return Results.NotFound();
            // Both lockout fields are reset together, so the user is neither counted towards nor
            // held by an earlier lockout.
            u.FailedLoginCount = 0;
            u.LockedUntil = null;
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).RequireAuthorization(Roles.AdminPolicy);

        // The acting principal is passed so SetUserRoleAsync can relate the change to the caller.
        app.MapPost("/api/admin/users/{id:guid}/role", async (Guid id, ClaimsPrincipal principal, AppDbContext db,
            SettingsService settings) =>
            await AdminEndpointsService.SetUserRoleAsync(id, principal, db, settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapDelete("/api/admin/users/{id:guid}",
            async (Guid id, AppDbContext db) =>
                await AdminEndpointsService.DeleteUser(id, db)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/users/{id:guid}/reset-password",
            async (Guid id, AdminResetPasswordRequest req, AppDbContext db, ServerPasswordHasher hasher) =>
                await AdminEndpointsService.AdminResetPasswordAsync(id, req, db, hasher)).RequireAuthorization(Roles.AdminPolicy);

        //--Active Directory configuration / authentication--
        app.MapGet("/api/admin/ad-config",
            async (SettingsService settings) =>
                await AdminEndpointsService.GetAdConfigAsync(settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/ad-config",
            async (SaveAdConfigRequest req, SettingsService settings) =>
                await AdminEndpointsService.SaveAdConfigAsync(settings, req)).RequireAuthorization(Roles.AdminPolicy);

        // The request body is nullable; DiscoverForestAsync receives null when none is sent.
        app.MapPost("/api/admin/ad-discover", async (SaveAdConfigRequest? req, AdService ad) =>
            await AdminEndpointsService.DiscoverForestAsync(ad, req)).RequireAuthorization(Roles.AdminPolicy);

        // --- AD Sync ---
        app.MapGet("/api/admin/ad-sync", async (AdService ad) =>
            await AdminEndpointsService.GetAdSync(ad)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/ad-sync/run", async (SaveAdConfigRequest? req, AdService ad) =>
            await AdminEndpointsService.AdminAdSync(req, ad)).RequireAuthorization(Roles.AdminPolicy);

        // --- Greylist ---
        app.MapGet("/api/admin/ad-sync/greylist", async (AdService ad) =>
            await AdminEndpointsService.AdminGetGreylistAsync(ad)).RequireAuthorization(Roles.AdminPolicy);

        // The acting admin's id is read from the NameIdentifier claim and passed on as a string,
        // or null if that claim is absent.
        app.MapDelete("/api/admin/ad-sync/greylist/{id:guid}", async (Guid id, AdService ad,
            HttpContext http) => await AdminEndpointsService.AdminDeleteGreylistHitAsync(id, ad,
            http.User.FindFirstValue(ClaimTypes.NameIdentifier))).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/greylist/{id:guid}/action",
            async (Guid id, Models.GreylistActionRequest req, ClaimsPrincipal principal, AppDbContext db,
                HttpContext http) =>
            {
                // Applies an admin decision to a greylisted hit; every change is saved by one
                // SaveChangesAsync at the end.
                var access = AccessContext.From(principal);

                // An unknown hit id returns 404 before anything is modified.
                var greylisted = await db.GreylistedHits.FindAsync(id);
                if (greylisted == null) return Results.NotFound();
                // "nuke" eines persönlichen Eintrags eskaliert den Treffer statt ihn zu erledigen
                greylisted.Status = GreylistStatus.Resolved;

                // Each valid action also adds an AuditLog row naming the acting user; an unknown
                // action returns 400 before saving, so the Resolved status set above is never
                // persisted.
                switch (req.Action)
                {
                    // Move requires TargetVaultId; without it the method returns 400 and nothing
                    // is saved.
                    case "move":
                        if (req.TargetVaultId == null) return Results.BadRequest("Target vault required for move.");
                        // A DepartmentId on the hit means the item is a department item, so the
                        // target id becomes its DepartmentId; otherwise the target id becomes the
                        // personal item's owning UserId.
                        if (greylisted.DepartmentId.HasValue)
                        {
                            var dep =
                                await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (dep != null) dep.DepartmentId = req.TargetVaultId.Value;
                        }
                        else
                        {
                            var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (item != null) item.UserId = req.TargetVaultId.Value;
                        }

                        await db.AuditLogs.AddAsync(new AuditLog
                        {
                            Id = Guid.NewGuid(),
                            UserId = access.UserId,
                            Action = "GREYLIST_MOVE",
                            At = DateTimeOffset.UtcNow
                        });
                        break;
                    // Soft delete: DeletedAt is set and the row stays, in contrast to itemnuke,
                    // which removes it.
                    case "itemdelete":
                        if (greylisted.DepartmentId.HasValue)
                        {
                            var dep =
                                await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (dep != null) dep.DeletedAt = DateTimeOffset.UtcNow;
                        }
                        else
                        {
                            var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (item != null) item.DeletedAt = DateTimeOffset.UtcNow;
                        }

                        await db.AuditLogs.AddAsync(new AuditLog
                        {
                            Id = Guid.NewGuid(),
                            UserId = access.UserId,
                            Action = "GREYLIST_ITEM_DELETE",
                            At = DateTimeOffset.UtcNow
                        });
                        break;
                    // Hard delete through Remove; the row is gone after SaveChangesAsync.
                    case "itemnuke":
                        if (greylisted.DepartmentId.HasValue)
                        {
                            var dep =
                                await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (dep != null) db.DepartmentItems.Remove(dep);
                        }
                        else
                        {
                            var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (item != null) db.VaultItems.Remove(item);
                        }

                        await db.AuditLogs.AddAsync(new AuditLog
                        {
                            Id = Guid.NewGuid(),
                            UserId = access.UserId,
                            Action = "GREYLIST_ITEM_NUKE",
                            At = DateTimeOffset.UtcNow
                        });
                        break;
                    // For a department item, nuke behaves like itemnuke; for a personal item it
                    // also notifies the owner and marks the hit Escalated.
                    case "nuke":
                        if (greylisted.DepartmentId.HasValue)
                        {
                            var dep =
                                await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (dep != null) db.DepartmentItems.Remove(dep);
                        }
                        else
                        {
                            var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == greylisted.VaultItemId);
                            if (item != null)
                            {
                                db.VaultItems.Remove(item);

                                // AsEnumerable loads every user into memory before picking the
                                // sender; the lookup relies on exactly one user having IsAdmin.
                                var globalAdmin = db.Users
                                    .AsEnumerable()
                                    .SingleOrDefault(u => u.IsAdmin);

                                // Overrides the Resolved status set before the switch, so only a
                                // personal-item nuke that found its item ends as Escalated.
                                greylisted.Status = GreylistStatus.Escalated;

                                // The audit entry covers a 90-day window starting now and keeps a
                                // KeyBoxItem copy of the removed item, taken before the removal is
                                // saved.
                                await db.UserAudits.AddAsync(new UserAudit
                                {
                                    AtFrom = DateTimeOffset.UtcNow,
                                    AtTo = DateTimeOffset.UtcNow.AddDays(90),
                                    ReceiverId = item.UserId,
                                    SenderId = globalAdmin!.Id,
                                    Summary =
                                        $"The vaultitem {item.Name} has been nuked by the admin. Reason: {req.Reason}",
                                    KeyboxItem = item.ToKeyBoxItem(),
                                    VaultItemId = item.Id
                                });

                                // Also places a post-box message for the owner with the same
                                // summary text and the admin's reason.
                                await PostBoxService.New(db, Guid.NewGuid(), item.UserId, item.Id, item.FolderId,
                                    item.UserId,
                                    $"The vaultitem {item.Name} has been nuked by the admin. Reason: {req.Reason}",
                                    "Greylist nuke");
                            }
                        }

                        await db.AuditLogs.AddAsync(new AuditLog
                        {
                            Id = Guid.NewGuid(),
                            UserId = access.UserId,
                            Action = "GREYLIST_NUKE",
                            At = DateTimeOffset.UtcNow
                        });
                        break;
                    // Dismiss changes no item; the hit stays Resolved and one audit row is added.
                    case "dismiss":
                        await db.AuditLogs.AddAsync(new AuditLog
                        {
                            Id = Guid.NewGuid(),
                            UserId = access.UserId,
                            Action = "GREYLIST_DISMISS",
                            At = DateTimeOffset.UtcNow
                        });
                        break;
                    default:
                        return Results.BadRequest($"Invalid action {req.Action}");
                }

                // Item changes, status changes and audit rows from the chosen branch are written
                // together here.
                await db.SaveChangesAsync();
                return Results.Ok();
            }).RequireAuthorization(Roles.AdminPolicy);

        // Set the AD match attribute
        app.MapPatch("/api/admin/ad-config/match-attribute",
            async (SetAdMatchAttributeRequest req, SettingsService settings) =>
                await AdminEndpointsService.SetAdMatchAttributeAsync(req, settings)).RequireAuthorization(Roles.AdminPolicy);

        // Browse the AD directory tree
        app.MapPost("/api/admin/ad-browse", async (BrowseRequest? req, AdService ad) =>
            await AdminEndpointsService.BrowseAsync(ad, req)).RequireAuthorization(Roles.AdminPolicy);

        // Nested OU tree
        app.MapPost("/api/admin/ad-ou-tree", async (BrowseRequest? req, AdService ad) =>
            await AdminEndpointsService.OuTreeAsync(ad, req)).RequireAuthorization(Roles.AdminPolicy);

        // List the users in an OU tree
        app.MapPost("/api/admin/ad-ou-users", async (BrowseRequest? req, AdService ad) =>
            await AdminEndpointsService.OuUsersAsync(ad, req)).RequireAuthorization(Roles.AdminPolicy);

        // Validate a username + password against AD
        app.MapPost("/api/admin/ad-test-auth",
            async (VerifyAdAuthRequest req, AdVerificationService verify) =>
                await AdminEndpointsService.VerifyAdAsync(req, verify)).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/ad-groups/test-lookup",
            async (AdGroupLookupRequest req, AdVerificationService verify) =>
                await AdminEndpointsService.GroupLookupAsync(req, verify)).RequireAuthorization(Roles.AdminPolicy);

        // Inspect one AD user
        app.MapPost("/api/admin/ad-inspect", async (InspectAdUserRequest req, AdService ad) =>
            await AdminEndpointsService.InspectAdAsync(ad, req)).RequireAuthorization(Roles.AdminPolicy);

        app.MapDelete("/api/admin/sync-log", async (AppDbContext db) =>
            await AdminEndpointsService.AdminDeleteLog(db)).RequireAuthorization(Roles.AdminPolicy);

        // Lists every stored AD sync schedule, newest first by CreatedAt.
        app.MapGet("/api/admin/ad-schedules", async (AppDbContext db) => Results.Ok(await db.AdSyncSchedules
            .OrderByDescending(s => s.CreatedAt).ToListAsync())).RequireAuthorization(Roles.AdminPolicy);

        app.MapPost("/api/admin/ad-schedules",
            async (CreateScheduleRequest req, AppDbContext db, HttpContext ctx) =>
            {
                // Admin policy has already required an authenticated principal; the creator id is
                // taken from the NameIdentifier claim.
                var adminId = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier)!;
                // Hours are clamped to 1..672 and minutes to 0..59; e.g. 0h 75m becomes 1h 59m.
                var h = Math.Clamp(req.IntervalHours, 1, 672);
                var m = Math.Clamp(req.IntervalMinutes, 0, 59);
                // The first run is computed from the current UTC time cut to the whole minute,
                // plus the interval: created at 10:15:42.3 with 2h 30m gives 12:45:00.
                var next = DateTimeOffset.UtcNow;
                if (next.Second != 0 || next.Millisecond != 0)
                    next = new DateTimeOffset(next.Year, next.Month, next.Day,
                        next.Hour, next.Minute, 0, TimeSpan.Zero);
                next = next.AddHours(h).AddMinutes(m);
                // Blank or whitespace group and OU lists are stored as null rather than as empty
                // strings.
                var entity = new AdSyncSchedule
                {
                    Id = Guid.NewGuid(),
                    MatchAttribute = req.MatchAttribute,
                    Direction = req.Direction,
                    CreateUsers = req.CreateUsers,
                    RemoveUsers = req.RemoveUsers,
                    GreylistRemovals = req.GreylistRemovals,
                    MergeDuplicateItems = req.MergeDuplicateItems,
                    BackupBeforeRun = req.BackupBeforeRun,
                    IntervalHours = h,
                    IntervalMinutes = m,
                    GroupsCsv = string.IsNullOrWhiteSpace(req.GroupsCsv) ? null : req.GroupsCsv,
                    OusCsv = string.IsNullOrWhiteSpace(req.OusCsv) ? null : req.OusCsv,
                    OuRecursive = req.OuRecursive,
                    NextRunAt = next,
                    CreatedAt = DateTimeOffset.UtcNow,
                    CreatedBy = adminId
                };
                db.AdSyncSchedules.Add(entity);
                await db.SaveChangesAsync();
                return Results.Ok(entity);
            }).RequireAuthorization(Roles.AdminPolicy);

        app.MapPut("/api/admin/ad-schedules/{id:guid}",
            async (Guid id, UpdateScheduleRequest req, AppDbContext db) =>
            {
                // Updates the schedule's fields with the same clamping and blank-to-null rules as
                // creation; NextRunAt is not recalculated.
                var s = await db.AdSyncSchedules.FindAsync(id);
                if (s == null) return Results.NotFound();
                s.MatchAttribute = req.MatchAttribute;
                s.Direction = req.Direction;
                s.CreateUsers = req.CreateUsers;
                s.RemoveUsers = req.RemoveUsers;
                s.GreylistRemovals = req.GreylistRemovals;
                s.MergeDuplicateItems = req.MergeDuplicateItems;
                s.BackupBeforeRun = req.BackupBeforeRun;
                s.IntervalHours = Math.Clamp(req.IntervalHours, 1, 672);
                s.IntervalMinutes = Math.Clamp(req.IntervalMinutes, 0, 59);
                s.GroupsCsv = string.IsNullOrWhiteSpace(req.GroupsCsv) ? null : req.GroupsCsv;
                s.OusCsv = string.IsNullOrWhiteSpace(req.OusCsv) ? null : req.OusCsv;
                s.OuRecursive = req.OuRecursive;
                await db.SaveChangesAsync();
                return Results.Ok(s);
            }).RequireAuthorization(Roles.AdminPolicy);

        app.MapDelete("/api/admin/ad-schedules/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            // Unknown id gives 404; otherwise the schedule row is removed and 200 is returned.
            var s = await db.AdSyncSchedules.FindAsync(id);
            if (s == null) return Results.NotFound();
            db.AdSyncSchedules.Remove(s);
            await db.SaveChangesAsync();
            return Results.Ok();
        }).RequireAuthorization(Roles.AdminPolicy);

        app.MapGet("/api/admin/ad-config/service", (AdMatchSettingsService match) =>
        {
            // Builds the response from the current AdMatchSettingsService properties, without any
            // database query in this handler.
            var cfg = new ConfigDto(
                match.MatchAttribute,
                match.Seed,
                match.Direction,
                match.GroupsCsv,
                match.OusCsv,
                match.OuRecursive,
                match.CreateUsers,
                match.RemoveUsers,
                match.GreylistRemovals);
            return Results.Ok(cfg);
        }).RequireAuthorization(Roles.AdminPolicy);

        // Manage Department
        app.MapGet("/api/admin/departments", async (ClaimsPrincipal principal, AppDbContext db) =>
            await DepartmentEndpointsService.GetDepartmentsAsync(principal, db)).RequireAuthorization(Roles.AdminPolicy);

        //--Posts--
        app.MapGet("/api/posts", async (ClaimsPrincipal principal, AppDbContext db) =>
            await PostsEndpointsService.GetPostsAsync(principal, db));

        // Posts and audit routes delegate to PostsEndpointsService with the caller's principal;
        // the reply route also gets EmailService to send notifications.
        app.MapPost("/api/posts/{id:guid}/reply",
            async (Guid id, ReplyRequest req, ClaimsPrincipal principal, AppDbContext db,
                EmailService email) =>
                await PostsEndpointsService.ReplyAsync(id, req, principal, db, email));

        //--Audit--
        app.MapGet("/api/audits", async (ClaimsPrincipal principal, AppDbContext db) =>
            await PostsEndpointsService.GetAuditsAsync(principal, db));

        app.MapGet("/api/analytics", async (ClaimsPrincipal principal, AppDbContext db) =>
            await PostsEndpointsService.GetAnalyticsAsync(principal, db));

        app.MapDelete("/api/posts/{id:guid}",
            async (Guid id, ClaimsPrincipal principal, AppDbContext db) =>
                await PostsEndpointsService.DeletePostAsync(id, principal, db));

        //-Branding-
        app.MapPut("/api/admin/branding",
            async (SaveBrandingRequest req, SettingsService settings) =>
                await SetupEndpointsService.SetBrandingAsync(req, settings)).RequireAuthorization(Roles.AdminPolicy);

        // The image upload handler gets the raw HttpContext and the web host environment, so it
        // can read the request itself and write under the host paths.
        app.MapPost("/api/admin/branding-image",
            async (HttpContext http,
                IWebHostEnvironment env,
                SettingsService settings
            ) =>
                await SetupEndpointsService.PostBrandingImageAsync(http, env, settings)).RequireAuthorization(Roles.AdminPolicy);

        app.MapDelete("/api/admin/branding-image",
            async (
                IWebHostEnvironment env,
                SettingsService settings
            ) =>
                await SetupEndpointsService.DeleteBrandingImageAsync(settings, env)).RequireAuthorization(Roles.AdminPolicy);

        // The branding image route has no authorization requirement, unlike the admin branding
        // routes above.
        app.MapGet("/api/branding/image",
            async (
                HttpContext http,
                IWebHostEnvironment env,
                SettingsService settings
            ) =>
                await SetupEndpointsService.GetBrandingImageAsync(http, env, settings));


        // Catches every request no other endpoint matched, so client-side routes of the
        // single-page app load its index page.
        app.MapFallback((HttpContext ctx, IWebHostEnvironment env) =>
        {
            // Unknown /api paths get 404 here instead of the HTML page, so API clients never
            // receive the page by mistake.
            if (ctx.Request.Path.StartsWithSegments("/api"))
                return Results.NotFound();
            // When WebRootPath is null, the content root's wwwroot folder is used instead.
            var file = Path.Combine(env.WebRootPath ?? Path.Combine(env.ContentRootPath, "wwwroot"), HttpConstants.Index);
            if (File.Exists(file))
            {
                // Caching is turned off so a client always fetches the current index page instead
                // of a stale copy.
                ctx.Response.Headers[HeaderNames.CacheControl] = "no-cache, no-store, must-revalidate";
                ctx.Response.Headers[HeaderNames.Pragma] = "no-cache";
                ctx.Response.Headers[HeaderNames.Expires] = "120";
                ctx.Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";
                ctx.Response.Headers["X-Frame-Options"] = "DENY";
                return Results.File(file, "text/html");
            }

            // With no index file present, non-API paths also get 404.
            return Results.NotFound();
        });
    }
}
