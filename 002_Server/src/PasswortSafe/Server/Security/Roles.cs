namespace PasswortSafe.Server.Security;

/// <summary>Rollen im Token und die Richtlinie der Verwaltungs-Routen.</summary>
public static class Roles
{
    public const string Admin = "Admin";
    public const string User = "User";
    public const string AdminPolicy = "Admin";
}
