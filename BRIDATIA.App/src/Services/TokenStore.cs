/*
 * Saves the tokens and account together as one JSON record; Load treats a missing, unreadable or
 * unparseable file as no session, and Clear deletes the file, ignoring any failure.
 */
using System.Text.Json;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>JSON session file at %APPDATA%/BRIDATIA/session.json (owner-only — the file
/// holds the access tokens).</summary>
public sealed class TokenStore
{
    private readonly string _path = Path.Combine(AppPaths.Root, "session.json");

    private sealed record Session(AuthTokens Tokens, UserAccount Account);

    public (AuthTokens Tokens, UserAccount Account)? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var s = JsonSerializer.Deserialize<Session>(File.ReadAllText(_path));
            return s is null ? null : (s.Tokens, s.Account);
        }
        catch { return null; }
    }

    public void Save(AuthTokens tokens, UserAccount account)
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(new Session(tokens, account)));
        // Runs after the write so the file exists to restrict; on Windows it makes no change.
        ProtectedFile.OwnerOnly(_path);
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }
}
