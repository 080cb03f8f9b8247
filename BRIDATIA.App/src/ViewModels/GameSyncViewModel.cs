/*
 * Shows the data-sharing card for whichever IDataSyncGame matches the app's current game. On
 * activation it subscribes to that service's Changed event, drops the previous service's
 * subscription, and copies the service's consent text, sharing state and status into bindable
 * properties through Refresh. Refresh also runs when the service changes or when AuthState or
 * Preferences raise PropertyChanged, each time posted through UiThread.Post. Activation then loads
 * up to three articles for the game. The toggle command turns sharing off at once, but asks for
 * consent before turning it on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Platform;
using BRIDATIA.App.Services;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.App.ViewModels;

/// <summary>
/// The "Share game data" panel shown on a game's page. Driven by whichever
/// <see cref="IDataSyncGame"/> serves the current game.
///
/// All of the wording comes from the service.
/// </summary>
public sealed partial class GameSyncViewModel : PageViewModel
{
    private readonly IReadOnlyList<IDataSyncGame> _games;
    private readonly AppState _state;
    private readonly GameCatalog _catalog;
    private readonly IUserPrompts _prompts;
    private readonly Toasts _toasts;
    private readonly AuthState _auth;
    private readonly Preferences _prefs;
    private readonly INewsFeedClient _news;

    /// <summary>
    /// The service currently bound. It is null when no service matches the current game. In that
    /// case Refresh and both commands return early, and the bound properties keep their last
    /// values.
    /// </summary>
    private IDataSyncGame? _active;

    [ObservableProperty] private string _gameName = "";
    [ObservableProperty] private string _consentMessage = "";
    [ObservableProperty] private bool _sharingEnabled;
    [ObservableProperty] private string _sharingStatus = "";
    [ObservableProperty] private string _toggleText = "Share…";
    [ObservableProperty] private string? _setupHint;
    [ObservableProperty] private string? _statusLine;
    [ObservableProperty] private string? _uploadPathNote;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _hasNews;

    public GameSyncViewModel(IEnumerable<IDataSyncGame> games, AppState state, GameCatalog catalog,
        IUserPrompts prompts, Toasts toasts, AuthState auth, Preferences prefs, INewsFeedClient news)
    {
        _games = games.ToList();
        _state = state;
        _catalog = catalog;
        _prompts = prompts;
        _toasts = toasts;
        _auth = auth;
        _prefs = prefs;
        _news = news;
        // Signing in or out, or changing the anonymous-contribution preference, changes
        // UploadPathNote, so any property change on these objects triggers a full Refresh.
        _auth.PropertyChanged += (_, _) => UiThread.Post(Refresh);
        _prefs.PropertyChanged += (_, _) => UiThread.Post(Refresh);
    }

    /// <summary>The things the active source shares, as listed in its consent text.</summary>
    public ObservableCollection<string> SharedDetails { get; } = new();

    /// <summary>A few recent articles for the current game, shown under this game's sync card.</summary>
    public ObservableCollection<NewsCardViewModel> TopNews { get; } = new();

    public override async Task ActivateAsync()
    {
        var game = _games.FirstOrDefault(g => g.Game == _state.CurrentGame);
        // The reference check moves the Changed handler only when the service really differs.
        // Reactivating the same game therefore never attaches it twice.
        if (!ReferenceEquals(game, _active))
        {
            if (_active != null) _active.Changed -= OnServiceChanged;
            _active = game;
            if (_active != null) _active.Changed += OnServiceChanged;
        }
        Refresh();

        // Captured before the await so the check afterwards can tell whether the user switched
        // games while the fetch was running.
        var gameId = _state.CurrentGame;
        try
        {
            var articles = await _news.GetAsync(gameId, 3);
            if (_state.CurrentGame != gameId) return; // switched games while loading
            TopNews.Clear();
            foreach (var a in articles) TopNews.Add(new NewsCardViewModel(a));
        }
        catch
        {
            // News is optional here, not an error, but another game's cards must not stay.
            if (_state.CurrentGame == gameId) TopNews.Clear();
        }
        // Reached after a successful load or after the catch, so the flag matches TopNews. The
        // early return on a game switch skips it.
        HasNews = TopNews.Count > 0;
    }

    private void OnServiceChanged() => UiThread.Post(Refresh);

    private void Refresh()
    {
        var game = _active;
        if (game == null) return;

        // Prefers the catalog's display name and falls back to the raw game id value when the
        // catalog has no entry.
        GameName = _catalog.All.FirstOrDefault(d => d.Id == game.Game)?.Name ?? game.Game.Value;

        ConsentMessage = game.Consent.Message;
        SharedDetails.Clear();
        foreach (var d in game.Consent.Details) SharedDetails.Add(d);

        SharingEnabled = game.SharingEnabled;
        ToggleText = game.SharingEnabled ? "Stop sharing" : "Share with IxneLor…";
        SetupHint = game.SetupHint;

        var status = game.Status;
        Busy = status.Busy;
        // While sharing is on, a LastError from the service replaces the generic "On" message.
        SharingStatus = game.SharingEnabled
            ? (status.LastError ?? "On. New data uploads as the game produces it.")
            : "Off. Nothing is read or sent.";

        StatusLine = game.SharingEnabled ? BuildStatusLine(status) : null;

        // Shown only while sharing is on and nobody is signed in. The wording depends on whether
        // anonymous contribution is allowed.
        UploadPathNote = game.SharingEnabled && !_auth.IsAuthenticated
            ? (_prefs.ContributeAnonymously
                ? "You're signed out, so data is contributed anonymously from this device. Sign in and it counts toward your account."
                : "You're signed out. Sign in — or turn on anonymous contribution in Settings — to upload. Until then, data queues on " + PlatformServices.ThisComputer + ".")
            : null;
    }

    /// <summary>
    /// Joins at most two parts with " · " and ends with a period, or returns null if neither part
    /// applies. For example, a capture with LastQueued 4 and OutboxBatches 1 gives "Last read
    /// &lt;time&gt; (4 new records) · 1 batch waiting to upload.". A pending outbox hides the
    /// last-upload time.
    /// </summary>
    private static string? BuildStatusLine(DataSyncStatus status)
    {
        var parts = new List<string>();
        if (status.LastCaptureAt is { } at)
            parts.Add($"Last read {at.ToLocalTime():g}" + (status.LastQueued > 0 ? $" ({status.LastQueued} new records)" : " (nothing new)"));
        if (status.OutboxBatches > 0)
            parts.Add($"{status.OutboxBatches} batch{(status.OutboxBatches == 1 ? "" : "es")} waiting to upload");
        else if (status.LastUploadAt is { } up)
            parts.Add($"everything sent (last upload {up.ToLocalTime():g})");
        return parts.Count > 0 ? string.Join(" · ", parts) + "." : null;
    }

    [RelayCommand]
    private async Task ToggleSharingAsync()
    {
        var game = _active;
        if (game == null) return;

        // Turning sharing off needs no confirmation. The toast tells the user that queued data was
        // discarded.
        if (game.SharingEnabled)
        {
            await game.SetSharingAsync(false);
            _toasts.Show("Sharing turned off", "Nothing more will be read or sent. Anything waiting to upload was discarded.", ToastKind.Info);
            Refresh();
            return;
        }

        var c = game.Consent;
        // The service's footnote comes first. When signed out, a sign-out sentence is appended
        // after a separating space. An empty result is passed as null.
        var footnote = c.Footnote ?? "";
        if (!_auth.IsAuthenticated)
        {
            footnote += (footnote.Length > 0 ? " " : "") +
                (_prefs.ContributeAnonymously
                    ? "You're signed out, so it is contributed anonymously from this device."
                    : "You're signed out: data queues on " + PlatformServices.ThisComputer + " until you sign in or allow anonymous contribution in Settings.");
        }

        var result = await _prompts.ConfirmAsync(new ConsentRequest
        {
            Title = c.Title,
            Message = c.Message,
            DetailsHeading = c.DetailsHeading,
            Details = c.Details,
            Footnote = footnote.Length > 0 ? footnote : null,
            ConfirmText = "Share",
            CancelText = "Not now",
        });
        // Cancelling leaves sharing unchanged and skips Refresh.
        if (!result.Confirmed) return;

        await game.SetSharingAsync(true);
        _toasts.Show("Sharing turned on", "The companion now contributes your " + GameName + " data.", ToastKind.Success);
        Refresh();
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        var game = _active;
        // Manual sync is ignored unless a service is bound and sharing is on.
        if (game == null || !game.SharingEnabled) return;
        await RunAsync(() => game.SyncNowAsync());
        Refresh();
    }
}
