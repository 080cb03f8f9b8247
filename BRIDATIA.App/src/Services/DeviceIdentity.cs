using System.Security.Cryptography;
using System.Text;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>Stable per-install identity: 32 random bytes, hashed to a short public handle.</summary>
public sealed class DeviceIdentity
{
    public string Key { get; }            // base64 of the secret
    public string PublicHash { get; }     // first 8 bytes of sha256(key), lowercase hex

    public DeviceIdentity()
    {
        var path = Path.Combine(AppPaths.Root, "device.key");
        if (File.Exists(path)) Key = File.ReadAllText(path).Trim();
        else
        {
            Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(path, Key);
            ProtectedFile.OwnerOnly(path);
        }
        // Hashes the base64 text rather than the raw bytes, keeping 8 of 32 bytes: a 16-char hex
        // handle. Changing the encoding changes every install's handle.
        PublicHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Key)), 0, 8).ToLowerInvariant();
    }
}
