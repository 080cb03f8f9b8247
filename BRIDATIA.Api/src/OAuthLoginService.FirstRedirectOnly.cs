/*
 * Signs the user in with OAuth2 authorization code plus PKCE. SignInAsync opens a localhost
 * listener on the first free port, opens the browser at the authorize URL with a random state and
 * an S256 challenge, handles exactly one redirect, shows the browser a result page, checks state,
 * error and code in that order, and then swaps the code for tokens. RefreshAsync shares
 * ExchangeAsync, which turns the token endpoint's JSON into AuthTokens.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// OAuth2 Authorization-Code client.
/// SignInAsync: start a localhost listener on a free port, open the system
/// browser to the authorize URL, await the redirect with the code, then
/// exchange it for tokens.
/// </summary>
public sealed class OAuthLoginService
{
    /// <summary>
    /// Ports are tried from PortMin up to, but not including, PortMax: 40000 through 49999.
    /// </summary>
    private const int PortMin = 40000, PortMax = 50000;

    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public OAuthLoginService(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>Opens the browser, waits for the redirect, returns the tokens.</summary>
    public async Task<AuthTokens> SignInAsync(CancellationToken ct = default)
    {
        // The listener is started before the browser opens so the redirect has somewhere to land;
        // its prefix doubles as the redirect_uri sent twice below.
        var listener = StartListener(out var redirectUri);
        try
        {
            // 32 random bytes give a 43-character base64url string; the state ties the redirect to
            // this call.
            var state = Base64Url(RandomNumberGenerator.GetBytes(32));
            var codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // S256 PKCE: the challenge is base64url(SHA-256(ASCII bytes of the verifier)), and the
            // verifier itself is sent only in the token exchange.
            var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

            var authorizeUrl = $"{_options.OAuthAuthorizeUrl}?client_id={Uri.EscapeDataString(_options.OAuthClientId)}" +
                               $"&response_type=code" +
                               $"&scope={Uri.EscapeDataString(_options.OAuthScopes)}" +
                               $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                               $"&state={Uri.EscapeDataString(state)}" +
                               $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                               $"&code_challenge_method=S256";
            // UseShellExecute is required on .NET Core for a URL to open in the default browser
            // rather than be run as a program.
            Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

            // The wait ends on the caller's cancellation or after five minutes, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));

            // WaitAsync abandons only the wait; the pending GetContextAsync ends when the finally
            // block closes the listener.
            var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
            var code = context.Request.QueryString.Get("code");
            var error = context.Request.QueryString.Get("error");
            // A missing state parameter yields null, which never equals the generated state, so it
            // counts as a mismatch.
            var stateMatches = string.Equals(context.Request.QueryString.Get("state"), state, StringComparison.Ordinal);

            // The browser gets its page before any of the exceptions below are thrown, so the user
            // sees a result either way.
            await RespondAsync(context.Response, stateMatches && error is null && code is not null);
            listener.Stop();

            if (!stateMatches) throw new InvalidOperationException("Sign-in response did not match this request.");
            if (error is not null) throw new InvalidOperationException($"Sign-in was declined ({error}).");
            if (code is null) throw new InvalidOperationException("No authorization code received.");

            return await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = _options.OAuthClientId,
                ["code_verifier"] = codeVerifier,
            }, ct);
        }
        finally { listener.Close(); }
    }

    /// <summary>
    /// Standard base64 made URL-safe: 32 bytes encode to 44 characters ending in one '=', which is
    /// trimmed to 43, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The scope is sent again on refresh, so the new token asks for the same OAuthScopes.
    /// </summary>
    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => ExchangeAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = _options.OAuthClientId,
            ["scope"] = _options.OAuthScopes,
        }, ct);

    private HttpListener StartListener(out string redirectUri)
    {
        for (var port = PortMin; port < PortMax; port++)
        {
            var listener = new HttpListener();
            var prefix = $"http://localhost:{port}/";
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                redirectUri = prefix;
                return listener;
            }
            catch { listener.Close(); /* port taken - try next */ }
        }
        throw new InvalidOperationException("No free localhost port for the sign-in redirect.");
    }

    private async Task<AuthTokens> ExchangeAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        // The form is URL-encoded as the token endpoint expects, not sent as JSON.
        using var response = await _http.PostAsync(_options.OAuthTokenUrl, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // Only the status code is placed in the message; the body read above is not.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Token exchange failed ({(int)response.StatusCode}).");

        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        // access_token is required (GetProperty throws without it); a missing refresh_token gives
        // null, and a missing expires_in counts as 3600 seconds, so expires_in 7200 gives an
        // ExpiresAt two hours from now.
        return new AuthTokens
        {
            AccessToken = root.GetProperty("access_token").GetString()!,
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(
                root.TryGetProperty("expires_in", out var expires) ? expires.GetInt64() : 3600),
        };
    }

    private static async Task RespondAsync(HttpListenerResponse response, bool success)
    {
        // Braces in the CSS are doubled because the string is interpolated; the meta refresh moves
        // the tab on after eight seconds.
        var html = $@"<html><head><meta http-equiv='refresh' content='8;url=https://gamesite.example'>
<style>body{{font-family:sans-serif;background:#0B0D12;color:#EAEEF6;display:flex;
align-items:center;justify-content:center;height:100vh;margin:0}}
.card{{background:#141922;border:1px solid #232B39;border-radius:14px;padding:36px 44px;text-align:center}}
h1{{font-size:20px;margin:0 0 8px}}p{{color:#9AA5B8;margin:0}}</style></head>
<body><div class='card'>
<h1>{(success ? "Account linked!" : "Sign-in cancelled")}</h1>
<p>{(success ? "You can close this tab and return to the companion." : "Head back to the companion to try again.")}</p>
</div></body></html>";
        // ContentLength64 must be the UTF-8 byte count, not the character count, or the response
        // would be cut short or left waiting.
        var bytes = Encoding.UTF8.GetBytes(html);
        response.ContentType = "text/html";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.OutputStream.Close();
    }
}
