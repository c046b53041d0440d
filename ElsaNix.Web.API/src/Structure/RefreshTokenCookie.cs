using ElsaNix.Web.Application.Dtos.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Structure;

public sealed class RefreshCookieOptions
{
    public const string SectionName = "RefreshCookie";

    /// <summary>
    /// Strict unless the RefreshCookie section says otherwise.
    /// </summary>
    public SameSiteMode SameSite { get; set; } = SameSiteMode.Strict;
}

/// <summary>
/// Where a client keeps the refresh token: a SameSite cookie the browser updates on refresh, or
/// the response body for API callers that send <see cref="TransportHeader"/> = "body".
/// </summary>
public sealed class RefreshTokenCookie(IOptions<RefreshCookieOptions> options)
{
    public const string CookieName = "fa_rt";
    public const string TransportHeader = "X-Token-Transport";
    public const string BodyTransport = "body";
    /// <summary>
    /// The browser sends the cookie only on requests under this path.
    /// </summary>
    private const string CookiePath = "/api/Auth";

    private readonly RefreshCookieOptions _options = options.Value;

    /// <summary>Takes the token out of the response body into the cookie when the client is a browser.</summary>
    public void Write(HttpContext http, LoginResponseDto result)
    {
        // Body-transport callers, and results without a token, keep the response as it is and get
        // no cookie.
        if (WantsBody(http) || string.IsNullOrEmpty(result.RefreshToken))
        {
            return;
        }

        http.Response.Cookies.Append(CookieName, result.RefreshToken, Options(http, result.RefreshTokenExpiresAt));
        // Clears the token from the body so browser script never sees it.
        result.RefreshToken = null;
    }

    /// <summary>The refresh token the caller offered – body first, cookie second.</summary>
    public string Read(HttpContext http, RefreshTokenRequestDto? dto) =>
        string.IsNullOrWhiteSpace(dto?.RefreshToken) ? http.Request.Cookies[CookieName] ?? string.Empty : dto.RefreshToken;

    /// <summary>
    /// Deleting needs the same path as the write, or the browser keeps the cookie.
    /// </summary>
    public void Delete(HttpContext http) =>
        http.Response.Cookies.Delete(CookieName, Options(http, expiresUtc: null));

    /// <summary>
    /// A missing header means cookie transport. The value is compared case-insensitively.
    /// </summary>
    private static bool WantsBody(HttpContext http) =>
        string.Equals(http.Request.Headers[TransportHeader], BodyTransport, StringComparison.OrdinalIgnoreCase);

    private CookieOptions Options(HttpContext http, DateTime? expiresUtc) => new()
    {
        HttpOnly = true,

        // SameSite=None refuses a cookie that is not marked secure, whatever the scheme behind a proxy says.
        Secure = http.Request.IsHttps || _options.SameSite == SameSiteMode.None,
        SameSite = _options.SameSite,
        Path = CookiePath,
        Expires = expiresUtc
    };
}
