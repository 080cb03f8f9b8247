using System.IO;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using BRIDATIA.Api;
using BRIDATIA.App.ViewModels;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;
using BRIDATIA.Games.MarvelSnap;
using BRIDATIA.Games.PokemonTcg;
using BRIDATIA.Games.WowForever;

namespace BRIDATIA.App.Services;

/// <summary>Composition root: wires the shared companion services into DI.</summary>
public static class CompanionServices
{
    /// <summary>App version from assembly metadata; "dev" when the build
    /// carries no update feed.</summary>
    public static string AppVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var stamped = asm.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "UpdateFeedBase" && !string.IsNullOrEmpty(a.Value));
        // Builds without a non-empty UpdateFeedBase metadata entry always report "dev", whatever
        // their informational version says.
        if (!stamped) return "dev";
        var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0";
        // Drops build metadata after '+', so "1.4.2+abc123" reports as "1.4.2". With no
        // informational version attribute the result is "0.0.0".
        return v.Split('+')[0];
    }

    /// <summary>
    /// Registers everything except the card-data game modules. The mobile app
    /// reuses this and adds its own card-free module; every service and
    /// ViewModel works across shells because all talk in platform types.
    /// </summary>
    public static IServiceCollection AddCompanionCore(this IServiceCollection s)
    {
        // The version is computed once here and shared through the options singleton.
        var options = new IxneLorApiOptions
        {
            AppVersion = AppVersion(),
        };
        // Read once at registration. Only the exact value "1" enables the mock backend.
        if (Environment.GetEnvironmentVariable("BRIDATIA_MOCK_BACKEND") == "1")
        {
            options.UseMockBackend = true;
        }
        // Read with it: an http(s) origin (e.g. "http://127.0.0.1:5080") that every endpoint of the
        // options (and the card database's) moves to, paths kept. Unset or empty keeps the built-in endpoints.
        var origin = Environment.GetEnvironmentVariable("BRIDATIA_BACKEND_URL");
        if (origin is { Length: > 0 })
        {
            options = options.WithOrigin(origin);
        }
        s.AddSingleton(options);
        s.AddSingleton<DeviceIdentity>();
        s.AddSingleton<InstallKey>();
        s.AddSingleton<TokenStore>();
        s.AddSingleton<AuthState>();
        // Forwarded through a factory so IAuthProvider and AuthState resolve to one instance. A
        // type mapping here would build a second, separate AuthState.
        s.AddSingleton<IAuthProvider>(sp => sp.GetRequiredService<AuthState>());

        // Community data contribution. Anonymous-mode uploads authenticate
        // with an upload key from this client; /uploads stays the single wire
        // for both subjects.
        s.AddHttpClient("upload-key");
        s.AddSingleton(sp => new UploadKeyClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("upload-key"),
            sp.GetRequiredService<IxneLorApiOptions>()));
        // Upload keys are issued only while anonymous contribution and uploads are both switched
        // on. The lambda reads prefs on every call, so toggling a setting takes effect without
        // re-registration.
        s.AddSingleton(sp =>
        {
            // Factory lambdas run on first resolution, so Preferences can be registered further
            // down.
            var prefs = sp.GetRequiredService<Preferences>();
            return new UploadKeyService(
                sp.GetRequiredService<UploadKeyClient>(),
                sp.GetRequiredService<AuthState>(),
                sp.GetRequiredService<DeviceIdentity>(),
                sp.GetRequiredService<InstallKey>(),
                () => prefs.ContributeAnonymously && prefs.UploadsEnabled);
        });
        // Same forwarding: the interface and the concrete service share one singleton.
        s.AddSingleton<IUploadKeyProvider>(sp => sp.GetRequiredService<UploadKeyService>());
        s.AddSingleton<MatchAttestor>();

        s.AddSingleton<MockIxneLorApi>();
        s.AddHttpClient<IxneLorApiClient>();
        s.AddHttpClient("cards");
        // Decided on first resolution and fixed for the provider's lifetime. Both candidates are
        // registered so either can be resolved.
        s.AddSingleton<IIxneLorApi>(sp => sp.GetRequiredService<IxneLorApiOptions>()
            .UseMockBackend
                ? sp.GetRequiredService<MockIxneLorApi>()
                : sp.GetRequiredService<IxneLorApiClient>());

        // This queue sends only for a signed-in user with uploads enabled. The record syncs use
        // the broader CanUpload gate, which also admits anonymous contributors.
        s.AddSingleton(sp =>
        {
            var auth = sp.GetRequiredService<AuthState>();
            var prefs = sp.GetRequiredService<Preferences>();
            return new UploadQueue(
                sp.GetRequiredService<IIxneLorApi>(),
                sp.GetRequiredService<IMatchStore>(),
                () => auth.IsAuthenticated && prefs.UploadsEnabled);
        });

        s.AddSingleton<Database>();
        s.AddSingleton<IMatchStore, MatchStore>();
        s.AddSingleton<IDeckStore, DeckStore>();
        s.AddSingleton<ICollectionStore, CollectionStore>();
        s.AddSingleton<ISettingsStore, SettingsStore>();
        s.AddSingleton<IDeckStatsService, DeckStatsService>();
        s.AddSingleton<IPackStore, PackStore>();

        s.AddSingleton(sp => new CardDatabase(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("cards"),
            AppPaths.CacheDir,
            origin));

        s.AddSingleton(sp => WowForeverHost.Create(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IIxneLorApi>(),
            sp.GetRequiredService<AuthState>(),
            sp.GetRequiredService<Preferences>(),
            sp.GetRequiredService<DeviceIdentity>(),
            sp.GetRequiredService<IxneLorApiOptions>()));
        // WoW Forever is part of the core set. Marvel Snap and Pokémon TCG come only from
        // AddDataContributorGames.
        s.AddSingleton<IGameModule>(sp =>
            new WowForeverModule(sp.GetRequiredService<WowForeverService>()));

        s.AddSingleton<WowForeverActions>();
        s.AddSingleton<GameCatalog>();
        s.AddSingleton<AppState>();
        s.AddSingleton<Toasts>();
        s.AddSingleton<Preferences>();
        s.AddSingleton<LocalDataMigrations>();
        s.AddSingleton<AppCoordinator>();

        s.AddHttpClient("oauth");
        // OAuthLoginService and MeClient both use the "oauth" named client configuration.
        s.AddSingleton(sp => new OAuthLoginService(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("oauth"),
            sp.GetRequiredService<IxneLorApiOptions>()));
        s.AddSingleton(sp => new MeClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("oauth"),
            sp.GetRequiredService<IxneLorApiOptions>()));
        // The mock backend's realtime side is the in-process emulator.
        s.AddSingleton<IRealtimeClient>(sp => sp.GetRequiredService<IxneLorApiOptions>().UseMockBackend
            ? new MockRealtimeClient()
            : new ValrefenRealtimeClient(
            sp.GetRequiredService<IxneLorApiOptions>(),
            () =>
            {
                var u = sp.GetRequiredService<AuthState>().Account?.Username;
                // An empty username is mapped to null, so the realtime client sees a single "no
                // user" value.
                return string.IsNullOrEmpty(u) ? null : u;
            }));
        // Live feed: News-app content API; unpublished backend = quiet normal.
        s.AddHttpClient("feed");
        s.AddSingleton<IGameFeedClient>(sp => new HttpGameFeedClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("feed"),
            sp.GetRequiredService<IxneLorApiOptions>()));
        s.AddHttpClient("news");
        s.AddSingleton<INewsFeedClient>(sp => new ContentNewsFeedClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("news"),
            sp.GetRequiredService<IxneLorApiOptions>()));
        s.AddSingleton<LiveNewsFeed>();
        s.AddSingleton<LiveGameFeed>();
        s.AddSingleton<NewsBadgeService>();
        s.AddSingleton<RealtimeCoordinator>();
        s.AddSingleton<UpdateService>();

        s.AddSingleton<MainViewModel>();
        s.AddSingleton<LoginViewModel>();
        s.AddSingleton<HubViewModel>();
        s.AddSingleton<OverlayViewModel>();
        s.AddSingleton<DashboardViewModel>();
        s.AddSingleton<CollectionViewModel>();
        s.AddSingleton<DecksViewModel>();
        s.AddSingleton<PacksViewModel>();
        s.AddSingleton<MatchesViewModel>();
        s.AddSingleton<NewsViewModel>();
        s.AddSingleton<SettingsViewModel>();
        s.AddSingleton<WowForeverViewModel>();
        s.AddSingleton<WowAddonsViewModel>();
        s.AddSingleton<GameSyncViewModel>();

        return s;
    }

    // Title-backed data syncs: one shared upload wire for every game.
    // RecordSync is the platform-neutral mirror core; each game adds its own
    // extraction and upload build path. Sync gates on the same predicate as
    // calls — a contributing install uploads even fully signed-out.
    public static IServiceCollection AddDataContributorGames(this IServiceCollection s)
    {
        s.AddSingleton(sp => DataSyncHost.CreateSnap(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IIxneLorApi>(),
            sp.GetRequiredService<AuthState>(),
            sp.GetRequiredService<Preferences>(),
            sp.GetRequiredService<DeviceIdentity>(),
            sp.GetRequiredService<IxneLorApiOptions>()));
        s.AddSingleton<IGameModule>(sp => new SnapModule(
            sp.GetRequiredService<SnapSyncService>()));

        s.AddSingleton(sp => DataSyncHost.CreatePtcg(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IIxneLorApi>(),
            sp.GetRequiredService<AuthState>(),
            sp.GetRequiredService<Preferences>(),
            sp.GetRequiredService<DeviceIdentity>(),
            sp.GetRequiredService<IxneLorApiOptions>()));
        s.AddSingleton<IGameModule>(sp => new PtcgModule(
            sp.GetRequiredService<PtcgSyncService>()));

        // Forwards to the singletons above, so each game's sync service is one object whether
        // resolved as IDataSyncGame, its own type, or through its module.
        s.AddSingleton<IDataSyncGame>(sp => sp.GetRequiredService<SnapSyncService>());
        s.AddSingleton<IDataSyncGame>(sp => sp.GetRequiredService<PtcgSyncService>());
        s.AddSingleton<PtcgClipboardWatcher>();
        return s;
    }

    /// <summary>Migrations + persisted prefs + account restore. Safe to call
    /// before the host starts the loops.</summary>
    public static async Task InitializeAsync(IServiceProvider services)
    {
        var db = services.GetRequiredService<Database>();
        // Order matters: the database is set up first, then migrations run, then preferences load.
        db.Initialize();
        await services.GetRequiredService<LocalDataMigrations>().RunAsync();
        await services.GetRequiredService<Preferences>().LoadAsync();

        // Session refreshed in the background so startup never blocks on the
        // network.
        var auth = services.GetRequiredService<AuthState>();
        // Local restore is awaited. The network refresh below is not awaited, so InitializeAsync
        // returns without waiting on it.
        await auth.RestoreAsync();
        _ = Task.Run(async () =>
        {
            // Token refresh completes before the profile fetch starts.
            await auth.RefreshIfNeededAsync(services.GetRequiredService<OAuthLoginService>());
            await auth.RefreshProfileAsync(services.GetRequiredService<MeClient>());
        });
    }

    /// <summary>Starts every client loop: games, uploads, realtime, updates.
    /// The mobile app skips WoW's and the updater (platform-specific) by
    /// calling the coordinator and realtime pieces directly instead.</summary>
    public static void Start(IServiceProvider services)
    {
        var toasts = services.GetRequiredService<Toasts>();
        services.GetRequiredService<WowForeverService>().AddonAutoUpdated +=
            update => toasts.Show(
                $"{update.Title} updated to {update.ToVersion}",
                "You asked the companion to keep this addon up to date.",
                ToastKind.Success);

        // Not awaited: Start returns at once while the loops and update check keep running.
        services.GetRequiredService<AppCoordinator>().StartAsync();
        services.GetRequiredService<RealtimeCoordinator>().Start();
        services.GetRequiredService<UpdateService>().CheckAsync();
        // Only where the data-contributor games are registered.
        services.GetService<PtcgClipboardWatcher>()?.Start();
    }

    public static async Task StopAsync(IServiceProvider services)
    {
        // Realtime first: its stop frame rides the still-open socket.
        try { await services.GetRequiredService<RealtimeCoordinator>().StopAsync(); }
        catch { /* sign out / shutdown race — already closed */ }

        // Runs after realtime has stopped, even if that stop threw.
        try { await services.GetRequiredService<AppCoordinator>().StopAsync(); }
        catch { /* game module already shut down */ }
    }
}

/// <summary>
/// Key-value settings over the local SQLite store — the shared core's cursor/
/// byKey persistence seam. One concrete wrapper serves every desktop syncer.
/// </summary>
public sealed class KeyValueSettings : IKeyValueSettings
{
    private readonly ISettingsStore _store;
    public KeyValueSettings(ISettingsStore store) => _store = store;
    public Task<string?> GetAsync(string key) => _store.GetAsync(key);
    public Task SetAsync(string key, string value) => _store.SetAsync(key, value);
}

/// <summary>
/// Composition glue for the record-based game uploads: the shared mirror core
/// + live client metadata behind the sync services, and the upload gate
/// (contributing user, authenticated or not). Shared with Mac and mobile.
/// </summary>
public static class DataSyncHost
{
    /// <summary>
    /// Upload unless the user opted out; signed out only when contributing
    /// anonymously.
    /// </summary>
    public static Func<bool> CanUpload(AuthState auth, Preferences prefs) =>
        () => (auth.IsAuthenticated || prefs.ContributeAnonymously) && prefs.UploadsEnabled;

    public static (RecordSync Mirror, Func<SyncClientInfo> ClientInfo) Shared(
        string gameFolder, GameId game, DeviceIdentity device, IxneLorApiOptions options)
    {
        var mirrorDir = Path.Combine(AppPaths.Root, gameFolder);
        // No-op when the folder already exists.
        Directory.CreateDirectory(mirrorDir);
        // The device hash is read once here. AppVersion is read from options each time the client
        // info is built.
        var deviceId = device.PublicHash;
        return (new RecordSync(mirrorDir, game, null),
            () => new SyncClientInfo { AppVersion = options.AppVersion, DeviceId = deviceId });
    }

    public static SnapSyncService CreateSnap(
        ISettingsStore settings, IIxneLorApi api, AuthState auth, Preferences prefs,
        DeviceIdentity device, IxneLorApiOptions options)
    {
        // Each game mirrors into its own folder under AppPaths.Root.
        var (mirror, clientInfo) = Shared("marvel-snap", GameId.MarvelSnap, device, options);
        return new SnapSyncService(
            new KeyValueSettings(settings), mirror, new DataBatchUploader(api),
            CanUpload(auth, prefs), clientInfo);
    }

    public static PtcgSyncService CreatePtcg(
        ISettingsStore settings, IIxneLorApi api, AuthState auth, Preferences prefs,
        DeviceIdentity device, IxneLorApiOptions options)
    {
        var (mirror, clientInfo) = Shared("pokemon-tcg-live", GameId.PokemonTcg, device, options);
        return new PtcgSyncService(
            new KeyValueSettings(settings), mirror, new DataBatchUploader(api),
            CanUpload(auth, prefs), clientInfo);
    }
}

/// <summary>
/// Registered game modules, plus the first-run rail ordering (Hearthstone,
/// WoW Forever, Marvel Snap, MTGA, Pokémon TCG). Any other registered game
/// appends after in registration order; the rail order is a preference — a
/// Settings drag or a customized last-run rail supersedes it.
/// </summary>
public sealed class GameCatalog
{
    private readonly Dictionary<GameId, IGameModule> _modules;

    private static readonly List<GameId> RailOrder =
    [
        GameId.Hearthstone, GameId.WowForever, GameId.MarvelSnap,
        GameId.MtgArena, GameId.PokemonTcg,
    ];

    public GameCatalog(IEnumerable<IGameModule> modules)
    {
        // ToDictionary throws if two modules share a Descriptor.Id, so a game registered twice
        // fails catalog construction.
        _modules = modules.ToDictionary(m => m.Descriptor.Id);
        // OrderBy is a stable sort. Games listed in RailOrder take their list position, and any
        // other game gets int.MaxValue, so it lands after them in the order the dictionary yields
        // them. Registered [PokemonTcg, X, Hearthstone] orders as [Hearthstone, PokemonTcg, X].
        All = _modules.Values.Select(m => m.Descriptor)
                      .OrderBy(d => RailOrder.IndexOf(d.Id) switch
                      {
                          >= 0 => RailOrder.IndexOf(d.Id),
                          _ => int.MaxValue,
                      })
                      .ToList();
    }

    public IReadOnlyList<GameDescriptor> All { get; }
    public IEnumerable<IGameModule> Modules => _modules.Values;
    public IGameModule? Module(GameId id) => _modules.GetValueOrDefault(id);
}
