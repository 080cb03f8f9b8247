/*
 * Turns the GameState lines of Power.log into one ParsedGame summary per game, raised through
 * GameCompleted. Consume takes the latest timestamp from any line. GameType, FormatType and player
 * name lines are handled in or out of a game; player entity, FULL_ENTITY and TAG_CHANGE lines are
 * handled only between CREATE_GAME and the end of the game. The inner tags of a FULL_ENTITY are
 * buffered in the _fe fields until FlushFullEntity attaches a hero card id or a revealed-hand flag
 * to the controlling player. A game ends on STATE=COMPLETE or at the next CREATE_GAME, and
 * FlushGame then builds the report.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Power.log の DebugPrintPower 行から、ゲーム単位の事実
/// （両プレイヤー・結果・ヒーロー・手札に見えたカード）を取り出す。
///
/// 解釈は極力行わない ─ どこまで見えるかは対戦によって変わるので、
/// core に生で渡して記録が吸い上げる。
/// </summary>
public sealed class ParsedPlayer
{
    /// <summary>
    /// Stays empty when the name line showed only the placeholder, unless ResolvePlayer later gives
    /// it a name taken from a tag change.
    /// </summary>
    public string Name { get; set; } = "";
    public int PlayerId { get; set; }
    public int EntityId { get; set; }
    public MatchOutcome Outcome { get; set; }
    public bool FirstPlayer { get; set; }
    public string? HeroCardId { get; set; }

    /// <summary>このプレイヤーの手札に、カードIDの見えるカードが作られた。</summary>
    public bool RevealedHand { get; set; }
    /// <summary>
    /// Set for every player whose name line shows a name other than the placeholder.
    /// </summary>
    public bool IsLocalHint { get; set; }
}

public sealed class ParsedGame
{
    public required IReadOnlyList<ParsedPlayer> Players { get; init; }
    /// <summary>
    /// The highest TURN value seen in the game.
    /// </summary>
    public int Turns { get; init; }
    public GameMode Mode { get; init; }
    public DeckFormat Format { get; init; }
    /// <summary>ログ上の時刻（開始〜終了）。</summary>
    public DateTime StartedAt { get; init; }
    public DateTime EndedAt { get; init; }
}

public sealed partial class PowerLogParser
{
    /// <summary>
    /// ゲーム完了のたびに発火。両プレイヤーが揃い、少なくとも一方の
    /// 勝敗が判明している場合だけ。
    /// </summary>
    public event Action<ParsedGame>? GameCompleted;

    // 行頭の時刻（"D HH:mm:ss.fffffff" 形式）
    [GeneratedRegex(@"^[DWEI] (\d{2}:\d{2}:\d{2}\.\d+)")]
    private static partial Regex TimeRx();

    /// <summary>
    /// Group 1 is the method name and group 2 the text after the dash.
    /// </summary>
    [GeneratedRegex(@"GameState\.(DebugPrintPower|DebugPrintGame)\(\)\s*-\s*(.*)$")]
    private static partial Regex GameStateRx();

    [GeneratedRegex(@"^PlayerID=(\d+), PlayerName=(.+)$")]
    private static partial Regex PlayerNameRx();

    [GeneratedRegex(@"^Player EntityID=(\d+) PlayerID=(\d+)")]
    private static partial Regex PlayerRx();

    [GeneratedRegex(@"^FULL_ENTITY - Creating ID=(\d+) CardID=(\S*)")]
    private static partial Regex FullEntityRx();

    [GeneratedRegex(@"^TAG_CHANGE Entity=(.+?) tag=([A-Z_0-9]+) value=(\S+)")]
    private static partial Regex TagChangeRx();

    [GeneratedRegex(@"^tag=([A-Z_0-9]+) value=(\S+)")]
    private static partial Regex InnerTagRx();

    [GeneratedRegex(@"id=(\d+)")]
    private static partial Regex BracketIdRx();

    /// <summary>
    /// Keyed by PlayerID; GetPlayer adds entries from name lines and from 'Player EntityID' lines.
    /// </summary>
    private readonly Dictionary<int, ParsedPlayer> _byPlayerId = new();
    /// <summary>
    /// Player entity id → PlayerID, used to resolve numeric and bracketed references in TAG_CHANGE
    /// lines.
    /// </summary>
    private readonly Dictionary<int, int> _entityToPlayerId = new();
    private readonly Dictionary<string, int> _nameToPlayerId = new(StringComparer.Ordinal);

    private DeckFormat _format;
    private GameMode _mode;
    private int _turns;
    private DateTime _startedAt, _lastTime;
    private bool _inGame;

    // FULL_ENTITY の内部タグ収集状態（hand/heroを拾う）
    private bool _inFullEntity;
    private string _feCardId = "";
    private int _feController;
    private bool _feIsHero;
    private bool _feInHand;

    private const string UnknownPlayerName = "UNKNOWN HUMAN PLAYER";

    /// <summary>
    /// Timestamps are read from every line, including lines that are not GameState lines, so
    /// EndedAt reflects the last line read before the flush.
    /// </summary>
    public void Consume(string rawLine)
    {
        if (rawLine.Length == 0) return;

        // For example, 'D 12:34:56.1234567' gives today's date at 12:34:56.1234567.
        if (TimeRx().Match(rawLine) is { Success: true } t &&
            TimeSpan.TryParse(t.Groups[1].Value, CultureInfo.InvariantCulture, out var ts))
            _lastTime = DateTime.Today + ts;   // 日付は無いので当日付けで保持

        var m = GameStateRx().Match(rawLine);
        if (!m.Success) return;
        var line = m.Groups[2].Value.Trim();

        if (line.StartsWith("CREATE_GAME"))
        {
            // A game that never saw STATE=COMPLETE is flushed here, before the next one starts.
            FlushGame();
            StartGame();
            return;
        }

        // --- ゲーム外でも見る ---
        if (line.StartsWith("GameType="))
        {
            // StartGame resets mode and format, so only values seen after CREATE_GAME reach the
            // report.
            _mode = ParseGameType(line.Substring("GameType=".Length));
            return;
        }
        if (line.StartsWith("FormatType="))
        {
            _format = line.Substring("FormatType=".Length) switch
            {
                "FT_WILD" => DeckFormat.Wild,
                "FT_STANDARD" => DeckFormat.Standard,
                "FT_CLASSIC" => DeckFormat.Classic,
                "FT_TWIST" => DeckFormat.Twist,
                _ => DeckFormat.Unknown,
            };
            return;
        }
        // 伏せられた名前（UnknownPlayerName）は記録しない
        if (PlayerNameRx().Match(line) is { Success: true } pn)
        {
            var pid = int.Parse(pn.Groups[1].Value);
            var name = pn.Groups[2].Value.Trim();
            // Names can be recorded outside a game, but StartGame clears them at the next
            // CREATE_GAME.
            var p = GetPlayer(pid);
            if (name != UnknownPlayerName)
            {
                p.Name = name;
                p.IsLocalHint = true;
                _nameToPlayerId[name] = pid;
            }
            return;
        }

        if (!_inGame) return;

        // --- ゲーム中 ---
        if (PlayerRx().Match(line) is { Success: true } pl)
        {
            var entityId = int.Parse(pl.Groups[1].Value);
            var pid = int.Parse(pl.Groups[2].Value);
            GetPlayer(pid).EntityId = entityId;
            _entityToPlayerId[entityId] = pid;
            return;
        }

        if (FullEntityRx().Match(line) is { Success: true } fe)
        {
            // 直前のFULL_ENTITYを締めてから新規開始
            FlushFullEntity();
            // The buffer starts blank for each entity, so values from the previous one cannot
            // carry over. Only 'Creating' lines are tracked here.
            _inFullEntity = true;
            _feCardId = fe.Groups[2].Value;
            _feController = 0;
            _feIsHero = false;
            _feInHand = false;
            return;
        }

        if (TagChangeRx().Match(line) is { Success: true } tc)
        {
            // A TAG_CHANGE closes any open FULL_ENTITY before it is handled.
            FlushFullEntity();
            HandleTagChange(tc.Groups[1].Value.Trim(), tc.Groups[2].Value, tc.Groups[3].Value);
            return;
        }

        if (_inFullEntity)
        {
            var inner = InnerTagRx().Match(line);
            if (inner.Success)
            {
                switch (inner.Groups[1].Value)
                {
                    case "CONTROLLER":
                        // An unparsable value leaves _feController at 0, which FlushFullEntity
                        // treats as no owner.
                        int.TryParse(inner.Groups[2].Value, out _feController);
                        break;
                    case "CARDTYPE":
                        // If CARDTYPE or ZONE repeats, the last line wins.
                        _feIsHero = inner.Groups[2].Value == "HERO";
                        break;
                    case "ZONE":
                        _feInHand = inner.Groups[2].Value == "HAND";
                        break;
                }
                return;
            }
            // 内部タグが終わったらここで締める
            FlushFullEntity();
        }
    }

    /// <summary>
    /// Several game types fold into one mode, e.g. both arena types give Arena; unlisted types give
    /// Unknown.
    /// </summary>
    private static GameMode ParseGameType(string gt) => gt switch
    {
        "GT_RANKED" => GameMode.Ranked,
        "GT_CASUAL" => GameMode.Casual,
        "GT_ARENA" or "GT_UNDERGROUND_ARENA" => GameMode.Arena,
        "GT_FSG_BRAWL" or "GT_TAVERNBRAWL" => GameMode.Brawl,
        "GT_VS_FRIEND" => GameMode.Friendly,
        "GT_VS_AI" => GameMode.Practice,
        "GT_BATTLEGROUNDS" or "GT_BATTLEGROUNDS_FRIENDLY" or "GT_BATTLEGROUNDS_DUO" => GameMode.Battlegrounds,
        _ => GameMode.Unknown,
    };

    private void HandleTagChange(string entityRef, string tag, string value)
    {
        switch (tag)
        {
            case "TURN":
                // Math.Max keeps the highest turn, so a lower TURN value on another entity does
                // not lower the count.
                if (int.TryParse(value, out var t)) _turns = Math.Max(_turns, t);
                break;
            case "PLAYSTATE":
                // Values other than WON, LOST and TIED, such as PLAYING, keep the outcome already
                // set.
                if (ResolvePlayer(entityRef) is { } p)
                    p.Outcome = value switch
                    {
                        "WON" => MatchOutcome.Win,
                        "LOST" => MatchOutcome.Loss,
                        "TIED" => MatchOutcome.Tie,
                        _ => p.Outcome,
                    };
                break;
            case "FIRST_PLAYER":
                if (value == "1" && ResolvePlayer(entityRef) is { } fp)
                    fp.FirstPlayer = true;
                break;
            case "STATE":
                // FlushGame clears _inGame, so the FlushGame run by the next CREATE_GAME does
                // nothing more for this game.
                if (value == "COMPLETE") FlushGame();
                break;
        }
    }

    /// <summary>
    /// A bare number is an entity id, a name is looked up in _nameToPlayerId, and a bracketed
    /// reference uses its id=N. An entity id resolves only if a 'Player EntityID' line mapped it.
    /// </summary>
    private ParsedPlayer? ResolvePlayer(string entityRef)
    {
        int eid;
        if (!int.TryParse(entityRef, out eid))
        {
            if (!entityRef.StartsWith('['))
            {
                if (_nameToPlayerId.TryGetValue(entityRef, out var knownPid))
                    return _byPlayerId.TryGetValue(knownPid, out var p) ? p : null;

                // 名前行で特定できていない ─ 名前の無い候補が 1 件に絞れたときだけ
                // その名前を割り当てる
                var candidates = _byPlayerId.Values
                    .Where(p => string.IsNullOrEmpty(p.Name) || p.Name == UnknownPlayerName)
                    .ToList();
                // Example: player 1 is named 'Me#1234' and player 2 has the placeholder; a
                // PLAYSTATE for 'Opponent' finds only player 2, names it 'Opponent' and remembers
                // the mapping for later tags.
                if (candidates.Count == 1) { candidates[0].Name = entityRef; _nameToPlayerId[entityRef] = candidates[0].PlayerId; return candidates[0]; }
                return null;
            }
            var m = BracketIdRx().Match(entityRef);
            if (!m.Success) return null;
            eid = int.Parse(m.Groups[1].Value);
        }

        return _entityToPlayerId.TryGetValue(eid, out var pid) && _byPlayerId.TryGetValue(pid, out var pl) ? pl : null;
    }

    private ParsedPlayer GetPlayer(int pid)
    {
        // Creates the entry on first use, so the result is never null.
        if (!_byPlayerId.TryGetValue(pid, out var p)) _byPlayerId[pid] = p = new ParsedPlayer { PlayerId = pid };
        return p;
    }

    /// <summary>
    /// Closes the buffered FULL_ENTITY. The controlling player must already exist, otherwise the
    /// entity is dropped.
    /// </summary>
    private void FlushFullEntity()
    {
        if (!_inFullEntity) return;
        _inFullEntity = false;
        if (_feController == 0) return;          // 持ち主不明なので載せない
        if (!_byPlayerId.TryGetValue(_feController, out var fp)) return;

        // The first hero with a card id is kept; later hero entities do not overwrite it.
        if (_feIsHero && string.IsNullOrEmpty(fp.HeroCardId) && !string.IsNullOrEmpty(_feCardId))
            fp.HeroCardId = _feCardId;

        if (_feInHand && !string.IsNullOrEmpty(_feCardId))
            fp.RevealedHand = true;        // 手札のカードの中身が見えている
    }

    /// <summary>
    /// Clears per-game state; _lastTime and the _fe buffer values are kept, and the buffer is
    /// closed by clearing _inFullEntity.
    /// </summary>
    private void StartGame()
    {
        _byPlayerId.Clear();
        _entityToPlayerId.Clear();
        _nameToPlayerId.Clear();
        _mode = GameMode.Unknown;
        _format = DeckFormat.Unknown;
        _turns = 0;
        _inGame = true;
        _inFullEntity = false;
        // 開始時刻もログ上の時刻で捕まえる（無ければ現在時刻）
        _startedAt = _lastTime != default ? _lastTime : DateTime.Now;
    }

    private void FlushGame()
    {
        // Does nothing unless a game is open, so a second flush of the same game has no effect.
        if (!_inGame) return;
        FlushFullEntity();
        _inGame = false;

        // Only PlayerIDs 1 and 2 count, ordered by id, so entries made for any other id are left
        // out.
        var players = _byPlayerId.Values.Where(p => p.PlayerId is 1 or 2).OrderBy(p => p.PlayerId).ToList();
        if (players.Count == 2 && players.Any(p => p.Outcome != MatchOutcome.Unknown))
            GameCompleted?.Invoke(new ParsedGame
            {
                Players = players,
                Turns = _turns,
                Mode = _mode,
                Format = _format,
                StartedAt = _startedAt,
                EndedAt = _lastTime != default ? _lastTime : DateTime.Now,
            });
    }
}
