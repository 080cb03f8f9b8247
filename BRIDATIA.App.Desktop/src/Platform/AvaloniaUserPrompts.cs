/*
 * Shows the consent dialog and the folder picker over the desktop main window, running each on the
 * UI thread through UiThread.InvokeAsync and unwrapping the inner task so callers await the
 * dialog's own result. Without a main window, consent answers No and the folder pick gives null.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BRIDATIA.App.Desktop.Views;
using BRIDATIA.App.Platform;
using BRIDATIA.App.Services;

namespace BRIDATIA.App.Desktop.Platform
{
    /// <summary>Folder picker and consent dialogs through the main window, marshalled to the UI thread.</summary>
    public sealed class AvaloniaUserPrompts : IUserPrompts
    {
        private static Window? MainWindow =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        public Task<ConsentAnswer> ConfirmAsync(ConsentRequest request) =>
            UiThread.InvokeAsync(async () =>
            {
                var dialog = new ConsentDialog(request);
                var owner = MainWindow;
                if (owner == null) return ConsentAnswer.No;
                // Only a true dialog result counts as consent, and only then is the checkbox state
                // passed on; any other result gives No.
                return await dialog.ShowDialog<bool>(owner) ? new ConsentAnswer(true, dialog.CheckboxChecked) : ConsentAnswer.No;
            }).Unwrap();

        public Task<string?> PickFolderAsync(string title) =>
            UiThread.InvokeAsync(async () =>
            {
                var owner = MainWindow;
                if (owner == null) return null;
                var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
                var folders = await owner.StorageProvider.OpenFolderPickerAsync(options);
                // A cancelled picker returns an empty list and so null; a folder with no local
                // file system path also gives null.
                return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
            }).Unwrap();
    }
}
