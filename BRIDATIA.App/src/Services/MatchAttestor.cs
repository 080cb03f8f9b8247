using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>Signs client-captured matches with this install's key at save time, so a
/// match pulled back down keeps its signature. Does nothing unless the user is signed
/// in (an account id is part of what's signed) and the match isn't attested yet.</summary>
public sealed class MatchAttestor
{
    private readonly InstallKey _installKey;
    private readonly DeviceIdentity _device;
    private readonly AuthState _auth;
    private readonly IDeckStore _decks;

    public MatchAttestor(InstallKey installKey, DeviceIdentity device, AuthState auth, IDeckStore decks)
    {
        _installKey = installKey;
        _device = device;
        _auth = auth;
        _decks = decks;
    }

    public async Task<Match> SignAsync(Match m)
    {
        if (m.Source != MatchSource.Client || m.Attestation is not null) return m;   // not captured by the client, or already attested — leave it
        if (!long.TryParse(_auth.Account?.Id, out var userId)) return m;             // not signed in (or an unparseable id) — can't attribute it, leave unsigned

        var deckCode = m.DeckCode;
        if (deckCode is null && m.DeckLocalId is { } localId)
            try { deckCode = (await _decks.GetAsync(localId))?.Code; } catch { }     // snapshot missing/unreadable — sign without it rather than not at all

        var stamped = m with { DeckCode = deckCode };   // what's actually sent goes out with this too, so it has to be what's signed over
        var signedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var bytes = MatchSigning.BuildSignedBytes(stamped, _device.PublicHash, userId, signedAt);
        return stamped with
        {
            Attestation = new MatchAttestation { SignedAt = signedAt, Sig = Convert.ToBase64String(_installKey.Sign(bytes)) }
        };
    }
}
