/*
 * Pairs a match found by a catch-up scan with its deck's source id.
 */
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Abstractions;

public sealed record RecoveredMatch(Match Match, string DeckSourceId);
