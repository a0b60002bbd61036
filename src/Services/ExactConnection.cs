using MelveVo.Plugin.Misc.ExactOnline.Domain;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Everything the Exact service needs to talk to one Exact Online administration for one store.
/// The client is store scoped: each store that should post to its own Exact administration has its own set of credentials
/// and its own division.
/// </summary>
public class ExactConnection
{
    public int StoreId { get; set; }

    /// <summary>The Exact cloud the administration is hosted in. Drives only the API base url.</summary>
    public ExactRegion Region { get; set; }

    /// <summary>The Exact Online API base url, derived from the region.</summary>
    public string BaseUrl => ExactOnlineDefaults.GetRegionBaseUrl(Region);

    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string RefreshToken { get; set; }
    public string AccessToken { get; set; }
    public DateTime? AccessTokenExpiresOnUtc { get; set; }

    /// <summary>Exact division (administration id).</summary>
    public int Division { get; set; }

    /// <summary>Persists refreshed tokens back into the settings the connection was built from.</summary>
    public Func<string, string, DateTime, Task> SaveTokensAsync { get; set; }

    /// <summary>
    /// Re-reads the store's settings and returns the tokens currently stored there.
    /// </summary>
    public Func<Task<(string RefreshToken, string AccessToken, DateTime? ExpiresOnUtc)>> ReloadTokensAsync { get; set; }

    /// <summary>True when the store has the OAuth2 client credentials (client id / secret) the authorize step needs.</summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    /// <summary>True when an access token can be obtained through the refresh token.</summary>
    public bool CanAuthorize => HasCredentials && !string.IsNullOrWhiteSpace(RefreshToken);
}
