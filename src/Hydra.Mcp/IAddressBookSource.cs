using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>Hydra's address book, for turning a name the user says into an address.</summary>
public interface IAddressBookSource
{
    /// <summary>Every contact; <see langword="null"/> while no account is signed in, so there is no address book yet.</summary>
    Task<IReadOnlyList<Contact>?> GetContactsAsync(CancellationToken ct);
}
