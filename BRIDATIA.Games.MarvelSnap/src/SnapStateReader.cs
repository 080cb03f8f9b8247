using System.Text.Json;
using System.Text.Json.Nodes;
using BRIDATIA.Core.Models;
using BRIDATIA.Core.Sync;

namespace BRIDATIA.Games.MarvelSnap;

/// <summary>
/// Reads the client's state files into a <see cref="SyncSnapshot"/>: cards and decks
/// from the collection file, the profile, and the last finished match from the game file.
///
/// The files hold the whole object graph, so the same definition can occur many times:
/// SnapDoc indexes $id nodes and resolves $ref point-backs, and every reader here works
/// in terms of resolved elements. An absent field is skipped, never filled with a value.
/// </summary>
public static class SnapStateReader
{
    public const string ReaderName = "snap-state-files";
    public const string ReaderVersion = "0.2.0";

    public const int Schema = 2;

    public static SyncSnapshot? Read(string stateDir)
    {
        var collections = new List<SyncCollection>();
        // Only the collection file can lower this value. Example: collection written at 10:02 and
        // read at 10:05 gives SavedAt 10:02. The profile and game file times are never considered.
        var saved = DateTimeOffset.UtcNow;

        var collectionPath = Path.Combine(stateDir, SnapLocator.CollectionFile);
        if (File.Exists(collectionPath))
        {
            // The timestamp is taken before loading, so it counts even when the file then fails to
            // parse.
            saved = Earliest(saved, File.GetLastWriteTimeUtc(collectionPath));
            using var doc = SnapDoc.Load(collectionPath);
            if (doc != null)
            {
                var cards = ReadCards(doc);
                // An empty list adds no collection, so it reads the same as a missing file.
                if (cards.Count > 0)
                    collections.Add(new SyncCollection("cards", cards));
                var decks = ReadDecks(doc);
                if (decks.Count > 0)
                    collections.Add(new SyncCollection("decks", decks));
            }
        }

        var profilePath = Path.Combine(stateDir, SnapLocator.ProfileFile);
        if (File.Exists(profilePath))
        {
            using var doc = SnapDoc.Load(profilePath);
            if (doc != null)
            {
                var profile = ReadProfile(doc);
                if (profile != null)
                    collections.Add(new SyncCollection("profile", [profile]));
            }
        }

        var gamePath = Path.Combine(stateDir, SnapLocator.GameFile);
        if (File.Exists(gamePath))
        {
            using var doc = SnapDoc.Load(gamePath);
            if (doc != null && ReadFinishedMatch(doc) is { } match)
                collections.Add(new SyncCollection("matches", [match]));
        }

        // With nothing read from any file, there is no snapshot at all rather than an empty one.
        return collections.Count == 0 ? null : new SyncSnapshot
        {
            Game = GameId.MarvelSnap,
            ReaderName = ReaderName,
            ReaderVersion = ReaderVersion,
            Schema = Schema,
            Flavor = Path.GetFileName(stateDir),
            SavedAt = saved,
            Collections = collections,
        };
    }

    // ------------------------------------------------------------------ helpers

    private static DateTimeOffset Earliest(DateTimeOffset current, DateTime fileUtc)
    {
        // GetLastWriteTimeUtc returns a Utc-kind value. A Utc DateTime only accepts a zero offset
        // here, and any other offset would throw.
        var candidate = new DateTimeOffset(fileUtc, TimeSpan.Zero);
        return candidate < current ? candidate : current;
    }

    /// <summary>The ServerState object, or the file's root when there is none.</summary>
    private static bool TryServerState(SnapDoc doc, out JsonElement server)
    {
        // With no ServerState, the root is used. This only fails when the root is not an object.
        if (doc.TryGet(doc.Root, "ServerState", out server)) return true;
        server = doc.Root;
        return server.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// One record per card definition, in file order, copies in file order.
    /// ServerState.Cards is one record per instance, grouped by CardDefId.
    /// </summary>
    private static List<SyncRecord> ReadCards(SnapDoc doc)
    {
        var records = new List<SyncRecord>();
        if (!TryServerState(doc, out var server)) return records;
        if (!doc.TryGet(server, "Cards", out var cards)) return records;

        // CardDefId -> copies in file order.
        var copies = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        foreach (var card in doc.Items(cards))
        {
            var defId = doc.Str(card, "CardDefId");
            // Instances without a CardDefId are dropped, not grouped under an empty key.
            if (string.IsNullOrEmpty(defId)) continue;

            var copy = new JsonObject();
            // The varieties are kept when present; an empty value leaves the key absent.
            Put(copy, "variant", doc.Str(card, "ArtVariantDefId"));
            Put(copy, "surface", doc.Str(card, "SurfaceEffectDefId"));
            Put(copy, "reveal", doc.Str(card, "CardRevealEffectDefId"));
            Put(copy, "obtainedAt", doc.Str(card, "TimeCreated"));
            // A false Split is still written; only a missing or non-boolean Split is left out.
            if (doc.Bool(card, "Split") is { } split) copy["split"] = split;

            if (!copies.TryGetValue(defId, out var list)) copies[defId] = list = [];
            list.Add(copy);
        }

        // Booster counts come from ServerState.CardDefStats: either an object keyed by
        // CardDefId (possibly nested under "Stats"), or a list of records with a CardDefId.
        var boosters = new Dictionary<string, long>(StringComparer.Ordinal);
        if (doc.TryGet(server, "CardDefStats", out var stats))
        {
            var root = doc.Deref(stats);
            // A nested Stats replaces root only for the keyed form. The list form below still
            // reads the outer element.
            if (doc.TryGet(root, "Stats", out var nested)) root = nested;
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in root.EnumerateObject())
                {
                    // Keys starting with '$', such as "$id", are graph bookkeeping rather than
                    // card ids.
                    if (!prop.Name.StartsWith('$'))
                    {
                        var stat = doc.Deref(prop.Value);
                        if (doc.Int(stat, "Boosters") is { } b)
                            boosters[prop.Name] = b;
                    }
                }
            }
            // Both shapes are tried. For an id found in both, the list's count overwrites the
            // keyed one.
            foreach (var stat in doc.Items(stats))
            {
                if (doc.Str(stat, "CardDefId") is not { } id) continue;
                if (doc.Int(stat, "Boosters") is { } count) boosters[id] = count;
            }
        }

        foreach (var (defId, instances) in copies)
        {
            var payload = new JsonObject
            {
                ["copies"] = new JsonArray([.. instances])
            };
            // A count of zero is written. Stats for definitions with no owned copy are dropped.
            if (boosters.TryGetValue(defId, out var boosterCount)) payload["boosters"] = boosterCount;
            records.Add(SyncRecord.Create(defId, payload));
        }
        return records;
    }

    /// <summary>
    /// One record per deck in ServerState.Decks: its card definition ids in file order
    /// and its name when set.
    /// </summary>
    private static List<SyncRecord> ReadDecks(SnapDoc doc)
    {
        var records = new List<SyncRecord>();
        if (!TryServerState(doc, out var server)) return records;
        if (!doc.TryGet(server, "Decks", out var decks)) return records;

        foreach (var deck in doc.Items(decks))
        {
            var deckId = doc.Str(deck, "Id");
            // A deck without an Id is skipped. Repeated ids each produce their own record.
            if (string.IsNullOrEmpty(deckId)) continue;

            var cardIds = new JsonArray();
            if (doc.TryGet(deck, "Cards", out var cards))
            {
                foreach (var card in doc.Items(cards))
                    if (doc.Str(card, "CardDefId") is { } defId) cardIds.Add(defId);
            }

            var payload = new JsonObject { ["cards"] = cardIds };
            Put(payload, "deckName", doc.Str(deck, "Name"));
            records.Add(SyncRecord.Create(deckId, payload));
        }
        return records;
    }

    /// <summary>
    /// Account level and name, collection level, current season level and rank, as one
    /// record.
    /// </summary>
    private static SyncRecord? ReadProfile(SnapDoc doc)
    {
        if (!TryServerState(doc, out var server)) return null;
        var payload = new JsonObject();

        if (doc.TryGet(server, "Account", out var account))
        {
            if (doc.Int(account, "Level") is { } l) payload["accountLevel"] = l;
            Put(payload, "playerName", doc.Str(account, "Name"));
        }

        foreach (var key in new[] { "CollectionLevel", "CurrentSeasonLevel" })
        {
            if (doc.Int(server, key) is { } l)
                payload[char.ToLowerInvariant(key[0]) + key[1..]] = l;
        }
        if (doc.TryGet(server, "Rank", out var rank))
        {
            if (doc.Int(rank, "Rank") is { } r) payload["rank"] = r;
            if (doc.Int(rank, "Points") is { } p) payload["rankPoints"] = p;
        }

        // lastSeen is the read time in Unix seconds, not any time recorded in the file.
        return payload.Count == 0
            ? null
            : SyncRecord.Create("profile", payload, lastSeen: DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// The last finished match, as one record, or null while no winner is recorded.
    ///
    /// The match is RemoteGame.GameState when present, otherwise the root itself.
    /// - Winner: its AccountId, or Account.Id.
    /// - Players: each player's AccountId (or Account.Id) and the distinct CardDefIds
    ///   under Deck.Cards. When exactly one of two players carries deck cards, those are
    ///   the local player's cards and the other player is the opponent, whose revealed
    ///   location cards are read.
    /// - TotalTurns, TurnInfo.Turn, CubeValue and the Locations' LocationDefIds.
    /// </summary>
    private static SyncRecord? ReadFinishedMatch(SnapDoc doc)
    {
        var root = doc.Root;
        if (!doc.TryGet(root, "RemoteGame", out var game)) game = root;
        if (!doc.TryGet(game, "GameState", out var state)) state = game;
        if (state.ValueKind != JsonValueKind.Object) return null;

        var id = doc.Str(state, "Id");
        if (string.IsNullOrEmpty(id)) return null;
        // A missing or null Winner means the match is unfinished, so no record is made.
        if (!doc.TryGet(state, "Winner", out var winnerObj)) return null;

        var payload = new JsonObject();

        var winner = doc.Str(winnerObj, "AccountId");
        if (winner == null && doc.TryGet(winnerObj, "Account", out var winnerAcct))
            winner = doc.Str(winnerAcct, "Id");
        Put(payload, "winnerAccountId", winner);

        string? opponentAccount = null;
        var myCards = new List<string>();
        if (doc.TryGet(state, "Players", out var players))
        {
            var ids = new JsonArray();
            var decks = new List<(string? Account, List<string> Cards)>();
            foreach (var player in doc.Items(players))
            {
                var account = doc.Str(player, "AccountId");
                if (account == null && doc.TryGet(player, "Account", out var acct))
                    account = doc.Str(acct, "Id");
                if (account != null) ids.Add(account);

                var cards = new List<string>();
                if (doc.TryGet(player, "Deck", out var deck) &&
                    doc.TryGet(deck, "Cards", out var cardList))
                {
                    foreach (var card in doc.Items(cardList))
                        if (doc.Str(card, "CardDefId") is { } defId && !cards.Contains(defId))
                            cards.Add(defId);
                }
                decks.Add((account, cards));
            }
            if (ids.Count > 0) payload["players"] = ids;

            var nonEmpty = decks.Where(d => d.Cards.Count > 0).ToList();
            // Sides are assigned only with exactly two players and exactly one carrying deck
            // cards. Any other shape gives neither myCards nor opponentCards.
            if (decks.Count == 2 && nonEmpty.Count == 1)
            {
                myCards = nonEmpty[0].Cards;
                // If the cardless player has no account id, opponentAccount stays null and
                // opponentCards is left out.
                opponentAccount = decks.First(d => d.Cards.Count == 0).Account;
            }
        }

        if (myCards.Count > 0)
            payload["myCards"] = new JsonArray([.. myCards.Take(12).Select(c => (JsonNode)c)]);
        if (opponentAccount != null)
            payload["opponentCards"] = ReadRevealed(doc, state, opponentAccount);

        if (doc.Int(state, "TotalTurns") is { } tt) payload["totalTurns"] = tt;
        if (doc.TryGet(state, "TurnInfo", out var turnInfo) &&
            doc.Int(turnInfo, "Turn") is { } turns) payload["turns"] = turns;
        if (doc.Int(state, "CubeValue") is { } cv) payload["cubes"] = cv;
        if (doc.TryGet(state, "Locations", out var locations))
        {
            var locs = new JsonArray();
            foreach (var loc in doc.Items(locations))
            {
                if (doc.Str(loc, "LocationDefId") is { } locId) locs.Add(locId);
            }
            if (locs.Count > 0) payload["locations"] = locs;
        }

        // An Id alone makes no record. If the Winner object has no account id and nothing else was
        // read, the result is null.
        return payload.Count == 0 ? null : SyncRecord.Create(id, payload);
    }

    /// <summary>
    /// The distinct card definitions at the match's locations that belong to
    /// <paramref name="ownerAccount"/>, at most twelve, in file order.
    /// </summary>
    private static JsonArray ReadRevealed(SnapDoc doc, JsonElement game, string ownerAccount)
    {
        var seen = new List<string>();
        if (doc.TryGet(game, "Locations", out var locations))
        {
            foreach (var location in doc.Items(locations))
            {
                // All three keys are read on every location. Cards found under more than one key
                // are kept once, through seen.
                foreach (var key in new[] { "Cards", "PlayerCards", "CardsAtLocation" })
                {
                    if (!doc.TryGet(location, key, out var cards)) continue;
                    foreach (var card in doc.Items(cards))
                        CollectIfOwned(doc, card, ownerAccount, seen);
                }
            }
        }
        // The cap applies after collecting. An opponent with nothing revealed still gets an empty
        // array.
        return new JsonArray([.. seen.Take(12).Select(c => (JsonNode)c)]);
    }

    /// <summary>
    /// Adds a location card's definition when it belongs to <paramref name="ownerAccount"/>,
    /// checking <c>OwnerAccountId</c>, then <c>Owner.AccountId</c>, <c>Owner.Account.Id</c>
    /// and <c>Owner.Id</c>.
    /// </summary>
    private static void CollectIfOwned(SnapDoc doc, JsonElement card, string ownerAccount, List<string> seen)
    {
        var defId = doc.Str(card, "CardDefId");
        // The duplicate check comes first, so an already-seen definition skips the owner lookup.
        if (string.IsNullOrEmpty(defId) || seen.Contains(defId)) return;

        var owner = doc.Str(card, "OwnerAccountId");
        if (owner == null && doc.TryGet(card, "Owner", out var ownerObj))
        {
            owner = doc.Str(ownerObj, "AccountId");
            if (owner == null && doc.TryGet(ownerObj, "Account", out var account))
                owner = doc.Str(account, "Id");
            // Owner.Id is used only when neither AccountId form is present.
            if (owner == null) owner = doc.Str(ownerObj, "Id");
        }
        // Ordinal comparison. A card whose owner cannot be found never matches, because
        // ownerAccount is never null here.
        if (owner == ownerAccount) seen.Add(defId);
    }

    private static void Put(JsonObject obj, string key, string? value)
    {
        // An empty string is treated like null, so the key is left absent.
        if (!string.IsNullOrEmpty(value)) obj[key] = value;
    }
}
