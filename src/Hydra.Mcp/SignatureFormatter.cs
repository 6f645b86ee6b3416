namespace Hydra.Mcp;

/// <summary>The account's signature as Hydra puts it under a message, so a message sent from here looks like one sent from Hydra.</summary>
public static class SignatureFormatter
{
    /// <summary>The signature behind the "-- " line that mail clients know it by; "" for a blank one.</summary>
    public static string Build(string? text) =>
        string.IsNullOrWhiteSpace(text) ? "" : "-- \n" + text.ReplaceLineEndings("\n").Trim();
}
