/*
 * Backs the settings page, exposing stored preferences, account details taken from AuthState,
 * version and backend info, and commands for game logging, data folders and the WoW Forever
 * install folder. Toggle properties read and write Preferences directly. Computed properties such
 * as Username or WowInstallPath raise no change notifications of their own. ActivateAsync
 * re-probes the local system and raises those notifications each time the page is shown, and the
 * WoW folder commands raise them after changing the install.
 */
using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;
using BRIDATIA.Games.WowForever;

namespace BRIDATIA.App.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly Preferences _prefs;
    private readonly BRIDATIA.Api.IxneLorApiOptions _apiOptions;
    private readonly UpdateService _updates;
    private readonly Toasts _toasts;
    private readonly WowForeverService _wowService;
    private readonly WowForeverActions _wowActions;

    /// <summary>
    /// The toolkit generates public properties (UpdateStatus, IsCheckingUpdates and so on) that
    /// raise PropertyChanged only when the assigned value differs from the field.
    /// </summary>
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private bool _isCheckingUpdates;
    [ObservableProperty] private bool _logConfigInstalled;
    /// <summary>
    /// Assigning a different value, including the refresh in ActivateAsync, runs
    /// OnLaunchOnStartupChanged and so calls StartupManager.Set; assigning the same value does not.
    /// </summary>
    [ObservableProperty] private bool _launchOnStartup;
    [ObservableProperty] private string _powerLogStatus = "Not found";

    public SettingsViewModel(AuthState auth, Preferences prefs, AppState state, BRIDATIA.Api.IxneLorApiOptions apiOptions, UpdateService updates, Toasts toasts, WowForeverService wowService, WowForeverActions wowActions)
    {
        _prefs = prefs;
        _apiOptions = apiOptions;
        _updates = updates;
        _toasts = toasts;
        _wowService = wowService;
        _wowActions = wowActions;
        Auth = auth;
        State = state;
    }

    public AuthState Auth { get; }
    public AppState State { get; }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Ignores overlapping requests. The finally block clears the flag even when CheckNowAsync
        // throws, and the exception still reaches the command.
        if (IsCheckingUpdates) return;
        IsCheckingUpdates = true;
        UpdateStatus = "Checking…";
        try
        {
            UpdateStatus = await _updates.CheckNowAsync();
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    public bool IsAuthenticated => Auth.IsAuthenticated;
    /// <summary>
    /// Falls back to placeholder text when there is no signed-in account.
    /// </summary>
    public string Username => Auth.Account?.DisplayName ?? "Not signed in";
    public bool IsSupporter => Auth.Account?.IsSupporter ?? false;
    /// <summary>
    /// Example: signed in with IsSupporter false gives true; signed out gives false because
    /// IsAuthenticated is false.
    /// </summary>
    public bool ShowGetPro => IsAuthenticated && !IsSupporter;
    public string? CommunityTitle => Auth.Account?.CommunityTitle;

    [RelayCommand]
    private void GetPro() => MainViewModel.OpenUrl("https://vendor.example/pro/");

    /// <summary>
    /// Pass-through setters have no equality check, so every assignment raises PropertyChanged even
    /// when the value is unchanged.
    /// </summary>
    public bool UploadsEnabled
    {
        get => _prefs.UploadsEnabled;
        set { _prefs.UploadsEnabled = value; OnPropertyChanged(); }
    }
    public bool ContributeAnonymously
    {
        get => _prefs.ContributeAnonymously;
        set { _prefs.ContributeAnonymously = value; OnPropertyChanged(); }
    }
    public bool TrackerOverlayEnabled
    {
        get => _prefs.TrackerOverlayEnabled;
        set { _prefs.TrackerOverlayEnabled = value; OnPropertyChanged(); }
    }
    public bool FeedSharingEnabled
    {
        get => _prefs.FeedSharingEnabled;
        set { _prefs.FeedSharingEnabled = value; OnPropertyChanged(); }
    }
    public bool FeedShareAnonymously
    {
        get => _prefs.FeedShareAnonymously;
        set { _prefs.FeedShareAnonymously = value; OnPropertyChanged(); }
    }

    public bool IsHearthstone => State.CurrentGame == GameId.Hearthstone;
    public bool IsWowForever => State.CurrentGame == GameId.WowForever;
    public bool WowHasInstall => _wowService.Install is not null;
    /// <summary>
    /// Shows guidance text instead of a path while no install is set.
    /// </summary>
    public string WowInstallPath => _wowService.Install?.FlavorDir
        ?? "Not set up yet — the WoW Forever page walks you through finding it.";

    [RelayCommand]
    private async Task WowChangeFolder()
    {
        WowForeverInstall? install = await _wowActions.ChooseInstallAsync();
        // A null result means nothing was chosen, so the stored install and the displayed
        // properties are left as they are.
        if (install is null) return;
        await _wowService.SetInstallAsync(install);
        // Both properties are read from the service, so the view only refreshes when they are
        // raised explicitly here.
        OnPropertyChanged(nameof(WowHasInstall));
        OnPropertyChanged(nameof(WowInstallPath));
    }

    [RelayCommand]
    private async Task WowForgetFolder()
    {
        // Passing null clears the stored install, so WowHasInstall becomes false and
        // WowInstallPath shows the guidance text.
        await _wowService.SetInstallAsync(null);
        OnPropertyChanged(nameof(WowHasInstall));
        OnPropertyChanged(nameof(WowInstallPath));
        _toasts.Show("Folder forgotten", "Set it again any time from the WoW Forever page.", ToastKind.Info);
    }

    [RelayCommand]
    private void WowOpenFolder()
    {
        WowForeverInstall? install = _wowService.Install;
        if (install is null) return;
        // Shell execution opens the directory with the system's default handler; any failure is
        // swallowed and nothing is shown.
        try { Process.Start(new ProcessStartInfo(install.FlavorDir) { UseShellExecute = true }); }
        catch { }
    }

    public string Version
    {
        get
        {
            // GetEntryAssembly can return null, so the executing assembly serves as a fallback.
            AssemblyInformationalVersionAttribute? attribute = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Drops anything after '+', so "1.4.2+abc" becomes "v1.4.2"; without the attribute the
            // result is "v0.1.0".
            return "v" + (attribute?.InformationalVersion.Split('+')[0] ?? "0.1.0");
        }
    }

    public string BuildDate
    {
        get
        {
            // Takes the first metadata entry whose key is "BuildDate"; if there is none, the
            // result is "unknown".
            AssemblyMetadataAttribute? attribute = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate");
            return attribute?.Value ?? "unknown";
        }
    }

    public string BackendMode => _apiOptions.UseMockBackend
        ? "Demo backend (offline preview)"
        : _apiOptions.BaseUrl;

    public override Task ActivateAsync()
    {
        // These are re-read on each activation because they can change outside the app between
        // visits.
        LogConfigInstalled = LogConfigInstaller.IsInstalled();
        LaunchOnStartup = StartupManager.IsEnabled();
        string? powerLog = HearthstoneInstall.FindPowerLog(null);
        PowerLogStatus = powerLog is null ? "Power.log not found — is logging enabled?" : powerLog;
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(IsSupporter));
        OnPropertyChanged(nameof(ShowGetPro));
        OnPropertyChanged(nameof(CommunityTitle));
        OnPropertyChanged(nameof(IsHearthstone));
        OnPropertyChanged(nameof(IsWowForever));
        OnPropertyChanged(nameof(WowHasInstall));
        OnPropertyChanged(nameof(WowInstallPath));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing game location gives a warning and writes nothing. If the install call throws, its
    /// message is shown as a warning toast.
    /// </summary>
    [RelayCommand]
    private void InstallLogConfig()
    {
        try
        {
            if (HearthstoneInstall.LogConfigPath is null)
            {
                _toasts.Show("Hearthstone not found", "Install Hearthstone through Battle.net in Wine, Lutris, Proton or Bottles first, then try again.", ToastKind.Warning);
                return;
            }
            // created is false when the config was already present; either way the page then marks
            // logging as installed.
            bool created = LogConfigInstaller.Install();
            LogConfigInstalled = true;
            _toasts.Show(created ? "Game logging enabled" : "Logging already enabled",
                created ? "Restart Hearthstone for match tracking to begin." : "You're all set.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            _toasts.Show("Couldn't write log.config", ex.Message, ToastKind.Warning);
        }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try { Process.Start(new ProcessStartInfo(AppPaths.Root) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void OpenWebsite() => MainViewModel.OpenUrl("https://vendor.example");

    [RelayCommand]
    private void SignOut()
    {
        Auth.SignOut();
        _toasts.Show("Signed out", "Your local data stays on this device.", ToastKind.Info);
    }

    partial void OnLaunchOnStartupChanged(bool value) => StartupManager.Set(value);
}

/// <summary>
/// Wraps one install so a list can bind to its folder and source text.
/// </summary>
public sealed class InstallCandidateViewModel(WowForeverInstall install)
{
    public WowForeverInstall Install { get; } = install;
    public string Folder => Install.FlavorDir;
    public string Source => Install.SourceText;
}
