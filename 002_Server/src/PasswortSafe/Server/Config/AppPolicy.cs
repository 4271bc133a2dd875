namespace PasswortSafe.Server.Config;

/// <summary>Richtlinien der Routen, die einen angemeldeten (entsperrten) Tresor verlangen.</summary>
public static class AppPolicy
{
    public const string RequireUnlocked = "RequireUnlocked";
}
