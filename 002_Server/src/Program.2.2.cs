using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Shared;

partial class Program
{
    static async Task<IResult> ListUsers(AppDbContext db)
    {
        var users = await db.Users.ToListAsync();
        // Counts are grouped in the database; users with no entries are absent here, so
        // GetValueOrDefault yields 0.
        var byUser = (await db.VaultItems.GroupBy(i => i.UserId)
            .Select(g => new { UserId = g.Key, Count = g.Count() })
            .ToListAsync())
            .ToDictionary(x => x.UserId, x => x.Count);
        var list = users.OrderBy(u => u.Email).Select(u => new AdminUserDto(
            u.Id, u.Email, u.DisplayName, u.Role, u.Active, u.CreatedAt, u.LastLoginAt,
            byUser.GetValueOrDefault(u.Id),
            u.PasswordResetTokenHash != null,
            u.PasswordResetTokenExpiresAt)).ToList();
        return Results.Ok(list);
    }
}
