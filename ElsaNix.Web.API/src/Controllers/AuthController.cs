/*
 * Handles login, password change, token refresh and logout over HTTP. The credential and token
 * work goes to IAuthFacade, and the refresh token is kept in a cookie through RefreshTokenCookie.
 * Login, change-password and refresh each pass the facade's LoginResponseDto to
 * RefreshTokenCookie.Write before returning it in an ApiResponse. Refresh and logout get the token
 * from RefreshTokenCookie.Read, which is given the cookie context and the optional body, and the
 * cookie is deleted after logout or when a refresh token is rejected. Every action logs through
 * Serilog with UserName and IP taken from HttpContext.Items.
 */
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.API.Filters;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Models.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System.Security.Claims;
namespace ElsaNix.Web.API.Controllers;

[Route("api/Auth")]
[ApiController]
[AlwaysAvailable]
public class AuthController : ControllerBase
{
    private readonly IAuthFacade _facade;
    private readonly RefreshTokenCookie _refreshCookie;

    public AuthController(ILogger<AuthController> logger, IAuthFacade facade, RefreshTokenCookie refreshCookie, IHttpContextAccessor httpContextAccessor)
    {
        _facade = facade;
        _refreshCookie = refreshCookie;
    }

    /// <summary>
    /// ورود و دریافت توکن
    /// </summary>
    [HttpPost("login")]
    [AllowAnonymous]
    [EnableRateLimiting("Login")]
    [SwaggerOperation(Summary = "ورود و دریافت توکن")]
    public async Task<IActionResult> Login([FromBody] LoginRequestDto dto, CancellationToken ct)
    {
        // The ?.ToString() call turns a null Items entry into a null log property instead of
        // throwing; each action reads the same pair again.
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        // Only dto.UserName is logged, not the whole dto, so the other request fields stay out of
        // the log.
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Auth/Login] Input: {LoginUserName}", dto.UserName);

        // If the facade call fails, the exception leaves the action here, so the cookie write, the
        // response and the success log below run only after LoginAsync returns.
        var result = await _facade.LoginAsync(dto, ct);

        // The facade result goes to RefreshTokenCookie before the body is built, so the client
        // gets the refresh token as a cookie alongside the JSON response.
        _refreshCookie.Write(HttpContext, result);

        var response = new ApiResponse<LoginResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetAuthMessage(StatusCodes.Status200OK),
            Result = PublicMethods.GetSafeResult(result)
        };

        // The result?.ExpiresAt form lets a null result log an empty expiry instead of throwing,
        // whereas ChangePassword and Refresh read result.ExpiresAt directly.
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Auth/Login] Output: login succeeded for {LoginUserName}, token expires at {ExpiresAt}", dto.UserName, result?.ExpiresAt);
        return Ok(response);
    }

    /// <summary>
    /// تغییر رمز عبور کاربر جاری و دریافت توکن جدید
    /// </summary>
    [HttpPost("change-password")]
    [AllowWhenPasswordChangeRequired]
    [EnableRateLimiting("Login")]
    [SwaggerOperation(Summary = "تغییر رمز عبور کاربر جاری و دریافت توکن جدید")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequestDto dto, CancellationToken ct)
    {
        var userName = HttpContext.Items["UserName"]?.ToString();
        var ip = HttpContext.Items["IP"]?.ToString();
        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Request")
            .Information("[Auth/ChangePassword] Input: password change requested");
        // The user id comes from the NameIdentifier claim of the authenticated principal, never
        // from the request body.
        var claim = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Example: a claim of "42" gives userId 42, while a missing or non-numeric claim fails
        // TryParse and returns 401 before the facade is called.
        if (!int.TryParse(claim, out var userId)){ return Unauthorized(); }
        var result = await _facade.ChangePasswordAsync(userId, dto, ct);
        // The password change produces a new token result, which replaces the refresh cookie just
        // as a login does.
        _refreshCookie.Write(HttpContext, result);

        Log.ForContext("UserName", userName).ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Auth/ChangePassword] Output: password changed for user {UserId}, token expires at {ExpiresAt}", userId, result.ExpiresAt);
        return Ok(new ApiResponse<LoginResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetChangePasswordMessage(StatusCodes.Status200OK),
            Result = PublicMethods.GetSafeResult(result)
        });
    }

    /// <summary>
    /// تمدید نشست: توکن جدید با refresh token از کوکی fa_rt یا بدنه (توکن تمدید قبلی باطل می‌شود)
    /// </summary>
    [HttpPost("refresh")]
    [AllowAnonymous]
    [EnableRateLimiting("Refresh")]
    [SwaggerOperation(Summary = "تمدید نشست: توکن جدید با refresh token از کوکی fa_rt یا بدنه (توکن تمدید قبلی باطل می‌شود)")]
    public async Task<IActionResult> Refresh([FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] RefreshTokenRequestDto? dto, CancellationToken ct)
    {
        var ip = HttpContext.Items["IP"]?.ToString();
        // Declared outside the try so it is still assigned after the try/catch, since the catch
        // block always rethrows.
        LoginResponseDto result;
        try
        {
            // Read receives both the HttpContext and the optional body, and
            // EmptyBodyBehavior.Allow lets an empty POST bind dto as null. The token Read returns
            // is wrapped in a new RefreshTokenRequestDto, so the facade gets the same shape
            // wherever the token came from.
            result = await _facade.RefreshAsync(new RefreshTokenRequestDto { RefreshToken = _refreshCookie.Read(HttpContext, dto) }, ct);
        }
        catch (InvalidRefreshTokenException)
        {
            // Only InvalidRefreshTokenException clears the cookie, so the client stops sending a
            // token the facade rejected; any other exception leaves the cookie in place.
            _refreshCookie.Delete(HttpContext);
            // The bare throw rethrows the same exception with its original stack trace after the
            // cookie has been removed.
            throw;
        }

        // The newly issued token replaces the previous cookie value.
        _refreshCookie.Write(HttpContext, result);

        Log.ForContext("IP", ip).ForContext("MessageType", "Info")
            .Information("[Auth/Refresh] Output: token refreshed, expires at {ExpiresAt}", result.ExpiresAt);
        return Ok(new ApiResponse<LoginResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetAuthMessage(StatusCodes.Status200OK),
            Result = PublicMethods.GetSafeResult(result)
        });
    }

    /// <summary>
    /// خروج از این دستگاه: باطل کردن refresh token (کوکی fa_rt یا بدنه)
    /// </summary>
    [HttpPost("logout")]
    [AllowAnonymous]
    [EnableRateLimiting("Refresh")]
    [SwaggerOperation(Summary = "خروج از این دستگاه: باطل کردن refresh token (کوکی fa_rt یا بدنه)")]
    public async Task<IActionResult> Logout([FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] RefreshTokenRequestDto? dto, CancellationToken ct)
    {
        // The token is looked up the same way as in Refresh. LogoutAsync runs before Delete, so if
        // it throws, the cookie is left as it was.
        await _facade.LogoutAsync(new RefreshTokenRequestDto { RefreshToken = _refreshCookie.Read(HttpContext, dto) }, ct);
        _refreshCookie.Delete(HttpContext);
        Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString()).ForContext("IP", HttpContext.Items["IP"]?.ToString()).ForContext("MessageType", "Info")
            .Information("[Auth/Logout] Output: refresh token revoked");
        return Ok(new ApiResponse<string>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "از حساب خارج شدید",
            Result = PublicMethods.GetSafeResult("ok")
        });
    }
}
