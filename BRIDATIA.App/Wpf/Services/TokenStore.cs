using System.IO;
using System.Text.Json;
using BRIDATIA.Core.Models;
using BRIDATIA.Data;

namespace BRIDATIA.App.Services;

/// <summary>
/// Persists the session (tokens and account) as JSON in <c>session.json</c> under the app root.
/// </summary>
public sealed class TokenStore
{
    private readonly string _path = Path.Combine(AppPaths.Root, "session.json");

    public (AuthTokens Tokens, UserAccount Account)? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var session = JsonSerializer.Deserialize<Session>(File.ReadAllText(_path));
            // A file holding JSON null deserializes to null and is treated as signed out.
            return session is not null ? (session.Tokens, session.Account) : null;
        }
        catch
        {
            // corrupt or unreadable — treated as signed out
            return null;
        }
    }

    /// <summary>
    /// Save is not wrapped like Load and Clear, so write failures reach the caller.
    /// </summary>
    public void Save(AuthTokens tokens, UserAccount account)
        => File.WriteAllText(_path, JsonSerializer.Serialize(new Session(tokens, account)));

    public void Clear()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// The record shape is the file format; renaming its members breaks loading of existing session
    /// files.
    /// </summary>
    private sealed record Session(AuthTokens Tokens, UserAccount Account);
}
