namespace BRIDATIA.Api
{
    /// <summary>
    /// Backend endpoints and client settings. They're configurable so that changed
    /// URLs don't need a new build.
    /// </summary>
    public sealed class IxneLorApiOptions
    {
        /// <summary>Companion API base; request paths are appended to it.</summary>
        public string BaseUrl { get; set; } = "https://companion-site.example/api/v2/companion";

        /// <summary>Client id sent with device login.</summary>
        public string ClientId { get; set; } = "YOUR_CLIENT_ID";

        /// <summary>OAuth endpoints and client registration.</summary>
        public string OAuthAuthorizeUrl { get; set; } = "https://companion-site.example/oauth/authorize/";

        /// <summary>
        /// OAuth token endpoint, paired with the authorize URL above.
        /// </summary>
        public string OAuthTokenUrl { get; set; } = "https://companion-site.example/oauth/token/";

        public string OAuthClientId { get; set; } = "YOUR_OAUTH_CLIENT_ID";

        public string OAuthScopes { get; set; } = "hearthcollection";

        /// <summary>Slug sent in the realtime hello handshake.</summary>
        public string AppSlug { get; set; } = "companion";

        /// <summary>
        /// Sent as the version in the realtime hello.
        /// </summary>
        public string AppVersion { get; set; } = "0.0.0";

        /// <summary>WebSocket endpoint for realtime events.</summary>
        public string RealtimeUrl { get; set; } = "wss://realtime.companion-site.example/";

        public string FeedSubmitUrl { get; set; } = "https://companion-site.example/api/gamestats/feed/";

        public string NewsApiUrl { get; set; } = "https://companion-site.example/api/v2/content/news";

        /// <summary>Current user endpoint.</summary>
        public string MeUrl { get; set; } = "https://companion-site.example/api/v2/me";

        public bool UseMockBackend { get; set; }

        /// <summary>
        /// A copy whose every URL keeps its path but takes the given http(s) origin (ws/wss for
        /// <see cref="RealtimeUrl"/>), e.g. "http://127.0.0.1:5080" for a server on this machine.
        /// </summary>
        public IxneLorApiOptions WithOrigin(string origin)
        {
            var o = new Uri(origin);
            string Move(string url, string scheme) =>
                new UriBuilder(url) { Scheme = scheme, Host = o.Host, Port = o.Port }.Uri.AbsoluteUri;
            var copy = (IxneLorApiOptions)MemberwiseClone();
            copy.BaseUrl = Move(BaseUrl, o.Scheme);
            copy.OAuthAuthorizeUrl = Move(OAuthAuthorizeUrl, o.Scheme);
            copy.OAuthTokenUrl = Move(OAuthTokenUrl, o.Scheme);
            copy.RealtimeUrl = Move(RealtimeUrl, o.Scheme == Uri.UriSchemeHttps ? "wss" : "ws");
            copy.FeedSubmitUrl = Move(FeedSubmitUrl, o.Scheme);
            copy.NewsApiUrl = Move(NewsApiUrl, o.Scheme);
            copy.MeUrl = Move(MeUrl, o.Scheme);
            return copy;
        }
    }
}
