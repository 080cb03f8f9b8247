/*
 * Defines a device's signature record and builds the exact bytes that such a signature covers for
 * a match. BuildSignedBytes writes a fixed set of match fields, plus the device hash, user id and
 * signing time it is given, as compact JSON into a memory stream with keys in ascending order, and
 * returns the bytes. WriteNullable keeps every key present by writing JSON null for absent
 * strings. Signing and verifying produce the same bytes only when given identical arguments.
 */
using System.IO;
using System.Text.Json;

namespace BRIDATIA.Core.Models;

/// <summary>
/// One device's signature over a single match's immutable fields.
/// </summary>
public sealed record MatchAttestation
{
    public          int    V        { get; init; } = 1;
    public          string Alg      { get; init; } = "ed25519";
    public          long   SignedAt { get; init; }
    public required string Sig      { get; init; }
}

/// <summary>
/// The canonical signed-bytes form for a match: UTF-8 JSON of the fields below
/// with keys sorted ascending, no whitespace, and null optionals as explicit null.
/// </summary>
public static class MatchSigning
{
    public static byte[] BuildSignedBytes(Match m, string deviceHash, long userId, long signedAt)
    {
        using var ms = new MemoryStream();

        // The writer sits in its own using block so that disposing it flushes its buffered output
        // into the stream before ToArray reads it; otherwise the array could come back short.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            WriteNullable(w, "deckCode",          m.DeckCode);
            w.WriteString("deviceHash",           deviceHash);
            w.WriteString("endedAt",              m.EndedAt);
            // Enums are written by member name, so renaming a member changes the signed bytes.
            w.WriteString("format",               m.Format.ToString());
            w.WriteString("localId",              m.LocalId);
            w.WriteString("mode",                 m.Mode.ToString());
            w.WriteString("opponentClassId",      m.Opponent.ClassId);
            WriteNullable(w, "opponentHeroCardId", m.Opponent.HeroCardId);
            w.WriteString("outcome",              m.Outcome.ToString());
            w.WriteString("playerClassId",        m.Player.ClassId);
            WriteNullable(w, "playerHeroCardId",  m.Player.HeroCardId);
            w.WriteNumber("signedAt",             signedAt);
            w.WriteString("startedAt",            m.StartedAt);
            w.WriteNumber("turns",                m.Turns);
            w.WriteNumber("userId",               userId);
            // The version is written as the constant 1, not read from any attestation's V.
            w.WriteNumber("v",                    1);
            w.WriteBoolean("wentFirst",           m.WentFirst);
            w.WriteEndObject();
        }

        return ms.ToArray();
    }

    private static void WriteNullable(Utf8JsonWriter w, string name, string? value)
    {
        if (value is null)
            w.WriteNull(name);
        else
            w.WriteString(name, value);
    }
}
