/*
 * Drives the WoW Forever dashboard: finding the game folder, the data-collector addon, the sharing
 * switch and upload status, saved-data counts, and top news. Most displayed values are computed on
 * read from the service's install, stats and sharing state plus a cached collector status.
 * RefreshAsync reloads that status and raises one change notification for every property at once.
 * Commands call the actions or service and then refresh; service change events trigger a refresh,
 * while sign-in and preference changes only re-raise the sharing properties. Activation refreshes
 * first and then loads news.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Platform;
using BRIDATIA.App.Services;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.WowForever;
using BRIDATIA.Games.WowForever.Addons;
using Microsoft.Extensions.DependencyInjection;

namespace BRIDATIA.App.ViewModels;

/// <summary>
/// The WoW Forever home button: where the game lives, the data it has saved,
/// and the data-collector addon. Everything here works without signing in;
/// uploads are gated by the account and the sharing switch.
/// </summary>
public sealed class WowForeverViewModel : PageViewModel
{
    private readonly WowForeverService _service;
    private readonly WowForeverActions _actions;
    private readonly AuthState _auth;
    private readonly Preferences _prefs;
    private readonly INewsFeedClient _news;
    /// <summary>
    /// Used only to resolve the main view model when opening the addons page.
    /// </summary>
    private readonly IServiceProvider _sp;

    public ObservableCollection<InstallCandidateViewModel> Candidates { get; } = new();
    public ObservableCollection<NewsCardViewModel> TopNews { get; } = new();

    public WowForeverViewModel(
        WowForeverService service,
        WowForeverActions actions,
        AuthState auth,
        Preferences prefs,
        INewsFeedClient news,
        IServiceProvider sp)
    {
        _service = service;
        _actions = actions;
        _auth = auth;
        _prefs = prefs;
        _news = news;
        _sp = sp;

        FindInstallCommand = new AsyncRelayCommand(FindInstallAsync);
        ChooseFolderCommand = new AsyncRelayCommand(ChooseFolderAsync);
        UseCandidateCommand = new AsyncRelayCommand<InstallCandidateViewModel?>(UseCandidateAsync);
        CollectorActionCommand = new AsyncRelayCommand(CollectorActionAsync);
        OpenAddonsCommand = new RelayCommand(OpenAddons);
        ToggleSharingCommand = new AsyncRelayCommand(ToggleSharingAsync);
        SyncNowCommand = new AsyncRelayCommand(SyncNowAsync);

        // Posted to the UI thread because the handlers touch bound properties. Auth and preference
        // changes affect only the sharing text, so they skip the full refresh.
        _service.Changed += () => UiThread.Post(() => _ = RefreshAsync());
        _auth.PropertyChanged += (_, _) => UiThread.Post(RaiseSharing);
        _prefs.PropertyChanged += (_, _) => UiThread.Post(RaiseSharing);
    }

    public IAsyncRelayCommand FindInstallCommand { get; }
    public IAsyncRelayCommand ChooseFolderCommand { get; }
    public IAsyncRelayCommand<InstallCandidateViewModel?> UseCandidateCommand { get; }
    public IAsyncRelayCommand CollectorActionCommand { get; }
    public IRelayCommand OpenAddonsCommand { get; }
    public IAsyncRelayCommand ToggleSharingCommand { get; }
    public IAsyncRelayCommand SyncNowCommand { get; }

    public bool HasInstall => _service.Install is not null;

    /// <summary>Set when the saved path has gone missing; null when there is
    /// nothing to say.</summary>
    public string? MissingInstallNote =>
        _service.MissingInstallPath is { } missing
            ? $"WoW Forever used to be at {missing}, but it isn't there now."
            : null;

    public bool HasCandidates => Candidates.Count > 0;

    private string? _scanNote;
    public string? ScanNote
    {
        get => _scanNote;
        private set => SetProperty(ref _scanNote, value);
    }

    private async Task FindInstallAsync()
    {
        var found = await _actions.FindInstallsAsync();
        // A null result leaves the current candidates and note untouched. An empty list still
        // clears the candidates and shows the not-found note.
        if (found is null) return;

        Candidates.Clear();
        foreach (var install in found)
            Candidates.Add(new InstallCandidateViewModel(install));
        OnPropertyChanged(nameof(HasCandidates));

        // For example, three installs found gives "Found 3 installs. Choose the one you play on."
        ScanNote = found.Count switch
        {
            0 => "Couldn't find WoW Forever in the usual places. Choose the folder yourself instead.",
            1 => "Found it. Confirm the folder below to use it.",
            _ => $"Found {found.Count} installs. Choose the one you play on.",
        };
    }

    private async Task ChooseFolderAsync()
    {
        var install = await _actions.ChooseInstallAsync();
        if (install is not null)
            await UseAsync(install);
    }

    private Task UseCandidateAsync(InstallCandidateViewModel? candidate)
    {
        return candidate is null ? Task.CompletedTask : UseAsync(candidate.Install);
    }

    /// <summary>
    /// Candidates and the scan note are cleared once a folder is chosen, whether it came from the
    /// scan list or the folder picker; then the collector status is reloaded for the new install.
    /// </summary>
    private async Task UseAsync(WowForeverInstall install)
    {
        await _service.SetInstallAsync(install);
        Candidates.Clear();
        OnPropertyChanged(nameof(HasCandidates));
        ScanNote = null;
        await RefreshAsync();
    }

    public string CollectorTitle => _collector?.Package.Title ?? "IxneLor addon";

    /// <summary>
    /// Each case needs a non-null collector; a null status falls through to the empty string.
    /// </summary>
    public string CollectorStatus => _collector switch
    {
        { State: AddonState.NotInstalled } c => $"Not installed. Version {c.Package.Version} is available.",
        { State: AddonState.UpToDate } c => $"Installed, version {c.InstalledVersion}. Up to date.",
        { State: AddonState.UpdateAvailable } c => $"Version {c.InstalledVersion} installed. Version {c.Package.Version} is available.",
        { State: AddonState.NewerInstalled } c => $"Version {c.InstalledVersion} installed (newer than the companion's {c.Package.Version}).",
        { State: AddonState.Unmanaged } c => "A copy the companion didn't install is in place" + (c.InstalledVersion is null ? "." : $" (version {c.InstalledVersion})."),
        _ => "",
    };

    /// <summary>
    /// Only a missing or outdated collector gets a button. CollectorActionAsync checks this same
    /// text, so other states never reach an install.
    /// </summary>
    public string? CollectorActionText => _collector?.State switch
    {
        AddonState.NotInstalled => "Install addon",
        AddonState.UpdateAvailable => "Update addon",
        _ => null,
    };

    public bool CollectorReady => _collector is { IsInstalled: true };

    private async Task CollectorActionAsync()
    {
        if (_collector is null || CollectorActionText is null) return;
        await _actions.InstallAddonAsync(_collector);
        await RefreshAsync();
    }

    private void OpenAddons()
    {
        // Looked up at click time; if no MainViewModel is registered, the click does nothing.
        if (_sp.GetService(typeof(MainViewModel)) is MainViewModel main)
            main.NavigateCommand.Execute(AppSection.Addons);
    }

    public bool SharingEnabled => _service.SharingEnabled;

    public string SharingButtonText => SharingEnabled ? "Turn sharing off" : "Turn sharing on";

    public string SharingStatus
    {
        get
        {
            // Checked in order, so the first unmet condition is the one reported: sharing off,
            // then signed out, then uploads disabled in Settings.
            if (!SharingEnabled)
                return $"Off. What the addon collects stays on {PlatformServices.ThisComputer}.";
            if (!_auth.IsAuthenticated)
                return "On, but you're signed out. Data is being kept and will upload once you sign in.";
            if (!_prefs.UploadsEnabled)
                return "On, but uploads are switched off in Settings. Data is being kept until you turn them back on.";
            return "On. New data uploads each time the game saves (logout or /reload).";
        }
    }

    private async Task ToggleSharingAsync()
    {
        await _actions.SetSharingAsync(!SharingEnabled);
        await RefreshAsync();
    }

    private void RaiseSharing()
    {
        OnPropertyChanged(nameof(SharingEnabled));
        OnPropertyChanged(nameof(SharingButtonText));
        OnPropertyChanged(nameof(SharingStatus));
    }

    public int Guilds => _service.Stats.Guilds;
    public int Characters => _service.Stats.Characters;
    /// <summary>
    /// Zero when the stats have no "quests" entry.
    /// </summary>
    public int Quests => _service.Stats.Collections.GetValueOrDefault("quests");

    public bool HasData => _service.Stats.Files > 0;

    public string LastSaved => _service.Stats.LastSavedAt is { } t
        ? $"Game last saved addon data {Ago(t)}"
        : "No addon data yet. Play with the addon enabled, then log out or /reload.";

    public string UploadStatus
    {
        get
        {
            var stats = _service.Stats;
            // With sharing off, only the pending record count is shown, or nothing when none are
            // pending; for example, 1234 pending gives "1,234 records not shared." in an English
            // culture.
            if (!SharingEnabled)
                return stats.Pending > 0 ? $"{stats.Pending:N0} records not shared." : "";
            if (stats.OutboxBatches > 0)
                return $"{stats.OutboxBatches} upload{(stats.OutboxBatches == 1 ? "" : "s")} waiting to send.";
            return stats.LastUploadAt is { } t ? $"Everything is uploaded. Last upload {Ago(t)}." : "Nothing uploaded yet.";
        }
    }

    public string? LastError => _service.Stats.LastError;

    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        private set => SetProperty(ref _isSyncing, value);
    }

    /// <summary>
    /// Hand the outbox to the uploader now.
    /// </summary>
    private async Task SyncNowAsync()
    {
        // Ignores a second request while one runs; the flag is also public for binding.
        if (IsSyncing) return;
        IsSyncing = true;
        try
        {
            // Task.Run moves the sync start off the calling thread. If it throws, the finally
            // block still clears IsSyncing, but the exception propagates and the refresh below is
            // skipped.
            await Task.Run(() => _service.SyncNowAsync());
        }
        finally
        {
            IsSyncing = false;
        }
        await RefreshAsync();
    }

    private static string Ago(DateTimeOffset time)
    {
        // Units are truncated: 30 seconds gives "just now", 59.9 minutes gives "59 min ago", and
        // 90 minutes gives "1 h ago". A day or more switches to a local month, day and 12-hour
        // time.
        var span = DateTimeOffset.UtcNow - time;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h ago";
        return time.LocalDateTime.ToString("MMM d, h:mm tt");
    }

    // ---- News ----------------------------------------------------------

    public bool HasNews => TopNews.Count > 0;

    private async Task LoadNewsAsync()
    {
        try
        {
            // Requests three items for this game.
            var items = await _news.GetAsync(GameId.WowForever, 3);
            // Cleared only after the fetch succeeds, so a failed fetch keeps the previous cards;
            // HasNews is raised either way.
            TopNews.Clear();
            foreach (var item in items)
                TopNews.Add(new NewsCardViewModel(item));
        }
        catch
        {
            // The dashboard stays useful without it.
        }
        OnPropertyChanged(nameof(HasNews));
    }

    public override async Task ActivateAsync()
    {
        // The collector status is refreshed before the news fetch, so a slow or failing news
        // request does not delay it.
        await RefreshAsync();
        await LoadNewsAsync();

    }

    private async Task RefreshAsync()
    {
        try
        {
            // Without an install the collector is not queried. Any failure is treated the same as
            // having no collector, which blanks the status text and removes the action button.
            _collector = HasInstall ? await _service.GetDataCollectorAsync() : null;
        }
        catch
        {
            _collector = null;
        }
        // An empty property name tells bindings that every property may have changed, so all the
        // computed values above are re-read at once.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Cached status of the data-collector addon, null when there is no install or the last lookup
    /// failed; every collector property reads from this.
    /// </summary>
    private AddonStatus? _collector;
}
