namespace Hydra.Mcp;

/// <summary>Shows the user a message this app wants to send, so that only they decide whether it goes.</summary>
public interface ISendConfirmation
{
    /// <summary>Shows the whole message in Hydra and waits for the user's choice.</summary>
    Task<SendDecision> ConfirmAsync(OutgoingPreview preview, CancellationToken ct);

    /// <summary>Tells the user whether the message they chose to send went.</summary>
    /// <param name="failure">Why it did not go; <see langword="null"/> when it went.</param>
    void ReportOutcome(OutgoingPreview preview, string? failure);
}

/// <summary>The user's choice on a message this app wants to send.</summary>
public enum SendDecision
{
    /// <summary>
    /// Only this choice lets the message go; DontSend and TimedOut both leave it unsent, as the
    /// server tests check.
    /// </summary>
    Send,
    /// <summary>
    /// The user saw the message and declined it.
    /// </summary>
    DontSend,

    /// <summary>The user did not answer in time.</summary>
    TimedOut,
}
