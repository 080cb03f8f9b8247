/*
 * Match origins; Client is zero, so an unset value reads as Client.
 */
namespace BRIDATIA.Core.Models;

public enum MatchSource
{
    Client,
    Manual,
    Imported
}
