/*
 * Match results; Unknown is zero, so an unset value reads as Unknown.
 */
namespace BRIDATIA.Core.Models;

public enum MatchOutcome
{
    Unknown,
    Win,
    Loss,
    Tie,
}
