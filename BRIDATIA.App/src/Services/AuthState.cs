using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BRIDATIA.Api;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Services;

/// <summary>
/// Process-wide authentication state: whether a user is signed in, the account, and the current
/// tokens. Acts as the <see cref="IAuthProvider"/> by reading the live access token, so sign-in
/// and refresh swap the token at runtime.
/// </summary>
public sealed partial class AuthState : ObservableObject, IAuthProvider
{
    private readonly TokenStore _store;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAuthenticated))]
    private UserAccount? _account;

    private AuthTokens? _tokens;

    public AuthState(TokenStore store) => _store = store;

    /// <summary>
    /// Both the account and the tokens must be held; RestoreAsync and SignIn set both, and SignOut
    /// clears both.
    /// </summary>
    public bool IsAuthenticated => Account is not null && _tokens is not null;

    /// <see cref="IAuthProvider.CurrentAccessToken"/>
    public string? CurrentAccessToken => _tokens?.AccessToken;

    /// <summary>Restores a persisted session. A stored legacy "mock." session is discarded.</summary>
    public Task RestoreAsync()
    {
        if (_store.Load() is { } s)
        {
            // Legacy "mock." tokens restore nothing.
            if (s.Tokens.AccessToken.StartsWith("mock.", StringComparison.Ordinal))
            {
                _store.Clear();
                return Task.CompletedTask;
            }
            _tokens = s.Tokens;
            Account = s.Account;
        }
        return Task.CompletedTask;
    }

    /// <summary>Refreshes the account from the profile endpoint; keeps the current account when
    /// none is returned.</summary>
    public async Task RefreshProfileAsync(MeClient me)
    {
        // Signed out means no token to call the profile endpoint with, so the account is left
        // unchanged.
        if (_tokens is null) return;
        var fresh = await me.GetAsync(_tokens.AccessToken);
        if (fresh is not null)
        {
            // This runs in the background at start: the account changes on the UI thread, where
            // its listeners (MainViewModel navigates) and the views' bindings expect it.
            await UiThread.InvokeAsync(() => { Account = fresh; });
            _store.Save(_tokens, fresh);
        }
    }

    /// <summary>Refreshes the access token when it has expired and a refresh token is held.
    /// Failure keeps the existing token.</summary>
    public async Task RefreshIfNeededAsync(OAuthLoginService oauth)
    {
        // Returns unless the tokens are expired and carry a non-empty refresh token, so a null or
        // empty refresh token never reaches the OAuth call.
        if (_tokens is not { IsExpired: true, RefreshToken: { Length: > 0 } refresh }) return;
        try
        {
            _tokens = await oauth.RefreshAsync(refresh);
            // With no account the refreshed tokens stay in memory only, since TokenStore saves
            // tokens and account together.
            if (Account is not null) _store.Save(_tokens, Account);
        }
        catch
        {
            // transient — leave the existing token in place.
        }
    }

    public void SignIn(AuthTokens tokens, UserAccount account)
    {
        _tokens = tokens;
        Account = account;
        _store.Save(tokens, account);
    }

    /// <summary>Drops the session and the persisted tokens.</summary>
    public void SignOut()
    {
        _tokens = null;
        Account = null;
        _store.Clear();
    }
}
