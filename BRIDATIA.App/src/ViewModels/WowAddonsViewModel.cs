/*
 * Builds the addons page. The page model asks the service for every addon's status and its saved
 * auto-update flag, wraps each pair in an item model, and swaps the items into a bound collection.
 * Each item keeps a reference to the page model, so install, remove and auto-update changes go
 * back to the page. The page calls the actions or service and then reloads the whole list. Service
 * change events are posted to the UI thread before a reload, and a flag drops any reload requested
 * while one is already running.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Games.WowForever;
using BRIDATIA.Games.WowForever.Addons;

namespace BRIDATIA.App.ViewModels;

/// <summary>One addon on the page, shaped for its panel.</summary>
public sealed class AddonItemViewModel : ObservableObject
{
    /// <summary>
    /// Back-reference used by the commands and the auto-update setter. HasPrimary also reads it to
    /// know whether an install folder is set.
    /// </summary>
    private readonly WowAddonsViewModel _owner;
    private bool _autoUpdate;

    public AddonItemViewModel(WowAddonsViewModel owner, AddonStatus status, bool autoUpdate)
    {
        _owner = owner;
        Status = status;
        _autoUpdate = autoUpdate;
        // Both commands only delegate to the page model, which does the work and then rebuilds
        // every item, so this instance is replaced after either runs.
        PrimaryCommand = new AsyncRelayCommand(() => _owner.InstallAsync(this));
        RemoveCommand = new AsyncRelayCommand(() => _owner.RemoveAsync(this));
    }

    public AddonStatus Status { get; }

    public IAsyncRelayCommand PrimaryCommand { get; }
    public IAsyncRelayCommand RemoveCommand { get; }

    public string Title => Status.Package.Title;
    public string Notes => Status.Package.Notes;

    /// <summary>
    /// Joins only the non-empty parts: author "A" and origin "B" give "by A · B", no author gives
    /// just "B", and neither gives an empty string.
    /// </summary>
    public string Byline => string.Join(" · ",
        new[]
        {
            string.IsNullOrEmpty(Status.Package.Author) ? null : "by " + Status.Package.Author,
            Status.Package.Origin,
        }.Where(s => !string.IsNullOrEmpty(s)));

    public string? AvailableVersion => Status.Package.Version;

    /// <summary>The plain-language version of the version status: never a
    /// coloured dot, always words.</summary>
    public string StateText => Status.State switch
    {
        AddonState.NotInstalled => "Not installed",
        AddonState.UpToDate => "Installed · " + Status.InstalledVersion,
        AddonState.UpdateAvailable => "Update available · " + Status.InstalledVersion + " → " + Status.Package.Version,
        AddonState.NewerInstalled => $"Installed · {Status.InstalledVersion} (newer than {Status.Package.Version})",
        _ => "Installed outside the companion" + (Status.InstalledVersion is null ? "" : " · " + Status.InstalledVersion),
    };

    public bool NeedsAttention => Status.State == AddonState.UpdateAvailable;

    /// <summary>Installing would overwrite the player's own edits; say so
    /// before the button would do it silently.</summary>
    public string? EditedNote => Status.HasLocalChanges
        ? "You've edited this addon's files, so it won't update on its own."
        : null;

    /// <summary>
    /// Null for UpToDate and NewerInstalled, which makes HasPrimary false, so those addons get no
    /// main button.
    /// </summary>
    public string? PrimaryText => Status.State switch
    {
        AddonState.NotInstalled => "Install",
        AddonState.UpdateAvailable => "Update",
        AddonState.Unmanaged => "Replace with this version",
        _ => null,
    };

    /// <summary>
    /// Also false while no install folder is known, since there is nowhere to copy the addon to.
    /// </summary>
    public bool HasPrimary => PrimaryText is not null && _owner.HasInstall;
    public bool CanRemove => Status.IsManaged;
    public bool CanAutoUpdate => Status.IsManaged;

    public bool AutoUpdate
    {
        get => _autoUpdate;
        set
        {
            // SetProperty returns false for an unchanged value, so the preference is written only
            // on a real toggle; the value passed to the constructor is never written back.
            if (SetProperty(ref _autoUpdate, value))
                _owner.SetAutoUpdateAsync(this, value);
        }
    }
}

/// <summary>
/// The addons page: every supported WoW Forever addon, installed or not, in
/// one place. Managed addons are copied into <c>WoW/Interface/AddOns</c> on
/// demand; automatic updates wait while the game is running.
/// </summary>
public sealed class WowAddonsViewModel : PageViewModel
{
    private readonly WowForeverService _service;
    private readonly WowForeverActions _actions;

    public ObservableCollection<AddonItemViewModel> Addons { get; } = new();

    public WowAddonsViewModel(WowForeverService service, WowForeverActions actions)
    {
        _service = service;
        _actions = actions;
        // Posting to the UI thread keeps the collection edits in RefreshAsync on the thread the
        // view binds from, whichever thread raises Changed.
        _service.Changed += () => UiThread.Post(() => _ = RefreshAsync());
    }

    public bool HasInstall => _service.Install is not null;

    public string InstallNote => HasInstall
        ? "Installing to " + _service.Install!.AddOnsDir
        : "Choose your WoW Forever folder on the Home page first. Addons can't be installed until the companion knows where the game is.";

    public string? RunningNote => _service.IsGameRunning
        ? "WoW Forever is running. Automatic updates wait until you close the game; anything you install now needs /reload (or a restart for a new addon)."
        : null;

    public override Task ActivateAsync() => RefreshAsync();

    /// <summary>
    /// Set while a refresh runs. A refresh started meanwhile returns at once instead of queuing, so
    /// it never runs.
    /// </summary>
    private bool _refreshing;

    private async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var statuses = await _service.GetAddonsAsync();
            // The new items are built in full before the visible list is touched, so a failure
            // while loading leaves the old list on screen.
            var items = new List<AddonItemViewModel>();
            foreach (var status in statuses)
                items.Add(new(this, status, await _service.GetAutoUpdateAsync(status.Package.Id)));

            Addons.Clear();
            foreach (var item in items)
                Addons.Add(item);

            // These depend on service state rather than on the list, so they are raised by hand
            // after each reload.
            OnPropertyChanged(nameof(HasInstall));
            OnPropertyChanged(nameof(InstallNote));
            OnPropertyChanged(nameof(RunningNote));
        }
        catch
        {
            // Keep what's on screen until the next refresh.
        }
        finally
        {
            _refreshing = false;
        }
    }

    internal async Task InstallAsync(AddonItemViewModel item)
    {
        // Acts on the status snapshot the item was built from, then reloads so the state text,
        // buttons and notes reflect the result.
        await _actions.InstallAddonAsync(item.Status);
        await RefreshAsync();
    }

    internal async Task RemoveAsync(AddonItemViewModel item)
    {
        await _actions.RemoveAddonAsync(item.Status);
        await RefreshAsync();
    }

    internal Task SetAutoUpdateAsync(AddonItemViewModel item, bool enabled)
        => _service.SetAutoUpdateAsync(item.Status.Package.Id, enabled);
}
