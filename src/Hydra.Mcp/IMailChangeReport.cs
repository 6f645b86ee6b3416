namespace Hydra.Mcp;

/// <summary>Where Hydra hears of the changes this app makes, to announce them and to let the user undo them.</summary>
public interface IMailChangeReport
{
    /// <summary>Announces a change this app has made.</summary>
    void Changed(MailChange change);

    /// <summary>Puts back this app's newest change that can be undone.</summary>
    /// <returns>What Hydra says on putting it back; <see langword="null"/> when none is kept.</returns>
    /// <exception cref="InvalidOperationException">The change could not be put back.</exception>
    Task<string?> UndoLastAsync(CancellationToken ct);
}
