using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>The rule find_contacts states, kept apart so the description and the matching cannot drift.</summary>
public static class ContactSearch
{
    /// <summary>
    /// The people whose name has a word starting with each word of the query, in any case; one query word
    /// may instead start their address, so "alex mo" finds Alex Morgan and "alex amorgan" does too.
    /// </summary>
    /// <param name="max">How many people at most, in the address book's order.</param>
    public static IReadOnlyList<Contact> Suggest(IReadOnlyList<Contact> contacts, string query, int max)
    {
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return contacts.Where(c => Matches(c, words)).Take(max).ToList();
    }

    private static bool Matches(Contact contact, string[] words)
    {
        string[] nameWords = contact.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] unmatched = words
            .Where(w => !nameWords.Any(n => n.StartsWith(w, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        return unmatched.Length == 0
            || (unmatched.Length == 1 && contact.Address.StartsWith(unmatched[0], StringComparison.OrdinalIgnoreCase));
    }
}
