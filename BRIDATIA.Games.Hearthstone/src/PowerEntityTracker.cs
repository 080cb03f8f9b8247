/*
 * Parses GameState lines of Power.log one at a time through Consume and keeps a per-game map of
 * entities with their card id, controller and zone, raising events as these change. Consume strips
 * the GameState prefix and dispatches on the line shape. Player lines fill the name and
 * entity-to-player maps. A FULL_ENTITY line opens a pending entity whose following inner tag lines
 * are applied before it is flushed, and SHOW_ENTITY and TAG_CHANGE lines update entities found
 * through ResolveEntity. The local player id, the mulligan flag and the pending entity are state
 * shared by these paths, and all of it is dropped on CREATE_GAME.
 */
using System.Text.RegularExpressions;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Power.log の GameState 行をストリーミングで食わせて、エンティティの
/// 最新状態（カードID・所属・ゾーン）を保持するトラッカー。
///
/// 自分のプレイヤーIDは、'#' 付きの名前行か、マリガン中に手札へ
/// 入ったカードの持ち主から確定する。
///
/// ゲームをまたいでエンティティ id は再利用されるので、CREATE_GAME で
/// 全エンティティを捨てる。
/// </summary>
public sealed partial class PowerEntityTracker
{
    /// <summary>
    /// True from CREATE_GAME until a STATE=COMPLETE tag change; while false, Consume ignores every
    /// line except CREATE_GAME.
    /// </summary>
    public bool InGame => _inGame;

    /// <summary>PlayerID（1または2）。不明なら 0。</summary>
    public int LocalPlayerId => _localPlayerId;

    /// <summary>
    /// This is the live dictionary, so its contents change as Consume runs and are cleared on the
    /// next CREATE_GAME.
    /// </summary>
    public IReadOnlyDictionary<int, HsEntity> Entities => _entities;

    /// <summary>
    /// ゲーム開始（CREATE_GAME）／終了（STATE=COMPLETE）。
    /// </summary>
    public event Action? GameStarted, GameEnded;

    /// <summary>エンティティがゾーンへ到着／退出した（変化のあったものだけ）。</summary>
    public event Action<EntityMoved>? Moved;

    /// <summary>
    /// Raised with the raw value on each TURN tag change that parses as an integer, whatever entity
    /// it belongs to and whether or not the number went up.
    /// </summary>
    public event Action<int>? TurnChanged;

    [GeneratedRegex(@"GameState\.(?:DebugPrintPower|DebugPrintGame)\(\)\s*-\s*(.*)$")]
    private static partial Regex GameStateRx();

    [GeneratedRegex(@"^PlayerID=(\d+), PlayerName=(.+)$")]
    private static partial Regex PlayerNameRx();

    /// <summary>
    /// Group 2 holds the id of a 'Creating ID=12' line, group 3 the id inside an 'Updating [...]'
    /// reference, and group 4 the card id, which may be empty.
    /// </summary>
    [GeneratedRegex(@"^FULL_ENTITY - (Creating ID=(\d+)|Updating \[.*?id=(\d+).*?\]) CardID=(\S*)")]
    private static partial Regex FullEntityRx();

    [GeneratedRegex(@"^SHOW_ENTITY - Updating (?:Entity=)?(.+?) CardID=(\S+)")]
    private static partial Regex ShowEntityRx();

    [GeneratedRegex(@"^TAG_CHANGE Entity=(.+?) tag=([A-Z_0-9]+) value=(\S+)")]
    private static partial Regex TagChangeRx();

    [GeneratedRegex(@"^tag=([A-Z_0-9]+) value=(\S+)")]
    private static partial Regex InnerTagRx();

    [GeneratedRegex(@"id=(\d+)")]
    private static partial Regex BracketIdRx();

    [GeneratedRegex(@"player=(\d+)")]
    private static partial Regex BracketPlayerRx();

    /// <summary>
    /// The lazy match ends at a space or ']', so 'cardId= player=1' gives an empty group, which
    /// ResolveEntity ignores.
    /// </summary>
    [GeneratedRegex(@"cardId=(\S*?)[ \]]")]
    private static partial Regex BracketCardIdRx();

    [GeneratedRegex(@"Player EntityID=(\d+) PlayerID=(\d+)")]
    private static partial Regex PlayerLineRx();

    private readonly Dictionary<int, HsEntity> _entities = new();
    private readonly Dictionary<int, int> _playerEntityToPlayerId = new(); // entityId → playerId(1|2)
    private readonly Dictionary<string, int> _playerNameToPlayerId = new(StringComparer.Ordinal); // name → playerId

    private int _localPlayerId;
    /// <summary>
    /// Marks that _localPlayerId came from a '#' name line, so a later '#' name with a different id
    /// can undo it; an id taken from a mulligan card is not undone this way.
    /// </summary>
    private bool _localFromName;
    /// <summary>
    /// Cleared only by MULLIGAN_STATE=DONE for the player that resolves to the local id; while set,
    /// a hand card seen with a card id can name the local player.
    /// </summary>
    private bool _inMulligan = true;
    private bool _inGame;

    // FULL_ENTITY の後には内部tagの行が続く。1 件ずつ即レポートすると
    // ゾーン等が揃う前の中間状態まで届くので、内部tagを見届けてから
    // （次の GameState 行で）レポートする。
    private HsEntity? _pendingEntity;
    /// <summary>
    /// True when the pending entity came from a 'Creating' line; only such entities are reported by
    /// FlushPending.
    /// </summary>
    private bool _pendingIsNew;

    /// <summary>次のゲーム用に全状態を捨てる（新世代）。</summary>
    private void Reset()
    {
        _entities.Clear();
        _playerEntityToPlayerId.Clear();
        _playerNameToPlayerId.Clear();
        _localPlayerId = 0;
        _localFromName = false;
        _inMulligan = true;
        _pendingEntity = null;
        _inGame = false;
    }

    /// <summary>
    /// Feed raw lines in log order. The pending FULL_ENTITY is flushed by the next FULL_ENTITY,
    /// SHOW_ENTITY or TAG_CHANGE line, or by any other GameState line that is not an inner tag.
    /// </summary>
    public void Consume(string rawLine)
    {
        var g = GameStateRx().Match(rawLine);
        if (!g.Success) return;
        var line = g.Groups[1].Value.Trim();

        if (line.StartsWith("CREATE_GAME"))
        {
            // Reset drops any pending entity without reporting it, and the new game starts with
            // mulligan detection active.
            Reset();
            _inGame = true;
            GameStarted?.Invoke();
            return;
        }
        if (!_inGame) return;

        if (PlayerNameRx().Match(line) is { Success: true } pn)
        {
            // Kept so that TAG_CHANGE lines naming a player (MULLIGAN_STATE) resolve to its id.
            _playerNameToPlayerId[pn.Groups[2].Value] = int.Parse(pn.Groups[1].Value);
            // '#' 付きのタグ名が見えるのは本人の名前だけ。
            if (pn.Groups[2].Value.Contains('#'))
            {
                var pid = int.Parse(pn.Groups[1].Value);
                // The first '#' name fixes the local id; a later '#' name with another id sets it
                // back to 0, so the mulligan checks in FlushPending and SHOW_ENTITY can decide
                // instead.
                if (_localPlayerId == 0)
                {
                    _localPlayerId = pid;
                    _localFromName = true;
                }
                else if (_localFromName && _localPlayerId != pid)
                {
                    // 名前から確定した後に別の名前行が来た ＝ 確定が違っていた。
                    _localPlayerId = 0;
                    _localFromName = false;
                }
            }
            return;
        }
        if (PlayerLineRx().Match(line) is { Success: true } pl)
        {
            // For example, 'Player EntityID=2 PlayerID=1' stores 2 → 1, which ResolvePlayerId
            // uses.
            _playerEntityToPlayerId[int.Parse(pl.Groups[1].Value)] = int.Parse(pl.Groups[2].Value);
            return;
        }

        if (FullEntityRx().Match(line) is { Success: true } fe)
        {
            FlushPending();
            // 'Creating ID=12 CardID=X' takes 12 from group 2; in an 'Updating [... id=12 ...]'
            // line group 2 is unmatched, so group 3 is used.
            var id = int.Parse(fe.Groups[2].Success ? fe.Groups[2].Value : fe.Groups[3].Value);
            var created = fe.Groups[1].Value.StartsWith("Creating");
            var card = fe.Groups[4].Value;

            if (!_entities.TryGetValue(id, out var ent)) _entities[id] = ent = new HsEntity { Id = id };
            // An empty CardID leaves any card id already known in place.
            if (card.Length > 0) ent.CardId = card;

            // The entity is reported only after its inner tag lines have been applied, when
            // FlushPending runs.
            _pendingEntity = ent;
            _pendingIsNew = created;
            return;
        }

        if (ShowEntityRx().Match(line) is { Success: true } se)
        {
            FlushPending();
            if (ResolveEntity(se.Groups[1].Value) is { } ent)
            {
                // True only when the entity had no card id before, so showing an already known
                // card raises no event.
                var revealed = string.IsNullOrEmpty(ent.CardId);
                ent.CardId = se.Groups[2].Value;
                // During the mulligan, a shown card in a hand with a known controller names the
                // local player, unless a '#' name has already done so.
                if (_inMulligan && _localPlayerId == 0
                    && ent.Zone == HsZone.Hand && ent.Controller != 0)
                    _localPlayerId = ent.Controller;

                // カードIDが新たに判明した。ゾーンは変わらないが、
                // EntityMoved を使い回して下流に「判明した」シグナルを流す。
                if (revealed) Moved?.Invoke(new EntityMoved(ent, ent.Zone, ent.Zone));
            }
            return;
        }

        if (TagChangeRx().Match(line) is { Success: true } tc)
        {
            FlushPending();
            HandleTagChange(tc.Groups[1].Value, tc.Groups[2].Value, tc.Groups[3].Value);
            return;
        }

        // 直前の FULL_ENTITY に続く内部tag（pending中のみ）
        if (_pendingEntity is not null)
        {
            // Only 'tag=… value=…' lines belong to the pending entity; any other line ends it.
            if (InnerTagRx().Match(line) is { Success: true } inner)
            {
                ApplyPendingTag(inner.Groups[1].Value, inner.Groups[2].Value);
                return;
            }
            FlushPending();
        }
    }

    private void ApplyPendingTag(string tagName, string value)
    {
        // Only ZONE and CONTROLLER are kept. For an 'Updating' entity these change the zone
        // without any Moved event.
        var ent = _pendingEntity!;
        switch (tagName)
        {
            case "ZONE":
                ent.Zone = ParseZone(value);
                break;
            case "CONTROLLER":
                if (int.TryParse(value, out var ctrl)) ent.Controller = ctrl;
                break;
        }
    }

    private void FlushPending()
    {
        if (_pendingEntity is not { } ent) return;
        // Cleared before reporting, so each pending entity is flushed at most once.
        _pendingEntity = null;

        if (_pendingIsNew)
        {
            // マリガン中に作られたものと、デッキに置かれたものは
            // ゲーム中に生成されたカードとして扱わない。
            if (!_inMulligan && ent.Zone != HsZone.Deck) ent.Created = true;

            // マリガン中に手札へ入った、中身の見えるカードの持ち主を自分とみなす。
            if (_inMulligan && ent.Zone == HsZone.Hand
                && !string.IsNullOrEmpty(ent.CardId) && _localPlayerId == 0)
                _localPlayerId = ent.Controller;

            Moved?.Invoke(new EntityMoved(ent, HsZone.Unknown, ent.Zone));
        }
    }

    private void HandleTagChange(string entityRef, string tagName, string value)
    {
        switch (tagName)
        {
            case "ZONE":
            {
                var ent = ResolveEntity(entityRef);
                if (ent is null) break;
                var from = ent.Zone;
                var to = ParseZone(value);
                // A ZONE tag that repeats the current zone raises no event.
                if (from == to) break;
                ent.Zone = to;
                Moved?.Invoke(new EntityMoved(ent, from, to));
                break;
            }
            case "CONTROLLER":
                // Resolving a numeric or bracketed reference also adds the entity to Entities if
                // it was not there yet.
                if (ResolveEntity(entityRef) is { } target && int.TryParse(value, out var c))
                    target.Controller = c;
                break;
            case "TURN":
                if (int.TryParse(value, out var t)) TurnChanged?.Invoke(t);
                break;
            case "MULLIGAN_STATE":
                // The player may be named, numbered or bracketed. While _localPlayerId is still 0, a
                // DONE from a player that resolves to 0 also ends the mulligan.
                if (value == "DONE" && ResolvePlayerId(entityRef) == _localPlayerId)
                    _inMulligan = false;
                break;
            case "STATE" when value == "COMPLETE":
                // ゲーム終了。次の CREATE_GAME を待たない。
                _inGame = false;
                GameEnded?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Accepts a bare number or a bracketed reference that contains id=N; any other text, such as a
    /// player name, gives null. An unknown id is added as an empty entity, so a tag change can
    /// create an entity before its FULL_ENTITY line.
    /// </summary>
    private HsEntity? ResolveEntity(string entityRef)
    {
        entityRef = entityRef.Trim();
        int id;
        if (!int.TryParse(entityRef, out id))
        {
            if (!entityRef.StartsWith('['))
                return null;
            if (BracketIdRx().Match(entityRef) is not { Success: true } m)
                return null;
            id = int.Parse(m.Groups[1].Value);
        }

        if (!_entities.TryGetValue(id, out var ent)) _entities[id] = ent = new HsEntity { Id = id };

        // "[... id=29 ... player=1]" 形式の参照からは、まだ分からない
        // 持ち主とカードIDを補う。
        if (entityRef.StartsWith('['))
        {
            // Controller and card id are filled only while still unknown, so values already set by
            // FULL_ENTITY or CONTROLLER lines take precedence.
            if (ent.Controller == 0 && BracketPlayerRx().Match(entityRef) is { Success: true } bp)
                ent.Controller = int.Parse(bp.Groups[1].Value);
            if (string.IsNullOrEmpty(ent.CardId)
                && BracketCardIdRx().Match(entityRef) is { Success: true } bc
                && bc.Groups[1].Value.Length > 0)
                ent.CardId = bc.Groups[1].Value;
        }
        return ent;
    }

    /// <summary>
    /// Order of lookup: an entity listed by a 'Player EntityID' line gives its PlayerID; a
    /// reference that is not an entity is looked up by player name; otherwise the entity's
    /// controller is used. 0 means unknown.
    /// </summary>
    private int ResolvePlayerId(string entityRef)
    {
        var ent = ResolveEntity(entityRef);
        if (ent is not null &&
            _playerEntityToPlayerId.TryGetValue(ent.Id, out var pid))
            return pid;
        // A player named in the reference, e.g. "Me#1234".
        if (ent is null && _playerNameToPlayerId.TryGetValue(entityRef.Trim(), out var named))
            return named;
        return ent?.Controller ?? 0;
    }

    /// <summary>
    /// Any other zone name, including an empty one, maps to Unknown.
    /// </summary>
    private static HsZone ParseZone(string value) => value switch
    {
        "DECK" => HsZone.Deck,
        "HAND" => HsZone.Hand,
        "PLAY" => HsZone.Play,
        "GRAVEYARD" => HsZone.Graveyard,
        "SECRET" => HsZone.Secret,
        "SETASIDE" => HsZone.SetAside,
        "REMOVEDFROMGAME" => HsZone.RemovedFromGame,
        _ => HsZone.Unknown,
    };
}
