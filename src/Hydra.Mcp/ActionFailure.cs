namespace Hydra.Mcp;

/// <summary>Turns a failure into a sentence a user can act on, never a stack trace.</summary>
public static class ActionFailure
{
    /// <param name="e">What went wrong, whose own message is the reason; <see langword="null"/> when there is none.</param>
    /// <param name="action">What could not be done, such as "send the message".</param>
    public static string Describe(Exception? e, string action)
    {
        string reason = e?.Message.Trim().TrimEnd('.') ?? "";

        return reason.Length == 0 ? $"Could not {action}." : $"Could not {action}: {reason}.";
    }
}
