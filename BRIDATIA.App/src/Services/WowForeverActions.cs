/*
 * Puts consent dialogs in front of the game service's finding, addon-install, addon-removal and
 * sharing operations, and reports outcomes as toasts. Each write path follows the same order: ask
 * the service for a plan, turn that plan into a ConsentRequest, wait for the user's answer, apply
 * the same plan only on a yes, then store the auto-update choice and show a toast. No state of its
 * own is kept beyond the four injected collaborators. The current install, whether the game is
 * running and the sign-in state are read from them at the time of each call.
 */
namespace BRIDATIA.App.Services;

using BRIDATIA.App.Platform;
using BRIDATIA.Games.WowForever;
using BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// The view models' share of WoW Forever, kept out of the models so every application gets the
/// same consent wording and the same bytes on disk: finding installs, the consent dialogs before
/// anything is written, and sharing, which never turns on without a yes to an explicit question.
/// </summary>
public sealed class WowForeverActions
{
    private readonly WowForeverService _service;
    private readonly IUserPrompts _prompts;
    private readonly Toasts _toasts;
    private readonly AuthState _auth;

    public WowForeverActions(WowForeverService service, IUserPrompts prompts, Toasts toasts, AuthState auth)
    {
        _service = service;
        _prompts = prompts;
        _toasts = toasts;
        _auth = auth;
    }

    /// <summary>
    /// Null means the user declined the prompt, which lets callers tell a cancel apart from a
    /// search that ran and found nothing.
    /// </summary>
    public async Task<IReadOnlyList<WowForeverInstall>?> FindInstallsAsync()
    {
        var consent = await _prompts.ConfirmAsync(new ConsentRequest
        {
            Title = $"Look for WoW Forever on {PlatformServices.ThisComputer}?",
            Message = "The companion will check the places below and nothing else. It does not search through your drives.",
            DetailsHeading = "It will check",
            Details = WowForeverLocator.Probes,
            Footnote = "Nothing is changed or sent anywhere by looking. You can also choose the folder yourself instead.",
            ConfirmText = "Look now",
            CancelText = "Cancel",
        });
        if (!consent.Confirmed)
        {
            return null;
        }

        // Detection runs on the thread pool through Task.Run, so probing the listed locations
        // doesn't hold up the thread that awaited the dialog.
        return await Task.Run(() => _service.Detect());
    }

    /// <summary>
    /// Returns null both when the picker is cancelled and when the folder fails validation. Only
    /// the second case shows a warning toast.
    /// </summary>
    public async Task<WowForeverInstall?> ChooseInstallAsync()
    {
        var folder = await _prompts.PickFolderAsync("Choose your World of Warcraft folder (or its _forever_ folder)");
        if (folder is null)
        {
            return null;
        }

        var install = _service.ValidateManual(folder);
        if (install is null)
        {
            _toasts.Show("That isn't a WoW Forever folder", "Pick the World of Warcraft folder that contains _forever_.", ToastKind.Warning);
        }

        return install;
    }

    /// <summary>Installs or updates one addon after showing exactly which files will change.
    /// Returns true when something was written.</summary>
    public async Task<bool> InstallAddonAsync(AddonStatus status)
    {
        // With no install selected there is no AddOns folder to write to, so this returns false
        // before any dialog is shown.
        if (_service.Install is null)
        {
            return false;
        }

        var package = status.Package;
        // The plan is built before asking. The dialog lists exactly this plan's changes, and the
        // same plan object is what ApplyAsync receives after a yes.
        var plan = _service.PlanInstall(package);
        var wasManaged = status.IsManaged;
        // Read once, so the dialog footnote and the success toast agree even if the game starts or
        // stops while the dialog is open.
        var gameRunning = _service.IsGameRunning;

        var warnings = new List<string>();
        if (plan.OverwritesUnmanaged)
        {
            // When InstalledVersion is null the parenthetical is left out. With version 1.2 the
            // sentence reads "...didn't install (version 1.2). Files with the same names...".
            warnings.Add($"This folder already holds a copy the companion didn't install{(status.InstalledVersion is null ? "" : $" (version {status.InstalledVersion})")}. Files with the same names will be replaced. Other files in the folder are left alone.");
        }

        if (plan.OverwritesLocalEdits.Count > 0)
        {
            warnings.Add($"You've changed these files since they were installed, and your changes will be lost: {string.Join(", ", plan.OverwritesLocalEdits)}.");
        }

        if (plan.IsDowngrade)
        {
            warnings.Add($"The installed version ({status.InstalledVersion}) is newer than this one ({package.Version}).");
        }

        // Each change becomes one line through Describe, for example "Add MyAddon/MyAddon.toc".
        // Any kind other than Create or Replace reads as a removal.
        var details = plan.Changes.Select(Describe).ToList();
        // An empty plan still gets a dialog. Confirming it writes nothing, but the auto-update
        // choice is still saved.
        if (details.Count == 0)
        {
            details.Add("No files need changing. The companion will start keeping this copy up to date.");
        }

        var request = new ConsentRequest
        {
            Title = wasManaged ? $"Update {package.Title} to {package.Version}?" : $"Install {package.Title} {package.Version}?",
            Message = $"The companion will make these changes in:\n{_service.Install.AddOnsDir}",
            DetailsHeading = "Files",
            Details = details,
            Warnings = warnings,
            Footnote = $"{(gameRunning ? (wasManaged ? "WoW Forever is running: type /reload in game afterwards to load the new version. " : "WoW Forever is running: restart the game afterwards so it notices the new addon. ") : "")}Your saved addon data (the WTF folder) is never touched.",
            ConfirmText = wasManaged ? "Update" : "Install",
            CancelText = "Cancel",
            CheckboxText = "Keep this addon updated automatically",
            CheckboxChecked = await _service.GetAutoUpdateAsync(package.Id),
        };

        // The checkbox starts from the stored auto-update setting for this addon, and the user's
        // final state comes back in answer.CheckboxChecked.
        var answer = await _prompts.ConfirmAsync(request);
        if (!answer.Confirmed)
        {
            return false;
        }

        // A failed apply returns false and shows the service's error text. The auto-update setting
        // is left as it was.
        var result = await _service.ApplyAsync(plan);
        if (!result.Success)
        {
            _toasts.Show($"Couldn't install {package.Title}", result.Error, ToastKind.Warning);
            return false;
        }

        // Saved only after a successful apply, so a failed install never changes the auto-update
        // preference.
        await _service.SetAutoUpdateAsync(package.Id, answer.CheckboxChecked);
        // An update while the game runs says to type /reload, and a fresh install while it runs
        // says to restart the game. Otherwise the toast names the installed version.
        _toasts.Show(
            wasManaged ? $"{package.Title} updated" : $"{package.Title} installed",
            gameRunning
                ? (wasManaged ? "Type /reload in game to load it." : "Restart WoW Forever to load it.")
                : $"Version {package.Version} is ready for your next session.",
            ToastKind.Success);
        return true;
    }

    public async Task<bool> RemoveAddonAsync(AddonStatus status)
    {
        if (_service.Install is null)
        {
            return false;
        }

        // Removal is planned from the package alone. It covers the files the companion installed,
        // not files the user added.
        var plan = _service.PlanRemove(status.Package);
        // Nothing to delete means nothing to confirm: this returns false with no dialog and no
        // toast.
        if (!plan.HasChanges)
        {
            return false;
        }

        var answer = await _prompts.ConfirmAsync(new ConsentRequest
        {
            Title = $"Remove {status.Package.Title}?",
            Message = $"The companion will delete the files it installed from:\n{_service.Install.AddOnsDir}",
            DetailsHeading = "Files",
            Details = plan.Changes.Select(Describe).ToList(),
            Warnings = plan.OverwritesLocalEdits.Count > 0
                ? [$"Includes files you've changed: {string.Join(", ", plan.OverwritesLocalEdits)}."]
                : [],
            Footnote = $"Files you added to the folder yourself stay, and so does the addon's saved data in the WTF folder.{(status.Package.IsDataCollector ? " Without this addon the companion has nothing new to share." : "")}",
            ConfirmText = "Remove",
            CancelText = "Keep it",
        });
        if (!answer.Confirmed)
        {
            return false;
        }

        var result = await _service.ApplyAsync(plan);
        if (!result.Success)
        {
            _toasts.Show($"Couldn't remove {status.Package.Title}", result.Error, ToastKind.Warning);
            return false;
        }

        // Auto-update is switched off once the files are gone, so a removed addon isn't
        // reinstalled by a later update pass.
        await _service.SetAutoUpdateAsync(status.Package.Id, false);
        _toasts.Show($"{status.Package.Title} removed", null, ToastKind.Info);
        return true;
    }

    /// <summary>Turns sharing on or off. Turning it on requires an explicit confirmation; turning
    /// it off is immediate. Returns true when the setting changed.</summary>
    public async Task<bool> SetSharingAsync(bool enable)
    {
        // Turning sharing off needs no consent and always reports a change. The toast tells the
        // user that pending uploads were discarded.
        if (!enable)
        {
            await _service.SetSharingAsync(false);
            _toasts.Show("Sharing turned off", "Nothing more will be sent. Anything waiting to upload was discarded.", ToastKind.Info);
            return true;
        }

        // Turning sharing on asks first. The footnote adds a sign-in notice when the user isn't
        // authenticated.
        var answer = await _prompts.ConfirmAsync(new ConsentRequest
        {
            Title = "Share what the addon collects with IxneLor?",
            Message = $"Each time the game saves (when you log out or /reload), the companion will send what the IxneLor addon recorded to outof.games, where it builds the WoW Forever character, guild and quest pages.",
            DetailsHeading = "What is sent",
            Details =
            [
                "Characters and guilds you come across: name, guild and rank, level, class, race, faction, and where and when you saw them",
                "What players are wearing, for players you target",
                "Your own characters, in the same detail",
                "Quests you pick up and hand in: what they ask for, their rewards, and who gives and takes them",
                "Your own characters' quest history",
                "The addon's version and your game region, so the data can be read correctly",
            ],
            Footnote = $"It is sent under your IxneLor account{(_auth.IsAuthenticated ? "" : " (you'll need to sign in before anything uploads)")}. Your Battle.net account name and the addon's settings are never sent. You can turn this off at any time, and players can opt their characters out on the site.",
            ConfirmText = "Share",
            CancelText = "Not now",
        });
        if (!answer.Confirmed)
        {
            return false;
        }

        // Sharing is enabled even when nobody is signed in. The toast then asks the user to sign
        // in before anything uploads.
        await _service.SetSharingAsync(true);
        _toasts.Show("Sharing turned on", _auth.IsAuthenticated ? "New data uploads after each game save." : "Sign in to start uploading.", ToastKind.Success);
        return true;
    }

    /// <summary>
    /// Any kind other than Create or Replace is shown as a removal.
    /// </summary>
    private static string Describe(PlannedFileChange change) => change.Kind switch
    {
        FileChangeKind.Create => $"Add {change.RelativePath}",
        FileChangeKind.Replace => $"Replace {change.RelativePath}",
        _ => $"Remove {change.RelativePath}",
    };
}
