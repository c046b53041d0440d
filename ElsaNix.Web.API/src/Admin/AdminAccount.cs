/*
 * Holds an administrator's password hash, TOTP secret and step, failure count, lockout time,
 * backup codes and last-login details as a mutable data object with no logic of its own.
 */
namespace ElsaNix.Web.API.Admin
{
    public sealed class AdminAccount
    {
        public string UserName { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string TotpSecret { get; set; } = string.Empty;
        public long LastTotpStep { get; set; }
        public int Failures { get; set; }
        /// <summary>
        /// Null means no lockout time is recorded, as distinct from any actual time.
        /// </summary>
        public DateTime? LockedUntilUtc { get; set; }
        public List<string> BackupCodes { get; set; } = new();

        public DateTime CreatedUtc { get; set; }

        public DateTime CredentialsChangedUtc { get; set; }

        public DateTime? LastLoginUtc { get; set; }
        public string? LastLoginIp { get; set; }

        public int ClockSkewSeconds { get; set; }
    }
}
