using System.Linq;
using System.Text.Json;

namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// Installs and removes bundled addons, and knows when one needs to be.
///
/// It takes the packages to work with as an argument rather than reaching for them, so the caller
/// decides where they come from.
///
/// Public surface:
///   GetStatus(install, package)
///   PlanInstall(install, package)  /  PlanRemove(install, package)
///   Apply(plan)                    →  the single I/O commit point
///
/// Only Apply writes files; never touches the network.
/// </summary>
public sealed class AddonInstaller
{
    // ------------------------------------------------------------------ status

    /// <summary>
    /// What state an addon is in.
    ///
    /// "Newer" wins over "different": if the installed copy reports a higher version than the one
    /// carried in the package, the user has the newer one and we don't paper over it with an older
    /// file — they either upgraded by hand or got it elsewhere.
    /// </summary>
    public AddonStatus GetStatus(WowForeverInstall install, AddonPackage package)
    {
        // The manifest is only ever read from and written to this folder, even when the package
        // spans sibling folders.
        var folder = Path.Combine(install.AddOnsDir, package.Id);

        if (!Directory.Exists(folder))
            return new AddonStatus { Package = package, State = AddonState.NotInstalled, PrimaryFolder = folder };

        var manifest = ReadManifest(folder);

        // Version comes off the TOC (which is what WoW reads), falling back to the manifest's.
        var installedVersion = TocFile.TryRead(Path.Combine(folder, package.Id + ".toc"))?.Version
                               ?? manifest?.Version;

        // Files that have been edited by hand.
        var modified = new List<string>();
        if (manifest != null)
        {
            foreach (var (relative, expectedSha) in manifest.Files)
            {
                var abs = Resolve(install, relative);
                // A manifest entry that resolves outside AddOns is not checked at all.
                if (abs == null)
                    continue;

                // A missing or unreadable file hashes to null and is not reported as modified, so
                // deleted files never show up here.
                var actual = HashFile(abs);
                if (actual != null && !string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
                    modified.Add(relative);
            }
        }

        var cmp = AddonPaths.CompareVersions(installedVersion, package.Version);

        AddonState state;
        if (manifest == null)
        {
            // Files present, but no record of them. An empty folder counts as not installed; anything
            // else is unmanaged, and Install will ask before touching it.
            bool empty;
            // If the folder can't be listed, it counts as not empty. That errs towards Unmanaged,
            // which asks before writing.
            try { empty = !Directory.EnumerateFileSystemEntries(folder).Any(); }
            catch { empty = false; }

            return new AddonStatus
            {
                Package = package,
                State = empty ? AddonState.NotInstalled : AddonState.Unmanaged,
                InstalledVersion = installedVersion,
                PrimaryFolder = folder,
            };
        }

        // Same version still needs the same bytes to count as up to date.
        state = cmp > 0 ? AddonState.NewerInstalled
              : cmp < 0 ? AddonState.UpdateAvailable
              : !MatchesPackage(install, package) ? AddonState.UpdateAvailable
              : AddonState.UpToDate;

        return new AddonStatus
        {
            Package = package,
            State = state,
            InstalledVersion = installedVersion,
            PrimaryFolder = folder,
            LocallyModified = modified,
        };
    }

    // -------------------------------------------------------------------- plan

    public AddonInstallPlan PlanInstall(WowForeverInstall install, AddonPackage package)
    {
        var status = GetStatus(install, package);
        var manifest = ReadManifest(status.PrimaryFolder);

        var changes = new List<PlannedFileChange>();
        var packageRelatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in package.Files)
        {
            packageRelatives.Add(f.RelativePath);

            // Package paths that would escape AddOns are dropped silently and never appear in the
            // plan.
            var dest = Resolve(install, f.RelativePath);
            if (dest == null)
                continue;

            // Files whose bytes already match are left out of the plan, so Apply rewrites only
            // what differs.
            if (!File.Exists(dest))
                changes.Add(new PlannedFileChange(f.RelativePath, FileChangeKind.Create));
            else if (!string.Equals(HashFile(dest), f.Sha256, StringComparison.OrdinalIgnoreCase))
                changes.Add(new PlannedFileChange(f.RelativePath, FileChangeKind.Replace));
        }

        // Files we installed last time but the current version doesn't ship any more — delete those,
        // or an upgrade would leave orphaned files behind. Only files we can prove are ours: the
        // manifest says so AND they're still under a folder this addon owns.
        if (manifest != null)
        {
            foreach (var old in manifest.Files.Keys)
            {
                // The set ignores case, so "A/x.lua" and "a/X.lua" are the same file here, as the
                // manifest keys are.
                if (packageRelatives.Contains(old))
                    continue;
                if (!Owns(package, old))
                    continue;

                var abs = Resolve(install, old);
                if (abs != null && File.Exists(abs))
                    changes.Add(new PlannedFileChange(old, FileChangeKind.Delete));
            }
        }

        // Only hand edits that this plan would overwrite or delete are reported. Edits to files
        // the plan leaves alone survive.
        var changedSet = new HashSet<string>(changes.Select(c => c.RelativePath), StringComparer.OrdinalIgnoreCase);

        return new AddonInstallPlan
        {
            Package = package,
            Install = install,
            IsRemoval = false,
            Changes = changes,
            InstalledVersion = status.InstalledVersion,
            OverwritesUnmanaged = status.State == AddonState.Unmanaged
                                  && changes.Any(c => c.Kind == FileChangeKind.Replace),
            OverwritesLocalEdits = status.LocallyModified
                                    .Where(changedSet.Contains)
                                    .ToList(),
            IsDowngrade = status.IsInstalled
                          && AddonPaths.CompareVersions(status.InstalledVersion, package.Version) > 0,
        };
    }

    public AddonInstallPlan PlanRemove(WowForeverInstall install, AddonPackage package)
    {
        var status = GetStatus(install, package);
        var manifest = ReadManifest(status.PrimaryFolder);

        var changes = new List<PlannedFileChange>();

        if (manifest != null)
        {
            // Sorted so the plan lists deletions in a stable order regardless of manifest key
            // order.
            foreach (var rel in manifest.Files.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                if (!Owns(package, rel))
                    continue;

                var abs = Resolve(install, rel);
                if (abs != null && File.Exists(abs))
                    changes.Add(new PlannedFileChange(rel, FileChangeKind.Delete));
            }
        }

        return new AddonInstallPlan
        {
            Package = package,
            Install = install,
            IsRemoval = true,
            Changes = changes,
            InstalledVersion = status.InstalledVersion,
            OverwritesLocalEdits = status.LocallyModified,
        };
    }

    // ------------------------------------------------------------------- apply

    public AddonInstallResult Apply(AddonInstallPlan plan)
    {
        // Re-check the client root. It's cheap, and it closes the window in which the player
        // reinstalls the game to a different drive between plan and apply.
        if (WowForeverLocator.Validate(plan.Install.FlavorDir, plan.Install.Source) == null)
            return AddonInstallResult.Failed($"WoW Forever is no longer at {plan.Install.FlavorDir}.");

        var folder = plan.TargetFolder;
        // Package paths must be unique ignoring case, or ToDictionary throws.
        var byRelative = plan.Package.Files.ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);

        int touched = 0, removed = 0;

        try
        {
            // All writes happen before any delete. The manifest is written last, so a failure part
            // way leaves the previous manifest on disk.
            foreach (var change in plan.Changes)
            {
                if (change.Kind == FileChangeKind.Delete)
                    continue;

                var dest = Resolve(plan.Install, change.RelativePath)
                    ?? throw new InvalidOperationException($"Unsafe path in addon package: {change.RelativePath}");

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                // Write to a sibling file then move it into place: a crash mid-write leaves the old
                // addon intact rather than a half-written file.
                var tmp = dest + ".oogtmp";
                // Create and Replace changes come only from package files, so the key is always
                // present. A leftover temp file from an earlier crash is overwritten here.
                File.WriteAllBytes(tmp, byRelative[change.RelativePath].Content);
                File.Move(tmp, dest, overwrite: true);
                touched++;
            }

            foreach (var change in plan.Changes.Where(c => c.Kind == FileChangeKind.Delete))
            {
                var abs = Resolve(plan.Install, change.RelativePath);
                // Existence is checked again because the disk may have changed since the plan was
                // made.
                if (abs != null && File.Exists(abs))
                {
                    File.Delete(abs);
                    removed++;
                }
            }

            var manifestPath = Path.Combine(folder, ManifestFile);

            if (plan.IsRemoval)
            {
                // The manifest goes first. Otherwise the primary folder would still hold it and
                // never count as empty below.
                if (File.Exists(manifestPath))
                    File.Delete(manifestPath);

                // Remove the folders we own, but only the empty ones — a folder that still holds a
                // file we didn't install is the user's, and must survive a rm of what we know about.
                foreach (var f in plan.Package.Folders)
                    RemoveEmptyDirectories(Path.Combine(plan.Install.AddOnsDir, f));
            }
            else
            {
                // The folder may not exist yet, for instance when the plan had no changes.
                Directory.CreateDirectory(folder);
                var manifest = new AddonManifest
                {
                    Addon = plan.Package.Id,
                    Version = plan.Package.Version,
                    InstalledAt = DateTimeOffset.UtcNow,
                    Files = plan.Package.Files.ToDictionary(f => f.RelativePath, f => f.Sha256,
                        StringComparer.OrdinalIgnoreCase),
                };
                File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, Json));
            }

            return new AddonInstallResult(true, null, touched, removed);
        }
        catch (UnauthorizedAccessException)
        {
            // UnauthorizedAccessException is not an IOException, so it needs its own clause. The
            // specific clauses must stay ahead of the catch-all.
            return AddonInstallResult.Failed(
                $"{(OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : "macOS")} wouldn't let the companion write to {plan.Install.AddOnsDir}. " +
                "The companion doesn't ask for administrator rights; check the folder's permissions or copy the addon in by hand.");
        }
        catch (IOException ex)
        {
            return AddonInstallResult.Failed($"A file was in use or couldn't be written: {ex.Message}");
        }
        catch (Exception ex)
        {
            return AddonInstallResult.Failed(ex.Message);
        }
    }

    // ---------------------------------------------------------------- internals

    private const string ManifestFile = AddonManifest.FileName;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Decides whether a manifest path may be deleted. The folder list comes from the current
    /// package, so a folder the package no longer ships counts only through the name rule below.
    /// </summary>
    private static bool Owns(AddonPackage package, string relative)
    {
        // Is it under one of this package's folders?
        var top = AddonPaths.Normalize(relative).Split('/')[0];
        if (package.Folders.Contains(top, StringComparer.OrdinalIgnoreCase))
            return true;

        // Or one of its sibling folders named after it (Id_Something, Id-Something)
        return top.StartsWith(package.Id + "_", StringComparison.OrdinalIgnoreCase)
            || top.StartsWith(package.Id + "-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only if every package file exists with identical bytes. Extra files on disk do not
    /// matter.
    /// </summary>
    private bool MatchesPackage(WowForeverInstall install, AddonPackage package)
    {
        foreach (var f in package.Files)
        {
            var abs = Resolve(install, f.RelativePath);
            if (abs == null || !string.Equals(HashFile(abs), f.Sha256, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves a package-relative path to an absolute one, returning null if it would escape the
    /// AddOns directory. Two layers: the shape check (no "..", no absolute, no drive letters) and a
    /// containment check after normalisation — either alone would be defeatable.
    /// </summary>
    private static string? Resolve(WowForeverInstall install, string relative)
    {
        if (!AddonPaths.IsSafeRelative(relative))
            return null;

        var root = Path.GetFullPath(install.AddOnsDir);
        var abs = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));

        // The trailing separator stops a sibling such as "AddOnsOld" from passing as being under
        // "AddOns".
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

        // Windows paths compare case-insensitively; elsewhere compare exactly.
        var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        return abs.StartsWith(rootWithSep, cmp) ? abs : null;
    }

    /// <summary>
    /// Any failure to read or parse yields null, which GetStatus reports as Unmanaged.
    /// </summary>
    private static AddonManifest? ReadManifest(string primaryFolder)
    {
        try
        {
            var path = Path.Combine(primaryFolder, ManifestFile);
            if (!File.Exists(path))
                return null;

            var m = JsonSerializer.Deserialize<AddonManifest>(File.ReadAllText(path));
            if (m == null)
                return null;

            // A manifest that lists a path we wouldn't be allowed to write shouldn't be able to make
            // us delete one either — drop anything unsafe rather than trusting it.
            m.Files = m.Files
                .Where(kv => AddonPaths.IsSafeRelative(kv.Key))
                .Select(kv => new KeyValuePair<string, string>(AddonPaths.Normalize(kv.Key), kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            return m;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null for a missing or unreadable file. A null never equals a stored hash.
    /// </summary>
    private static string? HashFile(string path)
    {
        try { return File.Exists(path) ? AddonPaths.Hash(File.ReadAllBytes(path)) : null; }
        catch { return null; }
    }

    private static void RemoveEmptyDirectories(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return;

            // Depth-first, so emptied children are gone before the parent is checked.
            foreach (var sub in Directory.GetDirectories(dir))
                RemoveEmptyDirectories(sub);

            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch
        {
            // Cosmetic: a leftover empty folder isn't worth refusing the whole uninstall over.
        }
    }
}
