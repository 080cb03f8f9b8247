namespace BRIDATIA.App.Platform;

/// <summary>The default protector used until a host registers its own: it hands the bytes back
/// unchanged in both directions.</summary>
public sealed class OwnerOnlyFileProtector : ISecretProtector
{
    /// <summary>
    /// Returns the very array it was given, not a copy.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] protectedData) => protectedData;
}
