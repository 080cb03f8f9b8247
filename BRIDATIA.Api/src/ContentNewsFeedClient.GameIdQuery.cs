/*
 * Fetches news articles from the configured news URL with an HTTP GET, optionally filtered by
 * game, deserializes the JSON array into a private DTO and maps each entry to a NewsItem, filling
 * in defaults for missing fields.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Fetches news articles from the configured news API.
/// </summary>
public sealed class ContentNewsFeedClient : INewsFeedClient
{
    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    /// <summary>
    /// Web defaults make property matching case-insensitive; snake_case names like published_at
    /// still rely on the explicit attributes below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ContentNewsFeedClient(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<IReadOnlyList<NewsItem>> GetAsync(GameId? game, int take = 20, CancellationToken ct = default)
    {
        // Requested count is clamped, e.g. take 0 sends limit=1 and take 100 sends limit=50.
        var url = $"{_options.NewsApiUrl}?limit={Math.Clamp(take, 1, 50)}";
        // A null game sends no filter, and the results are tagged with the game id "all".
        if (game is { } g)
            url += "&game=" + Uri.EscapeDataString(g.Value);

        // A null JSON body becomes an empty list.
        var raw = await _http.GetFromJsonAsync<List<ArticleDto>>(url, Json, ct) ?? [];
        return raw.Select(a => new NewsItem
        {
            Id = a.Id.ToString(),
            Game = game ?? new GameId("all"),
            Title = a.Title ?? "",
            Summary = a.Excerpt ?? "",
            Author = a.Author ?? "IxneLor",
            Category = "News",
            ImageUrl = string.IsNullOrEmpty(a.Image) ? null : a.Image,
            Url = a.Url ?? "https://portal.example",
            PublishedAt = a.PublishedAt,
        }).ToList();
    }

    private sealed class ArticleDto
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("image")] public string? Image { get; set; }
        [JsonPropertyName("excerpt")] public string? Excerpt { get; set; }
        [JsonPropertyName("author")] public string? Author { get; set; }
        /// <summary>
        /// Non-nullable, so an absent published_at yields the default DateTimeOffset.
        /// </summary>
        [JsonPropertyName("published_at")] public DateTimeOffset PublishedAt { get; set; }
    }
}
