namespace BRIDATIA.Core.Models;

/// <summary>
/// What a <see cref="PackEvent"/> recorded.
/// </summary>
public enum PackEventKind
{
    /// <summary>An existing pack was opened.</summary>
    Opened,
    /// <summary>
    /// A pack landed in the collection rather than being opened out of it.
    /// </summary>
    Acquired,
}
