namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// The class ids the app uses (those HeroClassMap and the card database give) and their names.
/// </summary>
public static class HearthstoneClasses
{
    public const string Neutral = "neutral";

    /// <summary>Every class a deck can be built for, in name order; Neutral is not among them.</summary>
    public static IReadOnlyList<string> Playable { get; } =
    [
        "deathknight", "demonhunter", "druid", "hunter", "mage", "paladin",
        "priest", "rogue", "shaman", "warlock", "warrior",
    ];

    /// <summary>The class's name; an id this list does not know is shown as it is.</summary>
    public static string Display(string? classId) => classId switch
    {
        "deathknight" => "Death Knight",
        "demonhunter" => "Demon Hunter",
        Neutral => "Neutral",
        { Length: > 0 } id when Playable.Contains(id) => char.ToUpperInvariant(id[0]) + id[1..],
        _ => classId ?? "",
    };
}
