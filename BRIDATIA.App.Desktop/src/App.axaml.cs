/*
 * Starts the desktop app. On a classic desktop lifetime it installs the platform head, builds the
 * dependency-injection container, initializes the companion services, shows the main window bound
 * to the main view model, then starts the services. Closing the window is held back until the
 * services have stopped. SmokeTest runs the same setup without a window and resolves the main view
 * models to check the container wiring.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using BRIDATIA.App.Desktop.Infrastructure;
using BRIDATIA.App.Desktop.Platform;
using BRIDATIA.App.ViewModels;
using BRIDATIA.App.Services;
using BRIDATIA.Core;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.Desktop;

public class App : Application
{
    /// <summary>
    /// Must be assigned before OnFrameworkInitializationCompleted runs, because that method passes
    /// it to DesktopPlatform.Install.
    /// </summary>
    public static IDesktopHead Head { get; set; } = null!;

    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        // ReSharper disable once InvertIf
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Platform install, then container build, then InitializeAsync: SmokeTest repeats this
            // same order.
            DesktopPlatform.Install(Head);
            Services = BuildServices();

            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            await CompanionServices.InitializeAsync(Services);

            var mainVm     = Services.GetRequiredService<MainViewModel>();
            var mainWindow = new Views.MainWindow { DataContext = mainVm };
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            DevSnapshots.ScheduleIfRequested(mainWindow, mainVm);

            // The first request is held until the services have stopped, then the app shuts down
            // for real (Shutdown raises no further request).
            var stopping = false;
            desktop.ShutdownRequested += async (_, e) =>
            {
                // Every request is cancelled, so the window stays open while stopping, and a
                // second close during StopAsync does nothing instead of running it twice.
                e.Cancel = true;
                if (stopping) return;
                stopping = true;
                await CompanionServices.StopAsync(Services);
                desktop.Shutdown();
            };

            // Services start only after the shutdown handler is attached, so any close after this
            // point goes through StopAsync.
            CompanionServices.Start(Services);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddCompanionCore();
        // The Hearthstone module registered below receives this memory reader through the
        // container.
        services.AddSingleton<IHearthstoneMemoryReader>(NullMemoryReader.Instance);

        // The factory runs on first resolution, and later resolutions reuse that same singleton.
        // It is registered beside the modules that AddDataContributorGames adds.
        services.AddSingleton<IGameModule>(sp => new HearthstoneModule(
            sp.GetRequiredService<CardDatabase>(),
            sp.GetRequiredService<IHearthstoneMemoryReader>()));
        // Marvel Snap and Pokemon TCG (their modules and data-sync services).
        services.AddDataContributorGames();

        services.AddSingleton<IUserPrompts, AvaloniaUserPrompts>();
        services.AddSingleton<IOverlayController, NoOverlayController>();

        return services.BuildServiceProvider();
    }

    // Self-test: resolves the main view models without showing a window, prints the
    // registered games and the probed paths, then returns 0.
    public static int SmokeTest(IDesktopHead head)
    {
        DesktopPlatform.Install(head);
        var services = BuildServices();
        // Blocks on the result because this method is synchronous.
        CompanionServices.InitializeAsync(services).GetAwaiter().GetResult();

        Type[] viewModelTypes =
        {
            typeof(MainViewModel), typeof(HubViewModel), typeof(DashboardViewModel),
            typeof(DecksViewModel), typeof(MatchesViewModel), typeof(NewsViewModel),
            typeof(SettingsViewModel), typeof(WowForeverViewModel), typeof(WowAddonsViewModel),
            typeof(GameSyncViewModel),
        };
        foreach (var type in viewModelTypes)
        {
            // A missing registration throws here, so 0 is returned only when every listed view
            // model resolves.
            services.GetRequiredService(type);
            Console.WriteLine($"ok  {type.Name}");
        }

        var registered = services.GetRequiredService<GameCatalog>().All;
        Console.WriteLine($"games: {string.Join(", ", registered.Select(d => d.Name))}");
        Console.WriteLine($"data:  {AppDataRoot.Path}");
        Console.WriteLine($"wow probes:\n  {string.Join("\n  ", BRIDATIA.Games.WowForever.WowForeverLocator.Probes)}");
        Console.WriteLine($"hearthstone log dirs:\n  {string.Join("\n  ", HearthstoneInstall.CandidateLogDirs())}");
        return 0;
    }
}
