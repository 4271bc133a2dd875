namespace PasswortSafe.Server;

/// <summary>
/// Datenordner des Servers (Datenbank, Schlüssel, Zertifikate, Updates, Sicherungen).
/// Standard: ProgramData\PassCircle bzw. /usr/share/PassCircle; überschreibbar per
/// Umgebungsvariable PASSCIRCLE_DATA_DIR.
/// </summary>
public static class PathHelper
{
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("PASSCIRCLE_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PassCircle");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Pfad einer Datei (oder eines Unterordners) im Datenordner.</summary>
    public static string DataFile(string name) => Path.Combine(DataDir, name);
}
