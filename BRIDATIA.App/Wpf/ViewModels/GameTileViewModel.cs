/*
 * Exposes one game's descriptor to a selectable tile, deriving initials and an artwork path for
 * display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

public sealed partial class GameTileViewModel : ObservableObject
{
    public required GameDescriptor Descriptor { get; init; }

    [ObservableProperty] private bool _isSelected;

    public string Name => Descriptor.Name;
    public string Publisher => Descriptor.Publisher;
    public string Accent => Descriptor.AccentColor;
    public bool IsAvailable => Descriptor.IsAvailable;
    /// <summary>
    /// Takes the first letter of up to two words; empty entries from repeated spaces are skipped,
    /// so "Wild  Hunt Saga" gives "WH".
    /// </summary>
    public string Initials => new(Descriptor.Name.Split(' ').Where(w => w.Length > 0).Take(2)
        .Select(w => w[0]).ToArray());

    /// <summary>
    /// Relative URI for the tile's artwork, or null when there is none.
    /// </summary>
    public string? IconUri
    {
        get
        {
            string? path = Descriptor.IconPath;
            // Null or empty paths give null; otherwise backslashes become forward slashes and a
            // leading slash is added, so "img\hs.png" becomes "/img/hs.png".
            return path is { Length: > 0 } ? "/" + path.Replace('\\', '/') : null;
        }
    }

    public bool HasIcon => IconUri is not null;
}
