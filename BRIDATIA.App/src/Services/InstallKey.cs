using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>This install's Ed25519 keypair — same role as DeviceIdentity's secret, but
/// asymmetric: the private half stays in the install's data dir, the public half is
/// what registers the install as an uploader and what signs its matches.</summary>
public sealed class InstallKey
{
    private readonly Ed25519PrivateKeyParameters _privateKey;
    public string PublicKeyBase64 { get; }

    public InstallKey()
    {
        var path = Path.Combine(AppPaths.Root, "install.key");
        var bytes = ProtectedFile.Read(path);
        // A missing, unreadable or wrong-length file yields a fresh keypair. An upload key stored
        // under the old public key is then dropped on load.
        if (bytes is null || bytes.Length != 32)
        {
            bytes = RandomNumberGenerator.GetBytes(32);
            ProtectedFile.Write(path, bytes);
        }
        _privateKey = new Ed25519PrivateKeyParameters(bytes, 0);
        PublicKeyBase64 = Convert.ToBase64String(_privateKey.GeneratePublicKey().GetEncoded());
    }

    public byte[] Sign(byte[] data)
    {
        // A fresh signer per call, so concurrent Sign calls never share buffered input.
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }
}
