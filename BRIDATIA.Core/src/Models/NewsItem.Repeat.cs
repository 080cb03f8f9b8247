namespace BRIDATIA.Core.Models;

/// <summary>One news item, normalised from whichever upstream feed produced it.</summary>
public sealed record NewsItem
{
    /// <summary>A stable identifier for the item.</summary>
    public required string Id { init; get; }

    /// <summary>Which game's surface owns this item.</summary>
    public required GameId Game { init; get; }

    public required string Title { init; get; }

    /// <summary>Present as supplied; HTML handling is the consumer's decision.</summary>
    public string Summary { init; get; } = string.Empty;

    /// <summary>
    /// Empty string rather than null when the feed names no author.
    /// </summary>
    public string Author { init; get; } = string.Empty;

    /// <summary>A short label such as "Dev Tracker" or "News"; "News" when the feed supplies none.</summary>
    public string Category { init; get; } = "News";

    /// <summary>
    /// No default, so this stays null when the feed supplies no image, unlike the empty-string
    /// defaults on Summary and Author.
    /// </summary>
    public string ImageUrl { init; get; }

    public required string Url { init; get; }

    /// <summary>
    /// When unset this is default(DateTimeOffset), the minimum value at offset zero, so sorting by
    /// date puts such items last in descending order.
    /// </summary>
    public DateTimeOffset PublishedAt { init; get; }
}
