/*
 * Returns attachment metadata for a personal vault item or a department item after an access
 * check. The vault id wins if both are given: the caller must own that item. The department route
 * is refused in the private edition and otherwise needs membership in the item's department.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Shared;

partial class Program
{
    static async Task<IResult> ListAttachments(ClaimsPrincipal principal, Guid? vaultItemId, Guid? departmentItemId, AppDbContext db)
    {
        var uid = principal.UserId();
        if (vaultItemId is { } vid)
        {
            // A missing item and another user's item both give Forbid, so the caller cannot tell
            // which case applies.
            if (!await db.VaultItems.AnyAsync(i => i.Id == vid && i.UserId == uid)) return Results.Forbid();
            var items = await db.Attachments.Where(a => a.VaultItemId == vid)
                .Select(a => new AttachmentDto(a.Id, a.EncryptedName, a.ContentType, a.Size, a.CreatedAt)).ToListAsync();
            return Results.Ok(items);
        }
        if (departmentItemId is { } did)
        {
            if (Edition.IsPrivate) return Results.Forbid();
            var item = await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == did);
            // Unlike the vault route, an unknown department item gives NotFound before membership
            // is checked.
            if (item is null) return Results.NotFound();
            bool member = await db.DepartmentMemberships.AnyAsync(x => x.DepartmentId == item.DepartmentId && x.UserId == uid);
            if (!member) return Results.Forbid();
            var items = await db.Attachments.Where(a => a.DepartmentItemId == did)
                .Select(a => new AttachmentDto(a.Id, a.EncryptedName, a.ContentType, a.Size, a.CreatedAt)).ToListAsync();
            return Results.Ok(items);
        }
        // Reached only when neither id is supplied.
        return Results.BadRequest(new ApiError("Kein Ziel-Eintrag angegeben."));
    }
}
