using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Card database backed by a web API.
///
/// One anonymous GET per `hsclass` returns that class's card catalog as a flat JSON array.
/// The card's string id is taken from the `image` URL. The merged result is cached on disk
/// and used as a fallback when the fetch fails.
/// </summary>
public sealed partial class CardDatabase
{
    private const string Endpoint = "https://cards.example/realms/hearthstone/deckbuilder/api/cards/?hsclass={0}";

    private readonly Dictionary<string, Card> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Card> _byDbf = new();
    private readonly string _cacheFile;
    private readonly HttpClient _http;
    private readonly string _endpoint;

    /// <param name="origin">An http(s) origin the endpoint moves to, path and query kept; null keeps it.</param>
    public CardDatabase(HttpClient http, string cacheDir, string? origin = null)
    {
        _http = http;
        _cacheFile = Path.Combine(cacheDir, "bridatia-cards.json");
        _endpoint = string.IsNullOrEmpty(origin) ? Endpoint : origin.TrimEnd('/') + Endpoint[Endpoint.IndexOf('/', "https://".Length)..];
    }

    public IReadOnlyCollection<Card> AllCollectible => _byId.Values;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        List<CardDto>? dtos = null;
        try
        {
            dtos = await FetchAllAsync(ct);
            // Reached only after a successful fetch, so the cache only ever holds a non-empty
            // merged list; a failed write also falls into the cache-read branch below.
            await File.WriteAllTextAsync(_cacheFile, JsonSerializer.Serialize(dtos), ct);
        }
        catch
        {
            try
            {
                // Any failure, including cancellation or an empty API result, falls back to the
                // cache; with no readable cache dtos stays null and nothing loads.
                if (File.Exists(_cacheFile))
                    dtos = JsonSerializer.Deserialize<List<CardDto>>(await File.ReadAllTextAsync(_cacheFile, ct));
            }
            catch { /* no cache */ }
        }

        // Repeated loads add to the maps without clearing them, and an existing id is overwritten
        // by the later card.
        if (dtos is null) return;
        foreach (var card in dtos.Select(Map).Where(c => c is not null))
        {
            // Keyed by the string id from the image URL, compared case-insensitively, so two dbf
            // entries with the same image id keep only the last one.
            _byId[card!.Id] = card!;
            // An unparsable or missing id_dbf yields 0, and such cards are reachable only by
            // string id.
            if (card.NumericId != 0)
                _byDbf[card.NumericId] = card;
        }

        // Stays false when every entry was filtered out by Map, even if the fetch succeeded.
        IsLoaded = _byId.Count > 0;
    }

    private async Task<List<CardDto>> FetchAllAsync(CancellationToken ct)
    {
        // Parallel fan-out: one request per class pool in flight at once.
        var pools = await Task.WhenAll(ClassPools.Select(async cls =>
        {
            // Any one failed class request faults Task.WhenAll, so the whole fetch fails rather
            // than returning partial pools.
            var json = await _http.GetStringAsync(string.Format(_endpoint, cls), ct);
            return JsonSerializer.Deserialize<List<CardDto>>(json) ?? new List<CardDto>();
        }));

        // Merge + dedupe by id_dbf: the same card can show up under more than one class pool.
        var merged = new Dictionary<string, CardDto>(StringComparer.Ordinal);
        // Entries without an id_dbf are dropped here; for duplicates the first seen wins, in
        // ClassPools order, so "neutral" takes precedence.
        foreach (var dto in pools.SelectMany(p => p))
            if (dto.IdDbf is { Length: > 0 })
                merged.TryAdd(dto.IdDbf, dto);

        if (merged.Count == 0) throw new InvalidOperationException("Card API returned no cards.");
        return merged.Values.ToList();
    }

    private static Card? Map(CardDto d)
    {
        if (d.Collectible != true || d.Name is null)
            return null;

        var stringId = ExtractStringId(d.Image);
        if (string.IsNullOrEmpty(stringId))
            return null;

        // Parse failure leaves dbf at 0, which the loader treats as "no numeric id".
        int.TryParse(d.IdDbf, out var dbf);
        var rarity = ParseRarity(d);

        return new Card
        {
            Id = stringId,
            NumericId = dbf,
            Name = d.Name,
            ClassId = NormalizeClass(d.HsClassName),
            Rarity = rarity,
            Type = ParseType(d.TypeName),
            ManaCost = d.Cost ?? 0,
            SetId = d.ExpansionName ?? string.Empty,
            Collectible = true,
            CraftCost = (d.CraftingCost is > 0 ? d.CraftingCost.Value : CraftCostFor(rarity).Normal, CraftCostFor(rarity).Golden),
            DisenchantValue = DisenchantFor(rarity),
            CropUrl = string.IsNullOrEmpty(d.ImageCrop) ? null : d.ImageCrop,
        };
    }

    /// <summary>Pulls the card id out of the image URL's "/cards/final/{id}/" segment.</summary>
    private static string? ExtractStringId(string? imageUrl)
    {
        if (imageUrl is null) return null;
        var m = ImageCardIdRx().Match(imageUrl);
        return m.Success ? m.Groups[1].Value : null;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"/cards/final/([^/]+)/")]
    private static partial System.Text.RegularExpressions.Regex ImageCardIdRx();

    private static string NormalizeClass(string? name)
    {
        // Letters only, lowercased: "Demon Hunter" becomes "demonhunter", which differs from the
        // hyphenated pool names in ClassPools.
        if (string.IsNullOrWhiteSpace(name) || name == "Invalid") return "neutral";
        return string.Concat(name.Where(char.IsLetter)).ToLowerInvariant();
    }

    private static CardRarity ParseRarity(CardDto d)
    {
        // is_free overrides rarity_name.
        if (d.IsFree == true) return CardRarity.Free;
        return d.RarityName switch
        {
            "Free" => CardRarity.Free,
            "Common" => CardRarity.Common,
            "Rare" => CardRarity.Rare,
            "Epic" => CardRarity.Epic,
            "Legendary" => CardRarity.Legendary,
            _ => CardRarity.Unknown,
        };
    }

    private static CardType ParseType(string? t) => t switch
    {
        "Minion" => CardType.Minion,
        "Spell" => CardType.Spell,
        "Weapon" => CardType.Weapon,
        "Hero" => CardType.Hero,
        "Location" => CardType.Location,
        _ => CardType.Unknown,
    };

    /// <summary>(Normal, Golden) crafting cost in dust per rarity.</summary>
    private static (int Normal, int Golden) CraftCostFor(CardRarity r) => r switch
    {
        CardRarity.Common => (40, 400),
        CardRarity.Rare => (100, 800),
        CardRarity.Epic => (400, 1600),
        CardRarity.Legendary => (1600, 3200),
        _ => (0, 0),
    };

    /// <summary>(Normal, Golden) disenchant value in dust per rarity.</summary>
    private static (int Normal, int Golden) DisenchantFor(CardRarity r) => r switch
    {
        CardRarity.Common => (5, 50),
        CardRarity.Rare => (20, 100),
        CardRarity.Epic => (100, 400),
        CardRarity.Legendary => (400, 1600),
        _ => (0, 0),
    };

    /// <summary>Ordered class fan-out for the loader; mirrors every class any deck can pick.</summary>
    private static readonly string[] ClassPools =
    {
        "neutral", "death-knight", "demon-hunter", "druid", "hunter", "mage",
        "paladin", "priest", "rogue", "shaman", "warlock", "warrior",
    };

    // JSON DTO shape: a exact match for the API's flat object.
    private sealed class CardDto
    {
        [JsonPropertyName("id_dbf")] public string? IdDbf { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("cost")] public int? Cost { get; set; }
        [JsonPropertyName("rarity_name")] public string? RarityName { get; set; }
        [JsonPropertyName("hsclass_name")] public string? HsClassName { get; set; }
        [JsonPropertyName("type_name")] public string? TypeName { get; set; }
        [JsonPropertyName("expansion_name")] public string? ExpansionName { get; set; }
        [JsonPropertyName("is_free")] public bool? IsFree { get; set; }
        [JsonPropertyName("crafting_cost")] public int? CraftingCost { get; set; }
        [JsonPropertyName("image")] public string? Image { get; set; }
        [JsonPropertyName("image_crop")] public string? ImageCrop { get; set; }
        [JsonPropertyName("collectible")] public bool? Collectible { get; set; }
    }

    public bool IsLoaded { get; private set; }
    /// <summary>
    /// Lookup ignores case, matching the dictionary comparer.
    /// </summary>
    public Card? Resolve(string? cardId) => cardId is null ? null : _byId.GetValueOrDefault(cardId);

    /// <summary>Resolve by numeric dbfId.</summary>
    public Card? ResolveByDbf(int dbfId) => _byDbf.TryGetValue(dbfId, out var c) ? c : null;
}
