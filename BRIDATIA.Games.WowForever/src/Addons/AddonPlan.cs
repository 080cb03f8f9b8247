using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>What an add-on is, as far as the install menu cares.</summary>
public sealed record AddonStatus
{
    /// <summary>
    /// The package Id doubles as the add-on's folder name on the plan side, where TargetFolder is
    /// built from it.
    /// </summary>
    public required AddonPackage Package { get; init; }
    /// <summary>
    /// IsInstalled and IsManaged both derive from this. Every state except NotInstalled counts as
    /// installed. Only UpToDate, UpdateAvailable and NewerInstalled count as managed, so any other
    /// state reads as installed but not managed.
    /// </summary>
    public required AddonState State { get; init; }

    /// <summary>The version recorded in the manifest — null when something else put it there.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>The folder that identifies the add-on (<c>PrimaryFolder</c> in the map).</summary>
    public required string PrimaryFolder { get; init; }

    /// <summary>Managed files the player edited since install (empty for anything else).</summary>
    public IReadOnlyList<string> LocallyModified { get; init; } = [];

    /// <summary>Is the add-on folder there at all?</summary>
    public bool IsInstalled => State != AddonState.NotInstalled;

    /// <summary>Does this machine know what it owns — installed it, adopted it, or already had it?</summary>
    public bool IsManaged => State is AddonState.UpToDate or AddonState.UpdateAvailable
                                   or AddonState.NewerInstalled;

    /// <summary>Files the player edited since install — true whether or not there's an update waiting.</summary>
    public bool HasLocalChanges => LocallyModified.Count > 0;
}

/// <summary>One change an install would make inside the AddOns folder.</summary>
/// <param name="RelativePath">Path from the AddOns folder's parent — starts with the add-on folder's name.</param>
/// <param name="Kind">Add, replace, or remove.</param>
public sealed record PlannedFileChange(string RelativePath, FileChangeKind Kind);

/// <summary>
/// A dry run: what installing a package would change, computed without touching the disk. The UI shows
/// this list so the player gets the same thing the installer uses when it really runs.
/// </summary>
public sealed record AddonInstallPlan
{
    /// <summary>
    /// The Id becomes the folder name: TargetFolder joins it onto Install.AddOnsDir. An empty Id
    /// would point TargetFolder at the AddOns folder itself.
    /// </summary>
    public required AddonPackage Package { get; init; }
    /// <summary>
    /// Supplies AddOnsDir, the parent of every target folder this plan touches.
    /// </summary>
    public required WowForeverInstall Install { get; init; }

    /// <summary>Uninstalling this add-on (remove rather than install).</summary>
    public required bool IsRemoval { get; init; }

    /// <summary>The folder it lands in or is removed from.</summary>
    public string TargetFolder => Path.Combine(Install.AddOnsDir, Package.Id);

    /// <summary>Everything that would change.</summary>
    public required IReadOnlyList<PlannedFileChange> Changes { get; init; }

    /// <summary>Version already recorded, if any — what an update would replace.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>Files that no manifest accounts for would be overwritten.</summary>
    public bool OverwritesUnmanaged { get; init; }

    /// <summary>
    /// Managed files the player edited since install — updating overwrites these.
    /// </summary>
    public IReadOnlyList<string> OverwritesLocalEdits { get; init; } = [];

    /// <summary>The package is older than the version already installed.</summary>
    public bool IsDowngrade { get; init; }

    /// <summary>Anything to do at all? (Re-install of an up-to-date copy isn't.)</summary>
    public bool HasChanges => Changes.Count > 0;

    /// <summary>Confirm with the player before going ahead.</summary>
    public bool NeedsExtraCare => OverwritesUnmanaged || OverwritesLocalEdits.Count > 0 || IsDowngrade;
}

/// <param name="Success">False when it stopped — <see cref="Error"/> says why.</param>
/// <param name="FilesWritten">Files added or replaced.</param>
/// <param name="FilesRemoved">Files taken out of the AddOns folder (uninstall).</param>
public sealed record AddonInstallResult(
    bool Success,
    string? Error = null,
    int FilesWritten = 0,
    int FilesRemoved = 0)
{
    /// <summary>
    /// Only Success and Error are set here, so a failed result always reports zero files written
    /// and zero removed.
    /// </summary>
    public static AddonInstallResult Failed(string error) => new(Success: false, Error: error);
}
