/*
 * Runs loopback browser sign-in and token refresh against the configured OAuth endpoints.
 * SignInAsync binds a localhost listener on the first free port. It opens the authorize URL with a
 * random state and a PKCE S256 challenge, then waits up to five minutes for a callback whose state
 * matches. It answers that callback with an HTML page and posts the code and verifier to the token
 * endpoint through ExchangeAsync. RefreshAsync sends a refresh grant through the same
 * ExchangeAsync. The finally block closes the listener on every path, including timeout and
 * cancellation.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Loopback browser sign-in (RFC 8252): open the system browser to the OAuth
/// authorize page, catch the authorization code on a one-shot localhost HTTP
/// listener, swap it for tokens. The companion never sees or stores a password.
/// </summary>
public sealed class OAuthLoginService
{
    private readonly HttpClient _http;
    private readonly IxneLorApiOptions _options;

    public OAuthLoginService(HttpClient http, IxneLorApiOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<AuthTokens> SignInAsync(CancellationToken ct = default)
    {
        // The listener must be running before the authorize URL is built, because the redirect URI
        // contains the port it bound.
        var listener = StartListener(out var redirectUri);
        try
        {
            // 32 random bytes become a 64-character hex string, later compared ordinally with the
            // callback's state.
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // PKCE (RFC 7636): only the holder of the verifier can swap the code for tokens.
            var codeVerifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            // The challenge is the base64url SHA-256 hash of the verifier's ASCII bytes; the
            // 32-byte verifier encodes to 43 characters.
            var codeChallenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
            var authorize =
                $"{_options.OAuthAuthorizeUrl}?client_id={Uri.EscapeDataString(_options.OAuthClientId)}&response_type=code" +
                $"&scope={Uri.EscapeDataString(_options.OAuthScopes)}&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&state={Uri.EscapeDataString(state)}&code_challenge={codeChallenge}&code_challenge_method=S256";
            // Shell execute hands the URL to the operating system, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo(authorize) { UseShellExecute = true });

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on caller cancellation or after five minutes, and WaitAsync
            // then throws OperationCanceledException out of the loop.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));

            HttpListenerContext context;
            while (true)
            {
                context = await listener.GetContextAsync().WaitAsync(timeout.Token);
                if (string.Equals(context.Request.QueryString.Get("state"), state, StringComparison.Ordinal))
                {
                    break;
                }
                // Not the redirect for this sign-in attempt — ignore it and keep waiting.
                context.Response.StatusCode = 400;
                context.Response.Close();
            }

            // If the callback carries both an error and a code, the error wins and sign-in fails.
            var code = context.Request.QueryString.Get("code");
            var error = context.Request.QueryString.Get("error");

            await RespondAsync(context.Response, success: error is null && code is not null);
            // Stopping here means no further browser requests are accepted while the token
            // exchange runs.
            listener.Stop();

            if (error is not null)
            {
                throw new InvalidOperationException($"Sign-in was declined ({error}).");
            }
            if (code is null)
            {
                throw new InvalidOperationException("No authorization code received.");
            }

            return await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = _options.OAuthClientId,
                ["code_verifier"] = codeVerifier,
            }, ct);
        }
        finally
        {
            listener.Close();
        }
    }

    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        ExchangeAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = _options.OAuthClientId,
            ["scope"] = _options.OAuthScopes, // re-issue the same scope set on rotation
        }, ct);

    // Try a port range rather than a fixed port.
    private const int PortMin = 40000;
    /// <summary>
    /// The upper bound is exclusive, so ports 40000 through 49999 are tried in order.
    /// </summary>
    private const int PortMax = 50000;

    private HttpListener StartListener(out string redirectUri)
    {
        for (var port = PortMin; port < PortMax; port++)
        {
            var listener = new HttpListener();
            var uri = $"http://localhost:{port}/";
            try
            {
                listener.Prefixes.Add(uri);
                listener.Start();
                redirectUri = uri;
                return listener;
            }
            catch
            {
                // port taken — release this listener and try the next
                listener.Close();
            }
        }
        throw new InvalidOperationException("No free localhost port for the sign-in redirect.");
    }

    /// <summary>
    /// Returns AccessToken, RefreshToken when present, and an absolute ExpiresAt. If access_token
    /// is absent, GetProperty throws; if expires_in is absent, 3600 seconds is assumed, so expiry
    /// is one hour from now.
    /// </summary>
    private async Task<AuthTokens> ExchangeAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await _http.PostAsync(_options.OAuthTokenUrl, new FormUrlEncodedContent(form), ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the status code is reported; the response body is read but not included in the
            // message.
            throw new InvalidOperationException($"Token exchange failed ({(int)response.StatusCode}).");
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return new AuthTokens
        {
            AccessToken = root.GetProperty("access_token").GetString(),
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(
                root.TryGetProperty("expires_in", out var expires) ? expires.GetInt64() : 3600),
        };
    }

    /// <summary>
    /// Writes the page shown in the browser tab after the redirect. It meta-refreshes away after
    /// eight seconds.
    /// </summary>
    private static async Task RespondAsync(HttpListenerResponse response, bool success)
    {
        const string styles =
            "<style>body{font-family:sans-serif;background:#0B0D12;color:#EAEEF6;display:flex;\n" +
            "align-items:center;justify-content:center;height:100vh;margin:0}\n" +
            ".card{background:#141922;border:1px solid #232B39;border-radius:14px;padding:36px 44px;text-align:center}\n" +
            "h1{font-size:20px;margin:0 0 8px}p{color:#9AA5B8;margin:0}</style>";
        var body =
            $"<html><head><meta http-equiv='refresh' content='8;url=https://companion-site.example'>\n{styles}</head>\n" +
            "<body><div class='card'>\n" +
            $"<h1>{(success ? "Account linked!" : "Sign-in cancelled")}</h1>\n" +
            $"<p>{(success ? "You can close this tab and return to the companion." : "Head back to the companion to try again.")}</p>\n" +
            "</div></body></html>";

        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = "text/html";
        // The length is the UTF-8 byte count rather than the character count, matching what is
        // written.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        // Closing the output stream completes the response so the browser stops waiting.
        response.OutputStream.Close();
    }
}
