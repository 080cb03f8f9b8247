namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// One file belonging to an addon, with its bytes and their hash.
/// </summary>
public sealed class AddonFile
{
    /// <summary>Path relative to the AddOns directory, always "/" separated.</summary>
    public string RelativePath { get; }

    public byte[] Content { get; }
    public string Sha256 { get; }

    /// <summary>
    /// Sha256 is computed once here from the bytes as given.
    /// </summary>
    public AddonFile(string relativePath, byte[] content)
    {
        RelativePath = AddonPaths.Normalize(relativePath);
        Content = content;
        Sha256 = AddonPaths.Hash(content);
    }
}

/// <summary>
/// An addon the companion can install.
/// </summary>
public sealed class AddonPackage
{
    /// <summary>Top-level folder name under AddOns/ — what the addon is called to WoW itself.
    /// Not the marketing name.</summary>
    public required string Id { get; init; }

    public required string Title { get; init; }
    public required string Version { get; init; }
    public string Notes { get; init; } = "";
    public string Author { get; init; } = "";
    public string Interface { get; init; } = "";

    /// <summary>Short description, e.g. who publishes it.</summary>
    public string Origin { get; init; } = "";

    /// <summary>Marks the data-collector addon.</summary>
    public bool IsDataCollector { get; init; }

    public required IReadOnlyList<AddonFile> Files { get; init; }

    /// <summary>
    /// Folders under AddOns/ that this package owns. Used to remove the right things on uninstall.
    /// </summary>
    public IReadOnlyList<string> Folders => Files
        .Select(f => f.RelativePath.Split('/')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
