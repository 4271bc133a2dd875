/*
 * Returns a department's soft-deleted items to its members only: it checks membership, reads the
 * retention days, loads items with a deletion time, resolves deleter names in one query, and maps
 * them newest-deleted first.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;

internal partial class Program
{
    private static async Task<IResult> GetDepartmentTrashAsync(Guid id, ClaimsPrincipal principal, AppDbContext db, SettingsService settings)
    {
        var uid = principal.UserId();
        // Non-members get Forbid before any item is read.
        if (!await db.DepartmentMemberships.AnyAsync(x => x.DepartmentId == id && x.UserId == uid))
            return Results.Forbid();

        var days = await TrashPurger.GetRetentionDaysAsync(settings);
        var items = await db.DepartmentItems.Where(i => i.DepartmentId == id && i.DeletedAt != null).ToListAsync();
        var byIds = items.Where(i => i.DeletedByUserId.HasValue).Select(i => i.DeletedByUserId!.Value).Distinct().ToList();
        // Distinct ids keep this to a single lookup; a blank or whitespace Name falls back to
        // Email.
        var names = await db.Users.Where(u => byIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => string.IsNullOrWhiteSpace(u.Name) ? u.Email : u.Name!);
        var list = items.OrderByDescending(i => i.DeletedAt).Select(i => ToTrashItemDto(i, days, names)).ToList();
        return Results.Ok(list);
    }
}
