/*
 * Runs account linking: Connect performs a browser sign-in and fetches the profile with the
 * returned access token. It then stores the tokens and profile in the shared auth state and shows
 * a success toast. IsConnecting blocks overlapping runs, and Status holds the text shown to the
 * user, including failure messages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIDATIA.Api;
using BRIDATIA.App.Services;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly OAuthLoginService oauth;
    private readonly MeClient me;
    private readonly AuthState auth;
    private readonly Toasts toasts;

    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private string _status;

    public LoginViewModel(OAuthLoginService oauth, MeClient me, AuthState auth, Toasts toasts)
    {
        this.oauth = oauth;
        this.me = me;
        this.auth = auth;
        this.toasts = toasts;
        _status = "Link this app to your IxneLor account to sync your collection, decks, and matches. " +
                  "Your browser opens to approve — the app never sees your password.";
    }

    [RelayCommand]
    private async Task Connect()
    {
        // A repeated invoke during a sign-in returns at once; the finally block clears the flag so
        // that a failure cannot leave the command stuck.
        if (IsConnecting) return;
        IsConnecting = true;
        Status = "Waiting for you to approve in your browser…";

        try
        {
            var tokens = await oauth.SignInAsync();

            // Prefer the profile endpoint for a real display name; fall back to a
            // placeholder account when it returns nothing.
            UserAccount? profile = await me.GetAsync(tokens.AccessToken);
            profile ??= new UserAccount
            {
                Id = "bridatia-user",
                Username = "",
                DisplayName = "Linked account",
                ProfileUrl = "https://companion-site.example"
            };

            auth.SignIn(tokens, profile);
            // An empty Username, as in the placeholder profile, gets a generic title instead of a
            // welcome with a blank name.
            toasts.Show(string.IsNullOrEmpty(profile.Username)
                ? "Account linked"
                : $"Welcome, {profile.Username}!", "Your IxneLor account is connected.", ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
            // A cancellation or timeout gets its own retry message, while any other error shows
            // the exception's message.
            Status = "That took too long — give it another try when you're ready.";
        }
        catch (Exception ex)
        {
            Status = "Couldn't link the account: " + ex.Message;
        }
        finally
        {
            IsConnecting = false;
        }
    }
}
