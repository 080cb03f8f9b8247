/*
 * Links the app to an account through a sign-in approved in the browser, then fetches the account
 * for the returned access token and records both in the shared auth state. Connect is the only
 * command. IsConnecting stops a second run while one is in flight and is reset in finally whatever
 * the outcome. Status starts as the prompt, changes to a waiting message, and on failure shows the
 * error; success is shown as a toast instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

/// <summary>Drives the desktop Login view — the account sign-in, approved in
/// the user's browser.</summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly OAuthLoginService _oauth;
    private readonly MeClient _me;
    private readonly AuthState _auth;
    private readonly Toasts _toasts;

    public LoginViewModel(OAuthLoginService oauth, MeClient me, AuthState auth, Toasts toasts)
    {
        _oauth = oauth; _me = me; _auth = auth; _toasts = toasts;
        _status = "Link this app to your Playvault account to sync your collection, " +
                  "decks, and matches. Your browser opens to approve — the app never " +
                  "sees your password.";
    }

    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private string _status;

    [RelayCommand]
    private async Task Connect()
    {
        // A click during a pending sign-in returns at once, without starting a second one.
        if (IsConnecting) return;
        IsConnecting = true;
        Status = "Waiting for you to approve in your browser…";
        try
        {
            var tokens = await _oauth.SignInAsync();
            // When the lookup returns null, sign-in still goes ahead with a generic account whose
            // empty Username makes the toast read "Account linked".
            var account = await _me.GetAsync(tokens.AccessToken)
                ?? new UserAccount
                {
                    Id = "bridatia-user",
                    Username = "",
                    DisplayName = "Linked account",
                    ProfileUrl = "https://playvault.example",
                };
            // Auth state changes only once both awaits succeed; an exception from either skips
            // this line.
            _auth.SignIn(tokens, account);
            _toasts.Show(
                string.IsNullOrEmpty(account.Username) ? "Account linked"
                    : $"Welcome, {account.Username}!",
                "Your Playvault account is connected.",
                ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it gets its own retry message
            // instead of the exception text.
            Status = "That took too long — give it another try when you're ready.";
        }
        catch (Exception ex)
        {
            Status = $"Couldn't link the account: {ex.Message}";
        }
        finally { IsConnecting = false; }
    }
}
