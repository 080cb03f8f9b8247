namespace BRIDATIA.Api;

/// <summary>The slice of <see cref="AuthState"/>/<see cref="TokenStore"/> that upload-key minting
/// needs, injectable for tests. Implemented by <see cref="AuthState"/>.</summary>
public interface IAuthProvider
{
    /// <summary>The current access token, <c>null</c> if there isn't one usable.</summary>
    string? CurrentAccessToken { get; }
}

/// <summary>Supplies the upload key for the encrypted data writes. A provider implementation
/// caches the key, rotates it inside the 1-hour pre-expiry window, and prefers the
/// authenticated key acquisition (<c>POST /key</c>) over the anonymous one when a token is
/// available.</summary>
public interface IUploadKeyProvider
{
    /// <summary>
    /// Yields null when no key is available, so every caller must handle an upload without one.
    /// </summary>
    ValueTask<string?> GetKeyAsync(CancellationToken ct = default);
    /// <summary>
    /// Drops any cached key, so the next GetKeyAsync obtains a new one.
    /// </summary>
    void Invalidate();
}
