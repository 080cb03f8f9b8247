using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRIDATIA.App.ViewModels;

namespace BRIDATIA.App.Desktop.Infrastructure;

/// <summary>
/// Dev/verification only: when BRIDATIA_SNAPSHOT_DIR is set, boots straight into the main shell
/// (login wall dismissed), walks every game and settings page, and renders each one to PNG.
/// Also writes an inventory of disabled buttons. Without the variable this does nothing.
/// </summary>
public static class DevSnapshots
{
    public static void ScheduleIfRequested(Window window, MainViewModel vm)
    {
        var dir = Environment.GetEnvironmentVariable("BRIDATIA_SNAPSHOT_DIR");
        if (string.IsNullOrEmpty(dir)) return;
        // The folder is created before the run starts. The run is not awaited, so its exceptions
        // are never observed.
        Directory.CreateDirectory(dir);
        _ = RunAsync(window, vm, dir);
    }

    static async Task RunAsync(Window window, MainViewModel vm, string dir)
    {
        // A fixed wait for startup to finish before the first navigation.
        await Task.Delay(TimeSpan.FromSeconds(6));
        // All navigation and rendering happens on the UI thread. The awaited delays in Capture
        // free that thread while animations settle.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            vm.DismissLoginCommand.Execute(null);
            vm.NavigateCommand.Execute(AppSection.Hub);
            await Capture("00-hub");

            // The loop walks a copy, so changes to Games during navigation do not disturb it.
            foreach (var game in vm.Games.ToList())
            {
                vm.SelectGameCommand.Execute(game);
                // Collection and Packs have no page in this window (they need the Windows app).
                foreach (var section in Enum.GetValues<AppSection>().Where(s => s is not (AppSection.Hub or AppSection.Collection or AppSection.Packs)))
                {
                    vm.NavigateCommand.Execute(section);
                    // Pages that navigation refuses for this game are skipped. Names look like
                    // "<id>-3-<Section>".
                    if (vm.CurrentSection == section) await Capture($"{game.Descriptor.Id.Value}-{(int)section}-{section}");
                }
                vm.OpenSettingsCommand.Execute("game");
                await Capture($"{game.Descriptor.Id.Value}-settings");
                vm.CloseSettingsCommand.Execute(null);
            }
            vm.OpenSettingsCommand.Execute("companion");
            await Capture("zz-settings-companion");
            vm.CloseSettingsCommand.Execute(null);
            vm.OpenLoginCommand.Execute(null);
            await Capture("zz-login");

            // Closing the window ends the snapshot session.
            window.Close();
        });

        async Task Capture(string name)
        {
            // Let animations settle.
            await Task.Delay(TimeSpan.FromSeconds(2.5));
            // Bounds are truncated to whole units, so a 1280.6-wide window renders 1280 wide.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
            bitmap.Render(window);
            bitmap.Save(Path.Combine(dir, name + ".png"));
            foreach (var button in window.GetVisualDescendants().OfType<Button>()
                         .Where(b => b.IsEffectivelyVisible && !b.IsEffectivelyEnabled))
            {
                // The file is appended to and never cleared, so entries from earlier runs stay.
                File.AppendAllText(Path.Combine(dir, "disabled-buttons.txt"), $"{name}: {button.Content ?? button.Name} (param {button.CommandParameter ?? "none"})\n");
            }
        }
    }
}
