using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Reads and writes decks the player has created. Import/export uses deck codes.
/// </summary>
public interface IDeckService
{
    /// <summary>Parses a deck code. False when it isn't one.</summary>
    bool TryImportCode(string code, string name, out Deck deck);

    /// <summary>The code for a deck.</summary>
    string ExportCode(Deck deck);

    /// <summary>
    /// Asks the player's client for the decks it knows about. Returns <c>null</c> when the source
    /// has no fresh data to give (or can't be reached); the caller should simply use its cached
    /// snapshot in that case. An empty list is a valid answer and means exactly what it says.
    /// </summary>
    Task<IReadOnlyList<Deck>?> ReadFromGameAsync(CancellationToken ct = default);
}
