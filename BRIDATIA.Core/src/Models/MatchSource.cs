/*
 * How a match was recorded; Client is zero and therefore the default.
 */
namespace BRIDATIA.Core.Models;

public enum MatchSource
{
    Client,
    Manual,
    Imported,
}
