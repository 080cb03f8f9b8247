using System.Reflection;

namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// The built-in <see cref="IAddonCatalog"/>: reads the addon payload that's embedded in this assembly
/// as manifest resources.
///
/// Files are matched by resource name, not directory layout.
/// </summary>
public sealed class BundledAddonCatalog : IAddonCatalog
{
    /// <summary>Prefix of the manifest-resource names that carry the addon payload.</summary>
    private const string ResourcePrefix = "BRIDATIA.Addon/";

    /// <summary>The data-collector addon.</summary>
    public const string DataCollectorId = "IxneLor";

    /// <summary>
    /// Lazy loads the resources once, on first request, and shares that list afterwards.
    /// </summary>
    private readonly Lazy<IReadOnlyList<AddonPackage>> _packages;

    public BundledAddonCatalog(Assembly? assembly = null)
    {
        var asm = assembly ?? typeof(BundledAddonCatalog).Assembly;
        _packages = new(() => Load(asm));
    }

    public Task<IReadOnlyList<AddonPackage>> GetAvailableAsync(CancellationToken ct = default)
        => Task.FromResult(_packages.Value);

    private static IReadOnlyList<AddonPackage> Load(Assembly asm)
    {
        // folder → files
        var byFolder = new Dictionary<string, List<AddonFile>>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in asm.GetManifestResourceNames())
        {
            // Match on the prefix and take the rest as the "/" separated relative path.
            var norm = name.Replace('\\', '/');
            // The prefix match is case-sensitive.
            if (!norm.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                continue;

            var relative = norm[ResourcePrefix.Length..];
            // This also rejects resources lying directly under the prefix, since a path needs a
            // folder part.
            if (!AddonPaths.IsSafeRelative(relative))
                continue;

            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null)
                continue;

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);

            var folder = relative.Split('/')[0];
            if (!byFolder.TryGetValue(folder, out var list))
                byFolder[folder] = list = [];
            list.Add(new AddonFile(relative, buffer.ToArray()));
        }

        var packages = new List<AddonPackage>();

        // Sorted by folder name, which gives the order packages are offered in. Each top-level
        // folder becomes its own package.
        foreach (var (folder, files) in byFolder.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The .toc is the addon's identity card and the only source of its Version; a folder
            // without one isn't offered.
            var toc = files.FirstOrDefault(f =>
                f.RelativePath.Equals($"{folder}/{folder}.toc", StringComparison.OrdinalIgnoreCase));

            if (toc == null)
                continue;

            var parsed = TocFile.Parse(toc.Content);

            packages.Add(new AddonPackage
            {
                Id = folder,
                Title = parsed.Title ?? folder,
                Version = parsed.Version ?? "0",
                Notes = parsed.Notes ?? "",
                Author = parsed.Author ?? "",
                Interface = parsed.Interface ?? "",
                Origin = "Bundled with the companion",
                IsDataCollector = string.Equals(folder, DataCollectorId, StringComparison.OrdinalIgnoreCase),
                Files = [.. files.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)],
            });
        }

        return packages;
    }
}
