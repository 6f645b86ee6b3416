using System.Net.Mail;

namespace Hydra.Mcp;

/// <summary>Checks a recipient field before anything is saved or sent, so a name in place of an address is caught here.</summary>
public static class RecipientAddresses
{
    /// <summary>The first entry of <paramref name="value"/> that is not an email address, or <see langword="null"/>.</summary>
    /// <param name="field">The field's name as the user knows it: To, CC or BCC.</param>
    /// <param name="value">Addresses separated by semicolons; blank entries are ignored.</param>
    public static RecipientProblem? FirstProblem(string field, string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(entry => !MailAddress.TryCreate(entry, out _))
            .Select(entry => new RecipientProblem(field, entry))
            .FirstOrDefault();
}

/// <summary>An entry of a recipient field that is not an email address.</summary>
/// <param name="Field">The field it is in: To, CC or BCC.</param>
/// <param name="Entry">The entry as it was given.</param>
public sealed record RecipientProblem(string Field, string Entry);
