namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// Where the choice of addon comes from.
/// </summary>
public interface IAddonCatalog
{
    /// <summary>Addons that can be installed, in the order they should be offered.</summary>
    Task<IReadOnlyList<AddonPackage>> GetAvailableAsync(CancellationToken ct = default);
}
