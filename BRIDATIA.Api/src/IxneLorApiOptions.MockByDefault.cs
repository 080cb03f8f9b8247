namespace BRIDATIA.Api;

/// <summary>
/// Plain settable properties, so configuration can overwrite any default.
/// </summary>
public sealed class IxneLorApiOptions
{
    /// <summary>Companion device-link API base.</summary>
    public string BaseUrl { get; set; } = "https://gamesite.example/api/companion/v1";

    /// <summary>
    /// Sent as clientId in the device login and polling bodies; the authorization-code settings use
    /// OAuthClientId instead.
    /// </summary>
    public string ClientId { get; set; } = "YOUR_CLIENT_ID";

    // --- OAuth2 Authorization Code ---
    public string OAuthAuthorizeUrl { get; set; } = "https://gamesite.example/oauth/authorize/";
    /// <summary>
    /// OAuth endpoints are configured apart from BaseUrl and are not joined to it.
    /// </summary>
    public string OAuthTokenUrl { get; set; } = "https://gamesite.example/oauth/token/";
    public string OAuthClientId { get; set; } = "YOUR_OAUTH_CLIENT_ID";
    /// <summary>
    /// One string; under OAuth2, several scopes would be space-separated.
    /// </summary>
    public string OAuthScopes { get; set; } = "hearthcollection";

    /// <summary>Identifies the desktop app on Valrefen realtime connections.</summary>
    public string AppSlug { get; set; } = "companion";
    public string AppVersion { get; set; } = "0.0.0";

    /// <summary>WebSocket endpoint of Valrefen.</summary>
    public string RealtimeUrl { get; set; } = "wss://valrefen.gamesite.example/";

    /// <summary>Gamestats feed intake endpoint.</summary>
    public string FeedSubmitUrl { get; set; } = "https://gamesite.example/api/gamestats/feed/";

    /// <summary>Platform news API (v2 Content).</summary>
    public string NewsApiUrl { get; set; } = "https://gamesite.example/api/v2/content/news";

    /// <summary>Session API (v2 Me).</summary>
    public string MeUrl { get; set; } = "https://gamesite.example/api/v2/me";

    /// <summary>
    /// When true, a local mock stands in for the hosted backend.
    /// </summary>
    public bool UseMockBackend { get; set; } = true;
}
