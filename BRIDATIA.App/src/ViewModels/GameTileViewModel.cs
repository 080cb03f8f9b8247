using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

/// <summary>One game tile in the Games picker. Wraps a game descriptor with
/// selection state and display details derived from it.</summary>
public sealed partial class GameTileViewModel : ObservableObject
{
    /// <summary>
    /// Must be set in the object initializer. Every display property reads it on each access.
    /// </summary>
    public required GameDescriptor Descriptor { get; init; }

    [ObservableProperty] private bool _isSelected;

    public string Name => Descriptor.Name;
    public string Publisher => Descriptor.Publisher;
    public string Accent => Descriptor.AccentColor;
    /// <summary>
    /// Initials below skips empty pieces from doubled spaces and keeps at most two first letters,
    /// so a one-word name yields one letter.
    /// </summary>
    public bool IsAvailable => Descriptor.IsAvailable;

    /// <summary>"HS" for "Hearthstone"; "MS" for "Marvel Snap".</summary>
    public string Initials => new(Descriptor.Name.Split(' ')
        .Where(w => w.Length > 0).Take(2).Select(w => w[0]).ToArray());

    /// <summary>The game's tile-sized emblem (resource-root-relative URI for an Image
    /// source); null when the game has no icon path — the tile falls back to
    /// its initials.</summary>
    public string? IconUri =>
        Descriptor.IconPath is { Length: > 0 } p ? "/" + p.Replace('\\', '/') : null;

    /// <summary>
    /// False for a null or empty path. IconUri adds a leading slash and turns backslashes into
    /// slashes, so "icons\hs.png" becomes "/icons/hs.png".
    /// </summary>
    public bool HasIcon => IconUri is not null;
}
