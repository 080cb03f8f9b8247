using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using BRIDATIA.Api;
using Xunit;

namespace BRIDATIA.Tests.Api;

public class OAuthLoginServiceTests
{
    [Fact]
    public async Task SignIn_catches_code_on_loopback_ignores_stray_requests_and_refreshes()
    {
        using var recorder = TestEnvironment.RecordOpenedUrls(out var urlFile);

        var options = new IxneLorApiOptions { OAuthClientId = "cid" }.WithOrigin("http://127.0.0.1:9");
        var forms = new List<Dictionary<string, string>>();
        using var http = FakeHandler.Client(async req =>
        {
            Assert.Equal(options.OAuthTokenUrl, req.RequestUri!.AbsoluteUri);
            var form = HttpUtility.ParseQueryString(await req.Content!.ReadAsStringAsync());
            forms.Add(form.AllKeys.ToDictionary(k => k!, k => form[k]!));
            return FakeHandler.Json($$"""{"access_token":"at{{forms.Count}}","refresh_token":"rt{{forms.Count}}","expires_in":1800}""");
        });
        var oauth = new OAuthLoginService(http, options);

        var signIn = oauth.SignInAsync();
        for (var i = 0; i < 200 && !File.Exists(urlFile); i++) await Task.Delay(50);
        var authorize = new Uri(File.ReadAllText(urlFile));
        var q = HttpUtility.ParseQueryString(authorize.Query);
        Assert.Equal("http://127.0.0.1:9/oauth/authorize/", authorize.GetLeftPart(UriPartial.Path));
        Assert.Equal(("cid", "code"), (q["client_id"], q["response_type"]));
        Assert.StartsWith("http://localhost:", q["redirect_uri"]);
        Assert.Equal(64, q["state"]!.Length);

        using var browser = new HttpClient();
        var stray = await browser.GetAsync($"{q["redirect_uri"]}?code=evil&state=other");
        Assert.Equal(HttpStatusCode.BadRequest, stray.StatusCode);
        Assert.False(signIn.IsCompleted);
        var back = await browser.GetAsync($"{q["redirect_uri"]}?code=good&state={q["state"]}");
        Assert.Equal(HttpStatusCode.OK, back.StatusCode);

        var tokens = await signIn.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("at1", "rt1"), (tokens.AccessToken, tokens.RefreshToken));
        Assert.InRange(tokens.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        Assert.Equal(("authorization_code", "good", q["redirect_uri"]), (forms[0]["grant_type"], forms[0]["code"], forms[0]["redirect_uri"]));
        // PKCE: the token request carries the verifier whose S256 hash went to the authorize page.
        Assert.Equal("S256", q["code_challenge_method"]);
        Assert.Equal(q["code_challenge"], Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(forms[0]["code_verifier"]))));

        var refreshed = await oauth.RefreshAsync("rt1");
        Assert.Equal("at2", refreshed.AccessToken);
        Assert.Equal(("refresh_token", "rt1", "cid"), (forms[1]["grant_type"], forms[1]["refresh_token"], forms[1]["client_id"]));
    }
}
