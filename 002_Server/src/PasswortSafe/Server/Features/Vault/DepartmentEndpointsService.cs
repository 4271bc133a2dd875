/*
 * Handles departments, their memberships and invitations. Creating, renaming, deleting and listing
 * departments and invitations go through DenyAdmin. Member changes go through DenyManagerAsync.
 * Both helpers return a finished error result to send back, or null to let the endpoint go on. A
 * membership with an empty EncryptedDepartmentKey is pending: AddDepartmentMemberAsync can create
 * one, GetPendingInvitationsAsync lists them, and FinalizeMemberKeyAsync sets the key exactly
 * once. Revoking a member flags the department for key rotation. Invitation department ids are
 * kept as a comma-joined string and parsed back in ToDto.
 */
using System.Net.Mail;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features;

/// <summary>
/// Abteilungen, ihre Mitglieder und Einladungen. Anlegen, Umbenennen, Löschen und die Liste aller
/// Abteilungen und Einladungen sind Administratoren vorbehalten; Mitglieder verwalten Administratoren
/// und die Verwalter der Abteilung (Mitglied mit Schreibrecht). Den Abteilungsschlüssel verschlüsselt
/// der Client je Mitglied; der Server speichert ihn nur.
/// </summary>
public static class DepartmentEndpointsService
{
    public static async Task<IResult> CreateDepartmentAsync(CreateDepartmentRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        // The pattern match returns the helper's 401 or 403 as is; null falls through to the work
        // below.
        if (DenyAdmin(principal) is { } denied) return denied;
        // A null or whitespace-only name becomes empty and gives 400; otherwise the trimmed name
        // is stored.
        var name = req.Name?.Trim() ?? "";
        if (name.Length == 0) return Results.BadRequest(new ApiError("Name der Abteilung fehlt."));

        var dept = new Department { Name = name };
        db.Departments.Add(dept);
        await db.SaveChangesAsync();
        // A new department has no members and no items yet, so both counts are 0.
        return Results.Ok(new DepartmentDto(dept.Id, dept.Name, 0, 0));
    }

    public static async Task<IResult> RenameDepartmentAsync(Guid id, RenameDepartmentRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        if (DenyAdmin(principal) is { } denied) return denied;
        var name = req.Name?.Trim() ?? "";
        if (name.Length == 0) return Results.BadRequest(new ApiError("Name der Abteilung fehlt."));

        var dept = await db.Departments.FindAsync(id);
        if (dept == null) return Results.NotFound(new ApiError("Abteilung nicht gefunden."));
        dept.Name = name;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    // Löscht die Abteilung mit ihren Mitgliedschaften und Einträgen (auch denen im Papierkorb).
    public static async Task<IResult> DeleteDepartmentAsync(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        if (DenyAdmin(principal) is { } denied) return denied;
        // Memberships and items are loaded with the department so all three can be removed in one
        // SaveChanges. There is no DeletedAt filter, so trashed items are removed too.
        var dept = await db.Departments.Include(d => d.Memberships).Include(d => d.Items).FirstOrDefaultAsync(d => d.Id == id);
        if (dept == null) return Results.NotFound(new ApiError("Abteilung nicht gefunden."));

        db.DepartmentMemberships.RemoveRange(dept.Memberships);
        db.DepartmentItems.RemoveRange(dept.Items);
        db.Departments.Remove(dept);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Nimmt einen Benutzer auf. Ohne Schlüssel wartet die Mitgliedschaft, bis ein Verwalter ihn
    /// nachreicht (finalize-key); bis dahin fehlt sie in /api/departments/my.
    /// </summary>
    public static async Task<IResult> AddDepartmentMemberAsync(Guid id, AddMemberRequest req, ClaimsPrincipal principal, AppDbContext db, EmailService email)
    {
        // Authorization runs before the existence check. A non-admin has no membership in an
        // unknown department and gets 403; an admin gets 404.
        if (await DenyManagerAsync(db, id, principal) is { } denied) return denied;
        var dept = await db.Departments.FindAsync(id);
        if (dept == null) return Results.NotFound(new ApiError("Abteilung nicht gefunden."));
        var user = await db.Users.FindAsync(req.UserId);
        if (user == null) return Results.NotFound(new ApiError("Benutzer nicht gefunden."));
        // Adding the same user twice gives 409 instead of a second membership row.
        if (await db.DepartmentMemberships.AnyAsync(m => m.DepartmentId == id && m.UserId == req.UserId))
            return Results.Conflict(new ApiError("Der Benutzer ist bereits Mitglied der Abteilung."));

        db.DepartmentMemberships.Add(new DepartmentMembership
        {
            DepartmentId = id,
            UserId = req.UserId,
            EncryptedDepartmentKey = req.EncryptedDepartmentKey ?? "",
            CanWrite = req.CanWrite,
        });
        // The membership is saved before the mail is sent, and TrySendAsync swallows mail errors,
        // so a failed notification never undoes the change.
        await db.SaveChangesAsync();

        // The greeting adds the user's name only when one is set. The text states read-only or
        // write access, and it adds the pending-access sentence only when no key came with the
        // request.
        await NotificationMail.TrySendAsync(email, user.Email, $"Neue Abteilung: {dept.Name}",
            $"Hallo{(string.IsNullOrWhiteSpace(user.Name) ? "" : " " + user.Name)},\n\n"
            + $"du wurdest der Abteilung „{dept.Name}“ in VeltaRen hinzugefügt"
            + (req.CanWrite ? " (mit Schreibrecht)" : " (nur lesen)") + ".\n\n"
            + (string.IsNullOrEmpty(req.EncryptedDepartmentKey) ? "Der Zugriff wird freigeschaltet, sobald ein Verwalter der Abteilung deinen Schlüssel bestätigt hat.\n\n" : "")
            + "VeltaRen");
        return Results.NoContent();
    }

    /// <summary>
    /// Entzieht die Mitgliedschaft. Das frühere Mitglied kannte den Abteilungsschlüssel, daher wird
    /// die Abteilung zugleich für einen neuen Schlüssel vorgemerkt.
    /// </summary>
    public static async Task<IResult> RevokeDepartmentMemberAsync(Guid deptId, Guid memberUserId, ClaimsPrincipal principal, AppDbContext db, EmailService email)
    {
        if (await DenyManagerAsync(db, deptId, principal) is { } denied) return denied;
        // The department is loaded along with the membership so its rotation flag can be set and
        // its name used in the mail.
        var membership = await db.DepartmentMemberships.Include(m => m.Department)
            .FirstOrDefaultAsync(m => m.DepartmentId == deptId && m.UserId == memberUserId);
        if (membership == null) return Results.NotFound(new ApiError("Mitgliedschaft nicht gefunden."));

        db.DepartmentMemberships.Remove(membership);
        // The membership removal and the rotation flag are written by the same SaveChanges.
        membership.Department.KeyRotationRequested = true;
        await db.SaveChangesAsync();

        // The user is looked up after the save; if the user row no longer exists, no mail is sent.
        var user = await db.Users.FindAsync(memberUserId);
        if (user != null)
            await NotificationMail.TrySendAsync(email, user.Email, $"Zugriff entzogen: {membership.Department.Name}",
                $"Hallo{(string.IsNullOrWhiteSpace(user.Name) ? "" : " " + user.Name)},\n\n"
                + $"dein Zugriff auf die Abteilung „{membership.Department.Name}“ in VeltaRen wurde entzogen.\n\nVeltaRen");
        return Results.NoContent();
    }

    // Einladung zu einem Schlüssel: wer den Schlüssel kennt, darf sie lesen (Registrierungsseite).
    public static async Task<IResult> GetInvitationAsync(string token, AppDbContext db)
    {
        // Looks up by token alone and takes no principal, so anyone holding the token gets the
        // DTO.
        var inv = await db.Invitations.FirstOrDefaultAsync(i => i.Token == token);
        return inv == null ? Results.NotFound(new ApiError("Einladung nicht gefunden.")) : Results.Ok(ToDto(inv));
    }

    public static async Task<IResult> GetAllInvitationsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        if (DenyAdmin(principal) is { } denied) return denied;
        // All invitations are loaded and then sorted newest first in memory.
        var list = await db.Invitations.ToListAsync();
        return Results.Ok(list.OrderByDescending(i => i.CreatedAt).Select(ToDto).ToList());
    }

    /// <summary>Legt eine Einladung an; die Registrierung mit dieser E-Mail löst sie ein (RegisterAsync).</summary>
    public static async Task<IResult> CreateInvitationAsync(CreateInvitationRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        if (DenyAdmin(principal) is { } denied) return denied;
        // The address is trimmed and lower-cased before it is checked and stored, so mixed-case
        // input with spaces matches the stored form.
        var email = req.Email?.Trim().ToLowerInvariant() ?? "";
        if (!MailAddress.TryCreate(email, out _)) return Results.BadRequest(new ApiError("Ungültige E-Mail-Adresse."));
        // An address that already has an account or an invitation gives 409, so each address has
        // at most one invitation.
        if (await db.Users.AnyAsync(u => u.Email == email))
            return Results.Conflict(new ApiError("Es existiert bereits ein Konto mit dieser E-Mail."));
        if (await db.Invitations.AnyAsync(i => i.Email == email))
            return Results.Conflict(new ApiError("Für diese E-Mail besteht bereits eine Einladung."));

        // Duplicates are removed first so the count check works: for [A, A, B] the list becomes
        // [A, B], and the query must find exactly 2 departments.
        var deptIds = (req.DepartmentIds ?? []).Distinct().ToList();
        // If any id matches no department, the counts differ and the request gives 400.
        if (await db.Departments.CountAsync(d => deptIds.Contains(d.Id)) != deptIds.Count)
            return Results.BadRequest(new ApiError("Abteilung nicht gefunden."));

        var inv = new Invitation
        {
            Email = email,
            Name = string.IsNullOrWhiteSpace(req.Name) ? null : req.Name.Trim(),
            AdManaged = req.AdManaged,
            DepartmentIdsCsv = string.Join(",", deptIds),
        };
        db.Invitations.Add(inv);
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(inv));
    }

    // Zurückziehen bzw. Ablehnen: der Schlüssel der Einladung genügt als Nachweis.
    public static async Task<IResult> DeleteInvitationAsync(string token, AppDbContext db)
    {
        // The token alone is enough to delete; no signed-in caller is needed.
        var inv = await db.Invitations.FirstOrDefaultAsync(i => i.Token == token);
        if (inv == null) return Results.NotFound(new ApiError("Einladung nicht gefunden."));
        db.Invitations.Remove(inv);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Mitgliedschaften, die noch auf ihren Abteilungsschlüssel warten (z. B. aus einer eingelösten
    /// Einladung), mit dem öffentlichen Schlüssel des Mitglieds: Administratoren sehen alle, Verwalter
    /// die ihrer Abteilungen.
    /// </summary>
    public static async Task<IResult> GetPendingInvitationsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        // Departments the caller manages: write access and a key already set. This stays a query
        // and becomes a subquery of the one below instead of running on its own.
        var managed = db.DepartmentMemberships
            .Where(m => m.UserId == access.UserId && m.CanWrite && m.EncryptedDepartmentKey != "")
            .Select(m => m.DepartmentId);
        // Only pending memberships are listed. Admins see all of them; other callers see only
        // those in departments found by the managed query.
        var pending = await db.DepartmentMemberships
            .Where(m => m.EncryptedDepartmentKey == "" && (access.IsAdmin || managed.Contains(m.DepartmentId)))
            .Join(db.Users, m => m.UserId, u => u.Id,
                (m, u) => new PendingMemberDto(m.DepartmentId, m.Department.Name, u.Id, u.Email, u.Name, u.PublicKey))
            .ToListAsync();
        return Results.Ok(pending);
    }

    // Reicht den (für das Mitglied verschlüsselten) Abteilungsschlüssel einer wartenden Mitgliedschaft nach.
    public static async Task<IResult> FinalizeMemberKeyAsync(Guid deptId, Guid memberUserId, FinalizeMemberKeyRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        if (await DenyManagerAsync(db, deptId, principal) is { } denied) return denied;
        // A blank key is rejected because storing an empty string would leave the membership
        // pending.
        if (string.IsNullOrWhiteSpace(req.EncryptedDepartmentKey))
            return Results.BadRequest(new ApiError("Schlüssel fehlt."));
        var membership = await db.DepartmentMemberships.FirstOrDefaultAsync(m => m.DepartmentId == deptId && m.UserId == memberUserId);
        if (membership == null) return Results.NotFound(new ApiError("Mitgliedschaft nicht gefunden."));
        // Only a pending membership accepts a key; once a key is set, this endpoint answers 409
        // and never overwrites it.
        if (membership.EncryptedDepartmentKey != "")
            return Results.Conflict(new ApiError("Die Mitgliedschaft hat bereits einen Schlüssel."));

        membership.EncryptedDepartmentKey = req.EncryptedDepartmentKey;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    // Rolle eines Mitglieds: Verwalter/Schreibrecht (CanWrite) oder nur lesen.
    public static async Task<IResult> SetMemberRoleAsync(Guid deptId, Guid memberUserId, SetMemberRoleRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        if (await DenyManagerAsync(db, deptId, principal) is { } denied) return denied;
        var membership = await db.DepartmentMemberships.FirstOrDefaultAsync(m => m.DepartmentId == deptId && m.UserId == memberUserId);
        if (membership == null) return Results.NotFound(new ApiError("Mitgliedschaft nicht gefunden."));

        // Setting CanWrite to true also makes the member a manager for DenyManagerAsync, which
        // checks only this flag and not whether a key is set.
        membership.CanWrite = req.CanWrite;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Merkt die Abteilung für einen neuen Schlüssel vor (Department.KeyRotationRequested); ein
    /// Verwalter setzt ihn mit POST /api/departments/{id}/key. Anfordern dürfen Administratoren und
    /// alle Mitglieder.
    /// </summary>
    public static async Task<IResult> RequestKeyRotationAsync(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        var dept = await db.Departments.FindAsync(id);
        if (dept == null) return Results.NotFound(new ApiError("Abteilung nicht gefunden."));
        // Any member may request rotation, with or without write access. Non-members get a plain
        // Forbid with no error body.
        if (!access.IsAdmin && !await db.DepartmentMemberships.AnyAsync(m => m.DepartmentId == id && m.UserId == access.UserId))
            return Results.Forbid();

        dept.KeyRotationRequested = true;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    // Alle Abteilungen für die Verwaltung.
    public static async Task<IResult> GetDepartmentsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        if (DenyAdmin(principal) is { } denied) return denied;
        return Results.Ok(await ToManagedDtos(db.Departments).ToListAsync());
    }

    /// <summary>
    /// Shared with SendEndpointsService.GetManagedDepartmentsAsync. Departments are ordered by
    /// name. MemberCount includes pending memberships, and ItemCount counts only items that are not
    /// in the trash.
    /// </summary>
    internal static IQueryable<ManagedDepartmentDto> ToManagedDtos(IQueryable<Department> departments) =>
        departments.OrderBy(d => d.Name).Select(d => new ManagedDepartmentDto(d.Id, d.Name, d.Memberships.Count,
            d.Items.Count(i => i.DeletedAt == null), d.KeyVersion, d.KeyRotationRequested));

    /// <summary>
    /// The stored string is split on commas and anything that is not a Guid is skipped, so an empty
    /// string gives an empty array.
    /// </summary>
    private static InvitationDto ToDto(Invitation i) => new(i.Id, i.Email, i.Name, i.AdManaged,
        i.DepartmentIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(s => Guid.TryParse(s, out _)).Select(Guid.Parse).ToArray(),
        i.CreatedAt, i.Token);

    // 401 without token, 403 for non-admins.
    private static IResult? DenyAdmin(ClaimsPrincipal principal)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        // Null means the caller is an admin and may go on; a signed-in non-admin gets 403 with an
        // error body.
        return access.IsAdmin ? null : Results.Json(new ApiError("Nur für Administratoren."), statusCode: 403);
    }

    // 401 without token, 403 unless admin or manager (member with write access) of the department.
    private static async Task<IResult?> DenyManagerAsync(AppDbContext db, Guid deptId, ClaimsPrincipal principal)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        // Admins pass without a membership check; anyone else needs a membership in this
        // department with CanWrite set.
        if (access.IsAdmin || await db.DepartmentMemberships.AnyAsync(m => m.DepartmentId == deptId && m.UserId == access.UserId && m.CanWrite))
            return null;
        return Results.Json(new ApiError("Nur Administratoren und Verwalter der Abteilung dürfen Mitglieder verwalten."), statusCode: 403);
    }
}
