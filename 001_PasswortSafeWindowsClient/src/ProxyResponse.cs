namespace PasswortSafe.WindowsClient;

/// <summary>Antwort des Vermittlers an das WebView: Status, Statustext, Inhalt und Inhaltstyp.</summary>
public readonly record struct ProxyResponse(int Status, string Reason, byte[] Body, string ContentType);
