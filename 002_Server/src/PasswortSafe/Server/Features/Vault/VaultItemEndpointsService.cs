using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features;

/// <summary>
/// Persönliche Tresor-Einträge (/api/vault/items…) und Einträge einer Abteilung
/// (/api/departments/{id}/items…). Die Daten kommen verschlüsselt vom Client und werden unverändert
/// gespeichert. Ein Eintrag im Papierkorb trägt DeletedAt.
/// </summary>
public static class VaultItemEndpointsService
{
    private const int FolderType = (int)VaultItemType.Folder;

    public static async Task<IResult> CreateVaultItemAsync(SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (!Enum.IsDefined(req.Type)) return Results.BadRequest(new ApiError("Unbekannter Eintragstyp."));

        var item = Apply(new VaultItem { UserId = access.UserId }, req);
        db.VaultItems.Add(item);
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    // Ändern eines eigenen Eintrags; Einträge im Papierkorb gelten als nicht vorhanden.
    public static async Task<IResult> UpdateVaultItemAsync(Guid id, SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (!Enum.IsDefined(req.Type)) return Results.BadRequest(new ApiError("Unbekannter Eintragstyp."));

        var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == id && i.UserId == access.UserId && i.DeletedAt == null);
        if (item == null) return Results.NotFound(new ApiError("Eintrag nicht gefunden."));

        Apply(item, req);
        // The server clock sets UpdatedAt: the client's offline replay compares it with its base.
        item.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    public static async Task<IResult> MoveVaultItemAsync(Guid id, MoveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == id && i.UserId == access.UserId && i.DeletedAt == null);
        if (item == null) return Results.NotFound(new ApiError("Eintrag nicht gefunden."));

        var folders = await db.VaultItems
            .Where(i => i.UserId == access.UserId && i.Type == FolderType && i.DeletedAt == null)
            .ToDictionaryAsync(i => i.Id, i => i.FolderId);
        if (!TryTargetFolder(item.Id, req.FolderId, folders, out var target))
            return Results.BadRequest(new ApiError("Zielordner ungültig."));

        item.FolderId = target;
        item.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    // Einen Eintrag aus dem Papierkorb zurückholen.
    public static async Task<IResult> RestoreAsync(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        var item = await db.VaultItems.FirstOrDefaultAsync(i => i.Id == id && i.UserId == access.UserId && i.DeletedAt != null);
        if (item == null) return Results.NotFound(new ApiError("Eintrag nicht im Papierkorb."));

        await RestoreRowsAsync(db, access.UserId, [item]);
        return Results.Ok(ToDto(item));
    }

    public static async Task<IResult> RestoreAsync(IdsRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));

        // Only the caller's trashed entries are picked; other ids are skipped.
        var rows = await db.VaultItems
            .Where(i => i.UserId == access.UserId && req.Ids.Contains(i.Id) && i.DeletedAt != null)
            .ToListAsync();
        await RestoreRowsAsync(db, access.UserId, rows);
        return Results.Ok(new { count = rows.Count });
    }

    // In den Papierkorb: der Eintrag verlässt die Liste, bleibt aber bis zum Leeren bzw. bis zum Ablauf der Frist erhalten.
    public static async Task<IResult> TrashAsync(TrashRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));

        var rows = await db.VaultItems
            .Where(i => i.UserId == access.UserId && req.Ids.Contains(i.Id) && i.DeletedAt == null)
            .ToListAsync();
        var now = DateTimeOffset.UtcNow;
        foreach (var r in rows) { r.DeletedAt = now; r.UpdatedAt = now; }
        await db.SaveChangesAsync();
        // Same shape as the offline answer of the client ({trashed}).
        return Results.Ok(new { trashed = rows.Count });
    }

    /// <summary>
    /// Leert den Papierkorb des Aufrufers: alle seine gelöschten Einträge, unabhängig von der
    /// Aufbewahrungsfrist (die gilt nur für das automatische Aufräumen, TrashPurger).
    /// </summary>
    public static async Task<int> EmptyTrashAsync(AppDbContext db, AccessContext access, SettingsService settings)
    {
        if (!access.IsAuthenticated) return 0;
        var rows = await db.VaultItems.Where(i => i.UserId == access.UserId && i.DeletedAt != null).ToListAsync();
        db.VaultItems.RemoveRange(rows);
        await db.SaveChangesAsync();
        return rows.Count;
    }

    // Endgültig löschen: nur Einträge, die bereits im Papierkorb liegen.
    public static async Task<IResult> DeleteAsync(IdsRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));

        var rows = await db.VaultItems
            .Where(i => i.UserId == access.UserId && req.Ids.Contains(i.Id) && i.DeletedAt != null)
            .ToListAsync();
        db.VaultItems.RemoveRange(rows);
        await db.SaveChangesAsync();
        return Results.Ok(new { deleted = rows.Count });
    }

    // ---- Abteilungs-Einträge: Mitgliedschaft mit Schreibrecht erforderlich ----

    public static async Task<IResult> CreateDepartmentItemAsync(Guid deptId, SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (await DenyWriteAsync(db, deptId, access) is { } denied) return denied;
        if (!Enum.IsDefined(req.Type)) return Results.BadRequest(new ApiError("Unbekannter Eintragstyp."));

        var item = Apply(new DepartmentItem { DepartmentId = deptId }, req);
        db.DepartmentItems.Add(item);
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    public static async Task<IResult> UpdateDepartmentItemAsync(Guid deptId, Guid itemId, SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (await DenyWriteAsync(db, deptId, access) is { } denied) return denied;
        if (!Enum.IsDefined(req.Type)) return Results.BadRequest(new ApiError("Unbekannter Eintragstyp."));

        var item = await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == itemId && i.DepartmentId == deptId && i.DeletedAt == null);
        if (item == null) return Results.NotFound(new ApiError("Eintrag nicht gefunden."));

        Apply(item, req);
        item.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    public static async Task<IResult> MoveDepartmentItemAsync(Guid deptId, Guid itemId, MoveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (await DenyWriteAsync(db, deptId, access) is { } denied) return denied;

        var item = await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == itemId && i.DepartmentId == deptId && i.DeletedAt == null);
        if (item == null) return Results.NotFound(new ApiError("Eintrag nicht gefunden."));

        var folders = await db.DepartmentItems
            .Where(i => i.DepartmentId == deptId && i.Type == FolderType && i.DeletedAt == null)
            .ToDictionaryAsync(i => i.Id, i => i.FolderId);
        if (!TryTargetFolder(item.Id, req.FolderId, folders, out var target))
            return Results.BadRequest(new ApiError("Zielordner ungültig."));

        item.FolderId = target;
        item.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(item));
    }

    // Abteilungs-Einträge in den Papierkorb der Abteilung (mit löschendem Benutzer).
    public static async Task<IResult> TrashDepartmentItemsAsync(Guid deptId, TrashRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (await DenyWriteAsync(db, deptId, access) is { } denied) return denied;
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));

        var rows = await db.DepartmentItems
            .Where(i => i.DepartmentId == deptId && req.Ids.Contains(i.Id) && i.DeletedAt == null)
            .ToListAsync();
        var now = DateTimeOffset.UtcNow;
        foreach (var r in rows)
        {
            r.DeletedAt = now;
            r.DeletedByUserId = access.UserId;
            r.UpdatedAt = now;
        }
        await db.SaveChangesAsync();
        return Results.Ok(new { trashed = rows.Count });
    }

    internal static VaultItemDto ToDto(ItemBase i) =>
        new(i.Id, (VaultItemType)i.Type, i.Name, i.Data, i.FolderId, i.Favorite, i.CreatedAt, i.UpdatedAt);

    // Felder aus der Anfrage übernehmen (Anlegen und Ändern, persönlich und in der Abteilung).
    private static T Apply<T>(T item, SaveVaultItemRequest req) where T : ItemBase
    {
        item.Type = (int)req.Type;
        item.Name = req.Name ?? "";
        item.Data = req.Data ?? "";
        item.FolderId = req.FolderId;
        item.Favorite = req.Favorite;
        return item;
    }

    // 401 without token, 403 for non-members and for members without write access, otherwise null.
    private static async Task<IResult?> DenyWriteAsync(AppDbContext db, Guid deptId, AccessContext access)
    {
        if (!access.IsAuthenticated) return Results.Unauthorized();
        var member = await db.DepartmentMemberships.FirstOrDefaultAsync(m => m.DepartmentId == deptId && m.UserId == access.UserId);
        if (member == null) return Results.Forbid();
        if (!member.CanWrite) return Results.Json(new ApiError("Nur-Lese-Zugriff: Änderungen sind nicht erlaubt."), statusCode: 403);
        return null;
    }

    /// <summary>
    /// Zielordner: leer = oberste Ebene, sonst ein aktiver Ordner des Bereichs (folders: Id → übergeordneter
    /// Ordner). Ein Ordner darf nicht in sich selbst oder einen seiner Unterordner.
    /// </summary>
    private static bool TryTargetFolder(Guid itemId, string? folderId, Dictionary<Guid, string?> folders, out string? target)
    {
        target = null;
        if (string.IsNullOrWhiteSpace(folderId)) return true;
        if (!Guid.TryParse(folderId, out var id) || !folders.ContainsKey(id)) return false;
        // Walk up from the target to the top; meeting the moved item would make a cycle.
        var seen = new HashSet<Guid>();
        for (Guid? cur = id; cur is Guid c && seen.Add(c);
             cur = folders.TryGetValue(c, out var parent) && Guid.TryParse(parent, out var p) ? p : null)
        {
            if (c == itemId) return false;
        }
        target = id.ToString();
        return true;
    }

    // Restores the rows; a row whose folder is missing or still in the trash moves to the top level.
    private static async Task RestoreRowsAsync(AppDbContext db, Guid userId, List<VaultItem> rows)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var r in rows) { r.DeletedAt = null; r.DeleteReason = null; r.UpdatedAt = now; }

        // Active folders: those in the database plus the folders restored in this call.
        var activeFolderIds = (await db.VaultItems
                .Where(i => i.UserId == userId && i.Type == FolderType && i.DeletedAt == null)
                .Select(i => i.Id).ToListAsync())
            .Concat(rows.Where(r => r.Type == FolderType).Select(r => r.Id))
            .Select(g => g.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows.Where(r => Program.IsInMissingFolder(r, activeFolderIds)))
            r.FolderId = null;
        await db.SaveChangesAsync();
    }
}
