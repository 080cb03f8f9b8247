using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.Tests.Hearthstone;

/// <summary>Card database, fake Wine prefix and Power.log lines the Hearthstone tests write.</summary>
internal static class HsTestKit
{
    /// <summary>Every request fails, so CardDatabase falls back to its cache file.</summary>
    internal sealed class NoNetwork : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            throw new HttpRequestException("offline");
    }

    /// <summary>
    /// The card's string id only appears in the image path (/cards/final/&lt;id&gt;/en.png).
    /// </summary>
    private static string Dto(int dbf, string id, string name, string cls, string type, int cost) =>
        $$"""{"id_dbf":"{{dbf}}","name":"{{name}}","cost":{{cost}},"rarity_name":"Common","hsclass_name":"{{cls}}","type_name":"{{type}}","image":"https://img.example/cards/final/{{id}}/en.png","collectible":true}""";

    /// <summary>A database whose only source is the cache file written here.</summary>
    public static CardDatabase Cards(out string cacheDir)
    {
        cacheDir = TestEnvironment.NewDir();
        // Card 99999 and HERO_01 are left out on purpose. The tests rely on both being unknown.
        File.WriteAllText(Path.Combine(cacheDir, "bridatia-cards.json"), "[" + string.Join(",",
            Dto(315, "CS2_029", "Fireball", "Mage", "Spell", 4),
            Dto(77, "CS2_022", "Polymorph", "Mage", "Spell", 4),
            Dto(906, "EX1_066", "Acidic Swamp Ooze", "Neutral", "Minion", 2),
            Dto(637, "HERO_08", "Jaina Proudmoore", "Mage", "Hero", 0)) + "]");
        return new CardDatabase(new HttpClient(new NoNetwork()), cacheDir);
    }

    public static async Task<CardDatabase> LoadedCards()
    {
        var cards = Cards(out _);
        await cards.LoadAsync();
        return cards;
    }

    /// <summary>A prefix WinePrefixes accepts (drive_c, a user profile); WINEPREFIX points at it until disposed.</summary>
    public sealed class FakePrefix : IDisposable
    {
        /// <summary>
        /// Captured at construction, so Dispose restores the earlier value, null included.
        /// </summary>
        private readonly string? _before = Environment.GetEnvironmentVariable("WINEPREFIX");
        public string Path { get; } = TestEnvironment.NewDir();
        public string Game => System.IO.Path.Combine(Path, "drive_c", "Program Files (x86)", "Hearthstone");
        public string Logs => System.IO.Path.Combine(Game, "Logs");
        /// <summary>
        /// The log.config path test expects exactly this profile folder under drive_c/users.
        /// </summary>
        public string Profile => System.IO.Path.Combine(Path, "drive_c", "users", Environment.UserName);

        public FakePrefix()
        {
            Directory.CreateDirectory(Profile);
            Directory.CreateDirectory(Logs);
            Environment.SetEnvironmentVariable("WINEPREFIX", Path);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("WINEPREFIX", _before);
    }

    /// <summary>A session folder's file, created empty when missing.</summary>
    public static string SessionFile(string logs, string session, string name)
    {
        var dir = System.IO.Path.Combine(logs, "Hearthstone_" + session);
        Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, name);
        // An existing file is never truncated, so two calls for one session keep what was written.
        if (!File.Exists(path)) File.WriteAllText(path, "");
        return path;
    }

    public static string P(string t, string body) => $"D {t} GameState.DebugPrintPower() - {body}";
    private static string G(string t, string body) => $"D {t} GameState.DebugPrintGame() - {body}";

    public const string Complete = "TAG_CHANGE Entity=GameEntity tag=STATE value=COMPLETE";
    public static readonly string[] Won =
        ["TAG_CHANGE Entity=Me#1234 tag=PLAYSTATE value=WON", "TAG_CHANGE Entity=Opp#5678 tag=PLAYSTATE value=LOST", Complete];

    /// <summary>
    /// A ranked standard game: player 1 (Me#1234, Jaina, goes first) against player 2 (Garrosh, a
    /// hero the card database lacks), 13 turn ticks, then the ending lines.
    /// </summary>
    public static List<string> Game(string start, string end, params string[] ending)
    {
        var lines = new List<string> { P(start, "CREATE_GAME"),
            P(start, "    Player EntityID=2 PlayerID=1 GameAccountId=[hi=1 lo=2]"),
            P(start, "    Player EntityID=3 PlayerID=2 GameAccountId=[hi=1 lo=3]") };
        // The heroes get entity ids 4 and 5: HERO_08 for controller 1 (Me) and HERO_01 for
        // controller 2.
        foreach (var (id, hero, ctrl) in new[] { (4, "HERO_08", 1), (5, "HERO_01", 2) })
            lines.AddRange([P(start, $"    FULL_ENTITY - Creating ID={id} CardID={hero}"),
                P(start, $"        tag=CONTROLLER value={ctrl}"), P(start, "        tag=CARDTYPE value=HERO")]);
        lines.AddRange([G(start, "GameType=GT_RANKED"), G(start, "FormatType=FT_STANDARD"),
            G(start, "PlayerID=1, PlayerName=Me#1234"), G(start, "PlayerID=2, PlayerName=UNKNOWN HUMAN PLAYER"),
            P(start, "TAG_CHANGE Entity=Me#1234 tag=FIRST_PLAYER value=1"),
            P(end, "TAG_CHANGE Entity=GameEntity tag=TURN value=13")]);
        lines.AddRange(ending.Select(e => P(end, e)));
        return lines;
    }

    /// <summary>The Decks.log block the game writes when the player queues.</summary>
    public static string[] Queued(string t, string name, string id, string code) =>
        [$"I {t} Finding Game With Deck:", $"I {t} ### {name}", $"I {t} # Deck ID: {id}", $"I {t} {code}"];

    /// <summary>
    /// Four distinct cards, six copies, one of them (99999) absent from the database.
    /// </summary>
    public static readonly string Code = Deckstring.Encode(2, [637], [(315, 2), (77, 1), (906, 2), (99999, 1)]);

    public static async Task<bool> WaitUntil(Func<bool> done, int ms = 8000)
    {
        // Polls every 100 ms up to `ms`. The last check runs after the loop, so a condition met
        // right at the limit still passes.
        for (var waited = 0; !done() && waited < ms; waited += 100) await Task.Delay(100);
        return done();
    }
}
