/*
 * Holds one news entry for a game. Id, Game, Title and Url are required, while Summary and Author
 * default to empty and Category defaults to "News".
 */
using System;

namespace BRIDATIA.Core.Models;

/// <summary>
/// A game patch/post surfaced on the News tab.
/// </summary>
public sealed record NewsItem
{
    public required string     Id          { get; init; }
    public required GameId     Game        { get; init; }
    public required string     Title       { get; init; }
    public          string     Summary     { get; init; } = string.Empty;
    public          string     Author      { get; init; } = string.Empty;
    public          string     Category    { get; init; } = "News";
    public          string?    ImageUrl    { get; init; }
    public required string     Url         { get; init; }
    /// <summary>
    /// PublishedAt has no default, so an unset value is default(DateTimeOffset).
    /// </summary>
    public          DateTimeOffset PublishedAt { get; init; }
}
