/*
 * How a match ended; Unknown is zero, so an unset outcome reads as Unknown.
 */
namespace BRIDATIA.Core.Models;

public enum MatchOutcome
{
    Unknown,
    Win,
    Loss,
    Tie,
}
