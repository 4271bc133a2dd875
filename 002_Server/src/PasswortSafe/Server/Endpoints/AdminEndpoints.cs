/*
 * Registers admin-only GET routes under /api/admin that read the database context and return
 * aggregate statistics and a per-user list with counts of items not marked deleted.
 */
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Endpoints;

public static class AdminEndpoints
{
    public static IEndpointRouteBuilder MapPasswortSafeAdmin(this IEndpointRouteBuilder app)
    {
        // Each route in this group requires the admin authorization policy.
        var group = app.MapGroup("/api/admin").RequireAuthorization(Roles.AdminPolicy);

        group.MapGet("/stats", async (AppDbContext db) =>
        {
            var provider = db.Database.ProviderName ?? "";
            // The version is cut to three parts, such as 1.4.2, and is empty when the assembly has
            // none.
            var appVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";
            return Results.Ok(new AdminStatsDto(
                await db.Users.CountAsync(),
                await db.Users.CountAsync(u => u.IsAdmin),
                await db.VaultItems.CountAsync(i => i.DeletedAt == null),
                provider,
                appVersion));
        });

        group.MapGet("/users", async (AppDbContext db) =>
        {
            var users = await db.Users.OrderBy(u => u.Email).ToListAsync();
            // A single grouped query counts active items per user; users with no items are absent
            // from the dictionary and get 0 below.
            var counts = await db.VaultItems
                .Where(i => i.DeletedAt == null)
                .GroupBy(i => i.UserId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count);
            return Results.Ok(users.Select(u => new AdminUserDto(
                u.Id, u.Email, u.Name, u.Enabled, u.IsAdmin,
                counts.TryGetValue(u.Id, out var n) ? n : 0,
                u.CreatedAt, u.TwoFactorEnabled, u.IsApproved, u.AdAuth)));
        });

        return app;
    }
}
