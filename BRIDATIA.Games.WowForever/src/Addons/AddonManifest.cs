using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIDATIA.Games.WowForever.Addons;

/// <summary>
/// <c>.bridatia-companion.json</c> in an add-on folder: the name we install under, the version on disk, and
/// the files that came with it. This is what lets the menu say "can update" instead of guessing by
/// folder name, and what lets an uninstall remove only what the companion put there.
/// </summary>
/// <remarks>
/// JSON, because the WoW ecosystem brings its own formats — <c>.toc</c> metadata and the XML files the
/// bigger add-ons ship with. Our manifest isn't in that club; it's ours to read and migrate.
/// </remarks>
public sealed class AddonManifest
{
    /// <summary>
    /// The manifest sits inside the add-on folder it describes, so its paths and the folder share
    /// one name.
    /// </summary>
    public const string FileName = ".bridatia-companion.json";

    /// <summary>Catalog id (<see cref="AddonPackage.Id"/>).</summary>
    [JsonPropertyName("addon")]
    public string Addon { get; set; } = "";

    /// <summary>
    /// A manifest whose JSON lacks "version" reads back as an empty string, not null. The same
    /// holds for "addon".
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// DateTimeOffset keeps the writer's UTC offset when serialized, so the time reads back
    /// unambiguously on another machine.
    /// </summary>
    [JsonPropertyName("installedAt")]
    public DateTimeOffset InstalledAt { get; set; }

    /// <summary>Who wrote this — ignored on read, handy when someone opens it in a text editor.</summary>
    [JsonPropertyName("installedBy")]
    public string InstalledBy { get; set; } = "Fernhill Companion";

    /// <summary>
    /// Path (from the AddOns folder's parent — folder name first) → SHA-256 hex of what was written.
    /// </summary>
    [JsonPropertyName("files")]
    public Dictionary<string, string> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
