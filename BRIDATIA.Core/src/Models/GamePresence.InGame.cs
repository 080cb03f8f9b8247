/*
 * Presence states; NotInstalled is zero, so an unset value reads as NotInstalled.
 */
namespace BRIDATIA.Core.Models;

public enum GamePresence
{
    NotInstalled,
    Installed,
    Running,
    InGame
}
