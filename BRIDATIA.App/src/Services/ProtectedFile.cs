using BRIDATIA.App.Platform;

namespace BRIDATIA.App.Services;

/// <summary>Secrets on disk: wrapped with the platform's OS-level protection and kept
/// in an owner-only file; an unreadable file reads as no secret.</summary>
internal static class ProtectedFile
{
    public static byte[]? Read(string path)
    {
        try
        {
            return File.Exists(path) ? PlatformServices.Secrets.Unprotect(File.ReadAllBytes(path)) : null;
        }
        catch
        {
            return null;   // unreadable/corrupt protected file == no secret
        }
    }

    public static void Write(string path, byte[] plaintext)
    {
        // Protect runs before the write, so this path never puts the plaintext on disk.
        // Permissions are narrowed once the file exists.
        File.WriteAllBytes(path, PlatformServices.Secrets.Protect(plaintext));
        OwnerOnly(path);
    }

    internal static void OwnerOnly(string path)
    {
        if (OperatingSystem.IsWindows()) return; // AppData inherits a user-only ACL
        // Read and write for the owner only, i.e. mode 0600.
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { }   // best-effort
    }
}
