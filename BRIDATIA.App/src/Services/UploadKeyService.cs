using System.Text.Json;
using BRIDATIA.Api;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>Client-side keeper of the upload key: still valid locally → use it; close
/// to expiry → refresh from the API; no valid local key (or signed out) → exchange the
/// install keypair for a new one (or an anonymous one). Keying on the access token also
/// means a sign-out stops uploads even when no API round trip would ever notice.
///
/// Concurrent callers share one in-flight request rather than each fetching; a
/// process-wide cache would be wrong too, because the right key depends on whether
/// someone's signed in at the moment of the call.</summary>
public sealed class UploadKeyService : IUploadKeyProvider
{
    private readonly string _path;
    private readonly UploadKeyClient _client;
    private readonly AuthState _auth;
    private readonly DeviceIdentity _device;
    private readonly InstallKey _installKey;
    private readonly Func<bool> _allowAnonymous;
    /// <summary>
    /// Serialises GetKeyAsync and Invalidate, so concurrent callers wait for one in-flight request
    /// and then see the key it adopted.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private UploadKey? _current;
    private bool _currentIsAnonymous;
    private bool _loaded;

    public UploadKeyService(UploadKeyClient client, AuthState auth, DeviceIdentity device, InstallKey installKey,
        Func<bool> allowAnonymous)
    {
        _client = client;
        _auth = auth;
        _device = device;
        _installKey = installKey;
        _allowAnonymous = allowAnonymous;
        _path = Path.Combine(AppPaths.Root, "upload.key");
    }

    public async ValueTask<string?> GetKeyAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Disk is read lazily, once, inside the gate. Invalidate sets _loaded so a deleted key
            // isn't reloaded this session.
            if (!_loaded) { (_current, _currentIsAnonymous) = Load(); _loaded = true; }
            var signedIn = _auth.CurrentAccessToken is not null;

            // A key of the wrong kind for the current state (e.g. anonymous while just
            // signed in) doesn't count, even if it hasn't expired — stops spanning the
            // change-over.
            if (_current is not null && !_current.NeedsRefresh && _currentIsAnonymous == !signedIn)
                return _current.Key;

            // Signed in: the key is requested with the access token, so a signed-in
            // upload is tied to the account.
            if (_auth.CurrentAccessToken is { } accessToken)
            {
                var refreshed = await _client.RequestAsync(accessToken, _device.PublicHash, _installKey.PublicKeyBase64, ct)
                    .ConfigureAwait(false);
                if (refreshed is not null) { Adopt(refreshed, false); return refreshed.Key; }
                // Refresh failed: fall back to the held account key only while it's unexpired.
                // NeedsRefresh alone doesn't drop it.
                return _current is { IsExpired: false } && !_currentIsAnonymous ? _current.Key : null;
            }

            // Opt-in only: this mints a real, uploads-enabled key without an account.
            if (_allowAnonymous())
            {
                if (_current is not null && !_current.NeedsRefresh && _currentIsAnonymous) return _current.Key;
                var anonymous = await _client.RequestAnonymousAsync(_device.PublicHash, _installKey.PublicKeyBase64, ct)
                    .ConfigureAwait(false);
                if (anonymous is not null) { Adopt(anonymous, anonymous: true); return anonymous.Key; }
                return _current is { IsExpired: false } && _currentIsAnonymous ? _current.Key : null;
            }

            // Signed out without the anonymous opt-in: no key, even if an unexpired account key is
            // cached.
            return null;
        }
        finally { _gate.Release(); }
    }

    public void Invalidate()
    {
        // A blocking wait on the same gate, so this returns only after any in-flight GetKeyAsync
        // finishes.
        _gate.Wait();
        try
        {
            _current = null;
            // Marked loaded so the next GetKeyAsync requests a new key instead of reading a file
            // the delete may have missed.
            _loaded = true;
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { }   // best-effort: if the file can't be removed, the next launch simply reads it again
        }
        finally { _gate.Release(); }
    }

    private void Adopt(UploadKey key, bool anonymous)
    {
        _current = key;
        _currentIsAnonymous = anonymous;
        Save(key, anonymous);
    }

    private (UploadKey? Key, bool Anonymous) Load()
    {
        try
        {
            var data = ProtectedFile.Read(_path);
            if (data is null) return (null, false);   // missing/unreadable secret == no key
            var stored = JsonSerializer.Deserialize<StoredKey>(data);
            if (stored is null || string.IsNullOrEmpty(stored.Key) || stored.PublicKey != _installKey.PublicKeyBase64)
                return (null, false);   // written by a different install keypair → not ours to use
            var key = new UploadKey(stored.Key, stored.ExpiresAt);
            // An expired key on disk reads as none. One that is unexpired but NeedsRefresh is kept
            // and refreshed on first use.
            return key.IsExpired ? (null, false) : (key, stored.Anonymous);
        }
        catch { return (null, false); }
    }

    private void Save(UploadKey key, bool anonymous)
    {
        try
        {
            // Stored protected at rest.
            ProtectedFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(
                new StoredKey(key.Key, key.ExpiresAt, _installKey.PublicKeyBase64, anonymous)));
        }
        catch { }   // best-effort: re-activate next launch if this write fails
    }

    /// <summary>
    /// Anonymous defaults to false, so a stored record without that field loads as an account key.
    /// </summary>
    private sealed record StoredKey(string Key, DateTimeOffset ExpiresAt, string PublicKey, bool Anonymous = false);
}
