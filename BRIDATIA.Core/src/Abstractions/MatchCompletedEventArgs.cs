namespace BRIDATIA.Core.Abstractions;

/// <summary>Carries the match record of a completed match.</summary>
public sealed class MatchCompletedEventArgs(Models.Match match) : EventArgs
{
    /// <summary>
    /// Set once from the constructor argument and never reassigned here.
    /// </summary>
    public Models.Match Match { get; } = match;
}
