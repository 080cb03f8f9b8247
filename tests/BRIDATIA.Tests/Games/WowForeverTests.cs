using System.Text;
using BRIDATIA.Api;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.WowForever;
using BRIDATIA.Games.WowForever.Addons;
using BRIDATIA.Games.WowForever.Sync;
using Xunit;
using static BRIDATIA.Tests.Games.GamesTestKit;

namespace BRIDATIA.Tests.Games;

[Collection(GamesCollection.Name)]
public sealed class WowForeverTests
{
    /// <summary>A "World of Warcraft/_forever_" client folder under <paramref name="root"/>.</summary>
    private static string MakeInstall(string root)
    {
        // The product.db bytes in the Battle.net test carry the same "wowf" tag as this
        // .flavor.info.
        var flavor = Path.Combine(root, "World of Warcraft", "_forever_");
        Directory.CreateDirectory(flavor);
        File.WriteAllText(Path.Combine(flavor, ".flavor.info"), "wowf\n");
        return flavor;
    }

    /// <summary>
    /// A fresh ObservationSync directory per service, so pending counts start at zero in every
    /// test.
    /// </summary>
    private static WowForeverService NewService(MemorySettings settings, IAddonCatalog? catalog = null,
        IDataBatchUploader? uploader = null) =>
        new(settings, catalog ?? new BundledAddonCatalog(), new ObservationSync(TestEnvironment.NewDir()),
            uploader ?? new DataBatchUploader(new MockIxneLorApi()), () => true, () => new BatchContext());

    /// <summary>
    /// Packages can be swapped mid-test, so a newer release appears without building a new service.
    /// </summary>
    private sealed class SwitchCatalog(IReadOnlyList<AddonPackage> packages) : IAddonCatalog
    {
        public IReadOnlyList<AddonPackage> Packages { get; set; } = packages;
        public Task<IReadOnlyList<AddonPackage>> GetAvailableAsync(CancellationToken ct = default) => Task.FromResult(Packages);
    }

    [Fact]
    public async Task Finds_install_in_wine_prefix_validates_a_pick_and_remembers_it()
    {
        var prefix = TestEnvironment.NewDir();
        var games = Path.Combine(prefix, "drive_c", "Games");
        var flavor = MakeInstall(games);
        var agent = Path.Combine(prefix, "drive_c", "ProgramData", "Battle.net", "Agent");
        Directory.CreateDirectory(agent);
        // product.db is binary; the install path sits between other bytes.
        File.WriteAllBytes(Path.Combine(agent, "product.db"),
            [0x0a, 0x1b, .. Encoding.UTF8.GetBytes(@"C:\Games\World of Warcraft\"), 0x12, 0x04, .. "wowf"u8]);

        // Detect looks under WINEPREFIX. The finally clears it so later tests in the collection
        // see no prefix.
        Environment.SetEnvironmentVariable("WINEPREFIX", prefix);
        try
        {
            // Installs elsewhere on the machine (or a client running there) are found too.
            var found = Assert.Single(WowForeverLocator.Detect(), i => i.FlavorDir == flavor);
            // This install was found through product.db rather than picked, hence BattleNet and
            // not Manual.
            Assert.Equal(InstallSource.BattleNet, found.Source);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINEPREFIX", null);
        }

        var settings = new MemorySettings();
        var service = NewService(settings);
        // A folder without a client validates to null.
        Assert.Null(service.ValidateManual(TestEnvironment.NewDir()));
        // Picking the parent Games folder still resolves down to the flavor folder.
        var picked = service.ValidateManual(games)!;
        Assert.Equal((flavor, InstallSource.Manual), (picked.FlavorDir, picked.Source));

        await service.SetInstallAsync(picked);
        // A new service on the same settings reads the remembered install back.
        var again = NewService(settings);
        await again.InitializeAsync();
        Assert.Equal(flavor, again.Install?.FlavorDir);

        // Clearing the install also leaves MissingInstallPath null, so a forgotten install is not
        // reported as missing.
        await again.SetInstallAsync(null!);
        var forgotten = NewService(settings);
        await forgotten.InitializeAsync();
        Assert.Null(forgotten.Install);
        Assert.Null(forgotten.MissingInstallPath);
    }

    /// <summary>The bundled package with its .toc saying <paramref name="version"/>.</summary>
    private static AddonPackage Release(AddonPackage bundled, string version) => new()
    {
        Id = bundled.Id,
        Title = bundled.Title,
        Version = version,
        IsDataCollector = true,
        Files = bundled.Files.Select(f => f.RelativePath.EndsWith(".toc")
            ? new AddonFile(f.RelativePath, Encoding.UTF8.GetBytes(
                Encoding.UTF8.GetString(f.Content).Replace("## Version: " + bundled.Version, "## Version: " + version)))
            : f).ToList(),
    };

    [Fact]
    public async Task Installs_updates_and_removes_the_bundled_addon()
    {
        var flavor = MakeInstall(TestEnvironment.NewDir());
        var catalog = new SwitchCatalog(await new BundledAddonCatalog().GetAvailableAsync());
        var service = NewService(new MemorySettings(), catalog);
        await service.SetInstallAsync(service.ValidateManual(flavor)!);
        // Asks the service again on each call, so every state check is fresh.
        async Task<AddonStatus> Collector() => (await service.GetDataCollectorAsync())!;

        var status = await Collector();
        Assert.Equal(("IxneLor", AddonState.NotInstalled), (status.Package.Id, status.State));
        var plan = service.PlanInstall(status.Package);
        // A first install creates exactly the .lua and the .toc.
        Assert.Equal(["IxneLor/IxneLor.lua", "IxneLor/IxneLor.toc"], plan.Changes.Select(c => c.RelativePath).Order());
        Assert.All(plan.Changes, c => Assert.Equal(FileChangeKind.Create, c.Kind));
        Assert.True((await service.ApplyAsync(plan)).Success);
        var addonDir = Path.Combine(flavor, "Interface", "AddOns", "IxneLor");
        Assert.Contains("## SavedVariables: IxneLorDB", File.ReadAllText(Path.Combine(addonDir, "IxneLor.toc")));
        Assert.Equal(AddonState.UpToDate, (await Collector()).State);

        // A newer release: auto-update waits while the game runs, then applies once it is closed.
        catalog.Packages = [Release(status.Package, "2.0.0")];
        Assert.Equal(AddonState.UpdateAvailable, (await Collector()).State);
        // A process at the install's Wow.exe is what IsGameRunning detects.
        using (FakeProcess(Path.Combine(flavor, "Wow.exe")))
        {
            Assert.True(service.IsGameRunning);
            await service.SetAutoUpdateAsync("IxneLor", true);
            // With auto-update on but the client running, the update is held back.
            Assert.Equal(AddonState.UpdateAvailable, (await Collector()).State);
        }
        // Once the fake process is disposed, the held update runs exactly once.
        var update = Assert.Single(await service.RunAutoUpdatesAsync());
        Assert.Equal(("1.0.0", "2.0.0"), (update.FromVersion, update.ToVersion));
        Assert.Equal(("2.0.0", AddonState.UpToDate), ((await Collector()).InstalledVersion, (await Collector()).State));

        // A local edit is reported, blocks auto-update, and an update over it asks first.
        File.AppendAllText(Path.Combine(addonDir, "IxneLor.lua"), "-- mine\n");
        var edited = await Collector();
        // Only the appended .lua is reported as modified. The .toc still matches.
        Assert.Equal(["IxneLor/IxneLor.lua"], edited.LocallyModified);
        // A local edit makes auto-update skip the addon entirely.
        Assert.Empty(await service.RunAutoUpdatesAsync());
        var repair = service.PlanInstall(edited.Package);
        // Installing over the edit overwrites it, so the plan is flagged for confirmation.
        Assert.True(repair.NeedsExtraCare);
        Assert.True((await service.ApplyAsync(repair)).Success);
        Assert.Equal(AddonState.UpToDate, (await Collector()).State);

        var removal = service.PlanRemove(edited.Package);
        Assert.True((await service.ApplyAsync(removal)).Success);
        // Removal deletes the whole addon folder, not just its files.
        Assert.False(Directory.Exists(addonDir));
        Assert.Equal(AddonState.NotInstalled, (await Collector()).State);
    }

    // As the bundled addon's IxneLor.lua writes it (lua5.1 run with the WoW calls stubbed).
    private const string SavedVariables = """

        IxneLorDB = {
        	["characters"] = {
        		["Mira-Silverpine"] = {
        			["at"] = 1700000000,
        			["class"] = "MAGE",
        			["guild"] = "Dawn Watch",
        			["last"] = 1700000120,
        			["level"] = 60,
        			["own"] = true,
        		},
        		["Orgak-Stormfang"] = {
        			["at"] = 1700000060,
        			["class"] = "WARRIOR",
        			["last"] = 1700000060,
        			["level"] = 42,
        		},
        	},
        	["export"] = {
        		"characters", -- [1]
        		"guilds", -- [2]
        	},
        	["guilds"] = {
        		["Dawn Watch-Silverpine"] = {
        			["at"] = 1700000000,
        			["faction"] = "Alliance",
        			["last"] = 1700000120,
        		},
        	},
        	["schema"] = 1,
        	["version"] = "1.0.0",
        }
        """;

    [Fact]
    public async Task Shares_saved_variables_once_through_the_uploader()
    {
        var flavor = MakeInstall(TestEnvironment.NewDir());
        // The addon's saved data is read per account from
        // WTF/Account/<account>/SavedVariables/IxneLor.lua.
        var saved = Path.Combine(flavor, "WTF", "Account", "ACCOUNT1", "SavedVariables");
        Directory.CreateDirectory(saved);
        File.WriteAllText(Path.Combine(saved, "IxneLor.lua"), SavedVariables);
        var api = new MockIxneLorApi();
        var service = NewService(new MemorySettings(), uploader: new DataBatchUploader(api));

        await service.SetInstallAsync(service.ValidateManual(flavor)!);
        // Two characters plus one guild give three pending records.
        Assert.Equal((2, 1, 3), (service.Stats.Characters, service.Stats.Guilds, service.Stats.Pending));
        // Nothing is sent before sharing is enabled.
        Assert.Empty(api.ReceivedBatches);

        await service.SetSharingAsync(true);
        // Enabling sharing uploads at once: one batch of the three records.
        Assert.Equal(3, Assert.Single(api.ReceivedBatches).Value);
        Assert.Equal(0, service.Stats.OutboxBatches);
        Assert.Null(service.Stats.LastError);

        await service.SyncNowAsync();
        // A further sync sends nothing already sent.
        Assert.Single(api.ReceivedBatches);

        // A second account's file, then that account removed: once re-read, a poll finds nothing new.
        var second = Path.Combine(flavor, "WTF", "Account", "ACCOUNT2", "SavedVariables");
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(second, "IxneLor.lua"), SavedVariables);
        // The second account holds identical content, so it adds no records, only a second file.
        await service.SyncNowAsync();
        Directory.Delete(Path.Combine(flavor, "WTF", "Account", "ACCOUNT2"), recursive: true);
        await service.SyncNowAsync();
        // After the account folder is deleted and re-read, only one file is tracked.
        Assert.Equal(1, service.Stats.Files);
        var polled = 0;
        service.Changed += () => polled++;
        service.Start();    // its first poll runs at once
        // The wait covers the immediate first poll. Changed never firing shows that poll found
        // nothing new.
        await Task.Delay(1500);
        service.Stop();
        Assert.Equal(0, polled);
    }

    [Fact]
    public async Task Presence_follows_the_install_and_its_running_client()
    {
        var flavor = MakeInstall(TestEnvironment.NewDir());
        var service = NewService(new MemorySettings());
        var install = service.ValidateManual(flavor)!;
        // Presence is created before an install is set, so it has to pick up the later changes.
        using var presence = new WowForeverPresence(service);
        await service.SetInstallAsync(install);
        presence.Start();
        await WaitFor(() => presence.Current == GamePresence.Installed);

        // Each change of the service (here: the install chosen again) re-reads presence.
        using (FakeProcess(install.ExePath))
        {
            await service.SetInstallAsync(install);
            await WaitFor(() => presence.Current == GamePresence.Running);
        }
        // Clearing the install drops presence to NotInstalled, even though a client ran earlier.
        await service.SetInstallAsync(null!);
        await WaitFor(() => presence.Current == GamePresence.NotInstalled);
    }
}
