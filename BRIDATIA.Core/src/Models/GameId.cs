/*
 * Wraps a game's string key in a value type with fixed instances for the supported games. The
 * converter attached to the struct serializes it as a bare JSON string instead of an object with a
 * Value property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIDATIA.Core.Models;

/// <summary>
/// Stable string identifier for a game provider and its persisted data.
/// </summary>
[JsonConverter(typeof(GameIdJsonConverter))]
public readonly record struct GameId(string Value)
{
    public override string ToString() => Value;

    public static readonly GameId Hearthstone = new("hearthstone");
    public static readonly GameId WowForever = new("wow-forever");
    public static readonly GameId MarvelSnap = new("marvel-snap");
    public static readonly GameId MtgArena = new("mtg-arena");
    public static readonly GameId PokemonTcg = new("pokemon-tcg-live");
}

public sealed class GameIdJsonConverter : JsonConverter<GameId>
{
    /// <summary>
    /// A JSON null token reads as a GameId with an empty Value instead of failing.
    /// </summary>
    public override GameId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new(reader.GetString() ?? string.Empty);

    public override void Write(Utf8JsonWriter writer, GameId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Value);
}
