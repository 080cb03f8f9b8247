using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

/// <summary>
/// Import/export and enumeration of a game's decks. Game-specific encoding
/// (e.g. the base64 deckstring) lives in the game module, never here.
/// </summary>
public interface IDeckService
{
    /// <summary>Parses a share code into a deck; false when the code is invalid.</summary>
    bool TryImportCode(string code, string name, out Deck deck);

    /// <summary>Serializes a deck back into its share code.</summary>
    string ExportCode(Deck deck);

    /// <summary>The decks the game itself knows about, when it exposes them.</summary>
    Task<IReadOnlyList<Deck>> ReadFromGameAsync(CancellationToken ct = default);
}
