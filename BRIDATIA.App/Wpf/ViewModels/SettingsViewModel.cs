/*
 * Backs the settings page. Preference toggles write straight through to the shared Preferences
 * object, account details are read from AuthState, and version, build date and backend target come
 * from assembly metadata and API options. ActivateAsync re-probes the machine for the log config,
 * startup registration and Power.log location, and re-raises the account-derived properties.
 * Commands run update checks, install the log config, open folders and links, and sign out,
 * reporting results through toasts.
 */
using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.App.Services;
using BRIDATIA.Api;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.ViewModels;

/// <summary>Settings page — account, preferences, uploads, plus the Hearthstone-specific log setup.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly Preferences _prefs;
    private readonly IxneLorApiOptions _apiOptions;
    private readonly UpdateService _updates;
    private readonly Toasts _toasts;

    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private bool _isCheckingUpdates;

    [ObservableProperty] private bool _logConfigInstalled;
    [ObservableProperty] private bool _launchOnStartup;
    [ObservableProperty] private string _powerLogStatus = "Not found";

    public SettingsViewModel(AuthState auth, Preferences prefs, AppState state, IxneLorApiOptions apiOptions, UpdateService updates, Toasts toasts)
    {
        _prefs = prefs;
        _apiOptions = apiOptions;
        _updates = updates;
        _toasts = toasts;
        Auth = auth;
        State = state;
    }

    public AuthState Auth { get; }
    public AppState State { get; }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // A repeat invocation while a check is in flight returns at once, and the finally clears
        // the flag even if CheckNowAsync throws.
        if (IsCheckingUpdates) return;
        IsCheckingUpdates = true;
        UpdateStatus = "Checking…";
        try { UpdateStatus = await _updates.CheckNowAsync(); }
        finally { IsCheckingUpdates = false; }
    }

    public bool IsAuthenticated => Auth.IsAuthenticated;
    public string Username => Auth.Account?.DisplayName ?? "Not signed in";
    public bool IsSupporter => Auth.Account?.IsSupporter ?? false;
    /// <summary>
    /// The Pro offer appears only for a signed-in non-supporter; a null Account makes IsSupporter
    /// false.
    /// </summary>
    public bool ShowGetPro => IsAuthenticated && !IsSupporter;
    public string? CommunityTitle => Auth.Account?.CommunityTitle;

    [RelayCommand]
    private void GetPro() => MainViewModel.OpenUrl("https://tracker-site.example/pro/");

    public bool UploadsEnabled
    {
        get => _prefs.UploadsEnabled;
        // These toggles keep no local copy, so they raise change notification themselves after
        // writing to Preferences.
        set { _prefs.UploadsEnabled = value; OnPropertyChanged(); }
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

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.2.3+abc" shows as "v1.2.3"; with no attribute the
    /// text is "v0.1.0".
    /// </summary>
    public string Version => "v" + (Assembly.GetExecutingAssembly()
                                      .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                      ?.InformationalVersion.Split('+')[0] ?? "0.1.0");

    /// <summary>
    /// The value comes from an AssemblyMetadata entry keyed "BuildDate", or "unknown" when no such
    /// entry exists.
    /// </summary>
    public string BuildDate => Assembly.GetExecutingAssembly()
                                   .GetCustomAttributes<AssemblyMetadataAttribute>()
                                   .FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "unknown";

    public string BackendMode => _apiOptions.UseMockBackend ? "Demo backend (offline preview)" : _apiOptions.BaseUrl;

    /// <summary>
    /// This generated hook runs on every change, including the assignment in ActivateAsync, so
    /// StartupManager.Set receives the value just read back.
    /// </summary>
    partial void OnLaunchOnStartupChanged(bool value) => StartupManager.Set(value);

    public override Task ActivateAsync()
    {
        LogConfigInstalled = LogConfigInstaller.IsInstalled();
        LaunchOnStartup = StartupManager.IsEnabled();
        // When a path is found, it is shown as the status text itself.
        var power = HearthstoneInstall.FindPowerLog(null);
        PowerLogStatus = power is null ? "Power.log not found — is logging enabled?" : power;
        // These properties are computed from Auth with no notification of their own, so they are
        // raised here to refresh bindings.
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(IsSupporter));
        OnPropertyChanged(nameof(ShowGetPro));
        OnPropertyChanged(nameof(CommunityTitle));
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void InstallLogConfig()
    {
        try
        {
            var wrote = LogConfigInstaller.Install();
            // The flag is set whether or not anything was written; a false result means the config
            // was already present.
            LogConfigInstalled = true;
            _toasts.Show(wrote ? "Game logging enabled" : "Logging already enabled",
                wrote ? "Restart Hearthstone for match tracking to begin." : "You're all set.",
                ToastKind.Success);
        }
        catch (Exception ex)
        {
            // The exception message goes into a warning toast, and LogConfigInstalled keeps its
            // previous value.
            _toasts.Show("Couldn't write log.config", ex.Message, ToastKind.Warning);
        }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        // UseShellExecute lets the shell open a folder path, and any failure is ignored.
        try { Process.Start(new ProcessStartInfo(AppPaths.Root) { UseShellExecute = true }); }
        catch { /* shell unavailable — non-fatal */ }
    }

    [RelayCommand]
    private void OpenWebsite() => MainViewModel.OpenUrl("https://tracker-site.example");

    [RelayCommand]
    private void SignOut()
    {
        Auth.SignOut();
        _toasts.Show("Signed out", "Your local data stays on this device.", ToastKind.Info);
    }
}
