/*
 * Accepts an upload of raw attachment bytes for exactly one target item: a personal vault item
 * owned by the caller, or a department item whose membership grants write access. Authorization
 * runs first, before any body is read. The body is then copied into memory in chunks, with a size
 * cap checked against Content-Length and again while streaming. The bytes are saved with the
 * client-supplied name, type and declared size, and a DTO of the stored row is returned.
 */
using PasswortSafe.Shared;
using PasswortSafe.Server;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

internal partial class Program
{
    private static async Task<IResult> UploadAttachment(ClaimsPrincipal principal, Guid? vaultItemId, Guid? departmentItemId, AppDbContext db, HttpRequest request, string name, string type, long size)
    {
        var uid = principal.UserId();
        // Setting both targets is rejected before any database lookup; setting neither falls
        // through to the final else.
        if (vaultItemId.HasValue && departmentItemId.HasValue)
        {
            return Results.BadRequest(new ApiError("Es darf nur ein Ziel-Eintrag angegeben werden."));
        }

        if (vaultItemId.HasValue)
        {
            var vid = vaultItemId.GetValueOrDefault();
            // Soft-deleted items (DeletedAt set) count as not owned, so the caller gets 403 rather
            // than 404.
            var ownsItem = await db.VaultItems.AnyAsync(i => i.Id == vid && i.UserId == uid && i.DeletedAt == null);
            if (!ownsItem)
            {
                return Results.Forbid();
            }
        }
        else if (departmentItemId.HasValue)
        {
            var did = departmentItemId.GetValueOrDefault();
            // In the private edition, department targets are refused outright.
            if (Edition.IsPrivate)
            {
                return Results.Forbid();
            }

            var item = await db.DepartmentItems.FirstOrDefaultAsync(i => i.Id == did && i.DeletedAt == null);
            if (item == null)
            {
                return Results.NotFound();
            }

            var membership = await db.DepartmentMemberships.FirstOrDefaultAsync(x => x.DepartmentId == item.DepartmentId && x.UserId == uid);
            if (membership == null)
            {
                return Results.Forbid();
            }

            // Members without write permission get a 403 with an explanatory message instead of a
            // bare Forbid.
            if (membership.CanWrite == false)
            {
                return Results.Json(new ApiError("Nur-Lese-Zugriff: Anhänge können nicht geändert werden."), statusCode: 403);
            }
        }
        else
        {
            return Results.BadRequest(new ApiError("Kein Ziel-Eintrag angegeben."));
        }

        // ContentLength is null for chunked requests, so this comparison is false and only the
        // streaming check below applies.
        if (request.ContentLength > 21500000)
        {
            return Results.BadRequest(new ApiError("Datei zu groß (max. 20 MB)."));
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(chunk, 0, chunk.Length)) > 0)
        {
            // The check runs before writing, so the buffer never grows past 21,500,000 bytes. For
            // example, 21,480,000 bytes buffered plus an 81,920-byte read is rejected.
            if (buffer.Length + read > 21500000)
            {
                return Results.BadRequest(new ApiError("Datei zu groß (max. 20 MB)."));
            }

            buffer.Write(chunk, 0, read);
        }

        var data = buffer.ToArray();
        if (data.Length == 0)
        {
            return Results.BadRequest(new ApiError("Keine Daten empfangen."));
        }

        if (data.Length > 21500000)
        {
            return Results.BadRequest(new ApiError("Datei zu groß (max. 20 MB)."));
        }

        var attachment = new Attachment
        {
            VaultItemId = vaultItemId,
            DepartmentItemId = departmentItemId,
            EncryptedName = name,
            ContentType = type,
            Size = size,
            Data = data
        };
        db.Attachments.Add(attachment);
        await db.SaveChangesAsync();
        return Results.Ok(new AttachmentDto(attachment.Id, attachment.EncryptedName, attachment.ContentType, attachment.Size, attachment.CreatedAt));
    }
}
