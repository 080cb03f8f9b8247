/*
 * States that IGamePresenceSource reports, running from NotInstalled, the zero default, to
 * InMatch.
 */
namespace BRIDATIA.Core.Models;

public enum GamePresence
{
    NotInstalled,
    Installed,
    Running,
    InMatch,
}
