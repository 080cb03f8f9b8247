/*
 * Fetches news articles from the configured news endpoint and turns them into NewsItem records.
 * GetAsync builds the query with a clamped limit and, when a game is given, a game slug. It reads
 * the JSON array into ArticleDto objects using web serializer defaults, then fills fallback values
 * for any fields that are missing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// News feed backed by the content service.
/// </summary>
public sealed class ContentNewsFeedClient : INewsFeedClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Core game id -> game slug in the content feed.
    private static readonly Dictionary<GameId, string> ContentSlugs = new()
    {
        [GameId.MtgArena] = "magic-arena",
        [GameId.PokemonTcg] = "pokemon-tcg",
        [GameId.WowForever] = "world-of-warcraft-forever",
    };

    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public ContentNewsFeedClient(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<IReadOnlyList<NewsItem>> GetAsync(GameId? game, int take = 20,
        CancellationToken ct = default)
    {
        // The requested count is clamped to 1..50, so take=0 sends limit=1 and take=200 sends
        // limit=50.
        var url = $"{_options.NewsApiUrl}?limit={Math.Clamp(take, 1, 50)}";
        if (game is { } g)
        {
            url += "&game=" + Uri.EscapeDataString(SlugFor(g));
        }

        // A JSON null body becomes an empty list; a non-success status makes GetFromJsonAsync
        // throw instead.
        var list = await _http.GetFromJsonAsync<List<ArticleDto>>(url, Json, ct) ?? [];
        return list.Select(a => new NewsItem
        {
            Id = a.Id.ToString(),
            Game = game ?? new GameId("all"),
            Title = a.Title ?? "",
            Summary = a.Excerpt ?? "",
            Author = a.Author ?? "Brightleaf Studio",
            Category = "News",
            ImageUrl = string.IsNullOrEmpty(a.Image) ? null : a.Image,
            Url = a.Url ?? "https://companion-site.example",
            PublishedAt = a.PublishedAt,
        }).ToList();
    }

    /// <summary>
    /// Games missing from the slug table fall back to their raw Value as the slug.
    /// </summary>
    private static string SlugFor(GameId game) =>
        ContentSlugs.TryGetValue(game, out var slug) ? slug : game.Value;

    private sealed class ArticleDto
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("image")] public string? Image { get; set; }
        [JsonPropertyName("excerpt")] public string? Excerpt { get; set; }
        [JsonPropertyName("author")] public string? Author { get; set; }
        /// <summary>
        /// Not nullable, so an article without published_at keeps the default DateTimeOffset.
        /// </summary>
        [JsonPropertyName("published_at")] public DateTimeOffset PublishedAt { get; set; }
    }
}
