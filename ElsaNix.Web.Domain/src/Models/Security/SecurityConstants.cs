/*
 * Fixed names for security: the admin role and user name, claim types, machine error codes and
 * rate-limit policy names. As consts, these values are copied into each assembly that uses them at
 * compile time, so changing one means rebuilding those assemblies.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public static class SecurityConstants
{
    public const string AdminRole = "Admin";


    public const string DefaultAdminUserName = "admin";

    public const string PasswordChangeRequiredClaim = "pwd_change_required";
    public const string PasswordChangeRequiredCode = "PASSWORD_CHANGE_REQUIRED";
    public const string AccountLockedCode = "ACCOUNT_LOCKED";
    public const string TooManyRequestsCode = "TOO_MANY_REQUESTS";
    public const string LoginRateLimitPolicy = "Login";
    public const string RefreshRateLimitPolicy = "Refresh";
    public const string TokenVersionClaim = "tv";
    public const string TenantClaim = "tenant";
    /// <summary>
    /// These two are distinct codes, so a client can tell a bad refresh token from a revoked one.
    /// </summary>
    public const string InvalidRefreshTokenCode = "INVALID_REFRESH_TOKEN";
    public const string TokenRevokedCode = "TOKEN_REVOKED";
    public const string LegacyDefaultAdminPassword = "Admin@123";
    public const int MinPasswordLength = 8;
}
