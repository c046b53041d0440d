/*
 * Keeps platform admin accounts in a JSON file whose path comes from options, and signs admins in
 * with a bcrypt password plus an authenticator code or a single-use backup code. Every change, and
 * every sign-in, goes through Change: it takes one static lock, reads the whole file, runs the
 * edit on that list and writes it back through a temp file. Only Find reads through a cache, keyed
 * by the file's last-write time and cleared by Save. Authenticator keys are stored wrapped by
 * Protect, and Unprotect opens a key only on the same kind of system that wrote it: Windows or
 * not.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BCrypt.Net;
using ElsaNix.Web.API.Tenancy;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Admin;

public sealed record AdminCredentials(string UserName, string Password, string TotpKey,
    string TotpUri, IReadOnlyList<string> BackupCodes);

public enum AdminSignInStatus { Ok, BadCredentials, Locked }

public sealed record AdminSignInResult(AdminSignInStatus Status, AdminAccount? Account = null,
    DateTime? LockedUntilUtc = null, bool UsedBackupCode = false, int BackupCodesLeft = 0);

public sealed class AdminAccountException(string message) : Exception(message);

public sealed partial class AdminAccounts(IOptionsMonitor<PlatformAdminOptions> options)
{
    public const string Issuer = "ElsaNix Admin";
    public const int MinPasswordLength = 12;
    public const int BackupCodeCount = 10;

    /// <summary>How far a phone's clock may stand from the server's and still be believed — once,
    /// when the code does not verify on its own.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(26);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Static, so every instance in the process queues on the same lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>Answered for names that do not exist, so a failed sign-in takes as long
    /// whatever was wrong.</summary>
    private static readonly string DummyHash = BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Extra input to both DPAPI calls; keys protected with one value cannot be unprotected with
    /// another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElsaNix.PlatformAdmin.Totp");

    /// <summary>The file's stamp as loaded — while it is unchanged, nothing is read from disk twice.</summary>
    private (DateTime Stamp, List<AdminAccount> Accounts)? _cache;

    /// <summary>
    /// A lowercase letter then 2 to 29 more, so 3 to 30 characters; Create trims and lowercases
    /// first, so " Ali.R " becomes "ali.r" and passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9._-]{2,29}$")]
    private static partial Regex UserNamePattern();

    /// <summary>
    /// Read from CurrentValue on every use, so a changed setting applies from the next call; an
    /// unset file throws here.
    /// </summary>
    public string Path => System.IO.Path.GetFullPath(
        options.CurrentValue.AccountsFile ?? throw new InvalidOperationException("PlatformAdmin:AccountsFile is not set"));

    public IReadOnlyList<AdminAccount> List() => Read().OrderBy(a => a.UserName, StringComparer.Ordinal).ToList();

    public AdminAccount? Find(string userName)
    {
        var file = Path;
        // A missing file gets DateTime.MinValue, so an empty list cached then is reused until the
        // file appears.
        var stamp = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
        // The cached list is reused only while the stamp is equal; any write to the file, in this
        // process or another, moves the stamp and forces a fresh Read.
        _cache = _cache is { Stamp: var s } && s == stamp ? _cache.Value : (stamp, Read());
        return _cache.Value.Accounts.FirstOrDefault(a => a.UserName == userName);
    }

    public AdminCredentials Create(string userName)
    {
        userName = userName.Trim().ToLowerInvariant();
        if (!UserNamePattern().IsMatch(userName))
            throw new AdminAccountException("نام کاربری: ۳ تا ۳۰ حرف کوچک انگلیسی، عدد، نقطه، خط تیره یا زیرخط، با حرف شروع شود");
        return Change(accounts =>
        {
            // The duplicate check runs on the list read under the lock, so two concurrent Creates
            // of one name cannot both add it.
            if (accounts.Any(a => a.UserName == userName)) throw new AdminAccountException($"مدیر «{userName}» از قبل هست");
            var account = new AdminAccount { UserName = userName, CreatedUtc = DateTime.UtcNow };
            accounts.Add(account);
            // NewCredentials fills in the account already in the list, so Change saves only the
            // hashes; the plain password and codes leave only in the returned record.
            return NewCredentials(account);
        });
    }

    /// <summary>A new password, authenticator key and backup codes for an existing admin.</summary>
    public AdminCredentials Reset(string userName) => Change(accounts => NewCredentials(Get(accounts, userName)));

    public void Unlock(string userName) => Change(accounts =>
    {
        var account = Get(accounts, userName);
        account.Failures = 0;
        account.LockedUntilUtc = null;
        // The value is unused; Change needs some result.
        return true;
    });

    /// <remarks>Read, decide and write under the one lock — a read outside it can be given an
    /// account that is removed by a change made meanwhile.</remarks>
    public void Delete(string userName) => Change(accounts => accounts.Remove(Get(accounts, userName)));

    /// <remarks>Password and an authenticator or backup code; too many failures shut the admin out
    /// for a while. Takes the same lock as every change, end to end.</remarks>
    public AdminSignInResult SignIn(string userName, string? password, string? code, string? ip, DateTime nowUtc, DateTime? clientUtc = null)
    {
        // A null name becomes "", which Create's pattern rejects, so it takes the unknown-name
        // path.
        userName = userName?.Trim().ToLowerInvariant() ?? "";
        // Change always saves, so a failed attempt's count and lockout are written to the file
        // before the result is returned.
        return Change(accounts =>
        {
        var account = accounts.FirstOrDefault(a => a.UserName == userName);
        if (account is null)
        {
            // The result is discarded; only the time the check takes matters. Unknown names count
            // no failures.
            BCrypt.Net.BCrypt.Verify(password ?? "", DummyHash);
            return new AdminSignInResult(AdminSignInStatus.BadCredentials);
        }
        // Checked before the password, so during a lockout even correct credentials give Locked
        // and add no failure.
        if (account.LockedUntilUtc is { } locked && locked > nowUtc)
            return new AdminSignInResult(AdminSignInStatus.Locked, LockedUntilUtc: locked);

        var passwordOk = BCrypt.Net.BCrypt.Verify(password ?? "", account.PasswordHash);
        // The second factor is tried only after a right password, so a wrong password never spends
        // a backup code or moves the stored step.
        var factor = passwordOk ? SecondFactor(account, code, nowUtc, clientUtc) : null;
        if (factor is null)
        {
            account.Failures++;
            // With MaxFailures 5, the fifth failure resets the count to 0 and locks for
            // LockoutMinutes; once the lock passes, five more failures are needed to lock again.
            if (account.Failures >= options.CurrentValue.MaxFailures)
            {
                account.Failures = 0;
                account.LockedUntilUtc = nowUtc.AddMinutes(options.CurrentValue.LockoutMinutes);
                return new AdminSignInResult(AdminSignInStatus.Locked, LockedUntilUtc: account.LockedUntilUtc);
            }
            return new AdminSignInResult(AdminSignInStatus.BadCredentials);
        }

        account.Failures = 0;
        account.LockedUntilUtc = null;
        account.LastLoginUtc = nowUtc;
        account.LastLoginIp = ip;
        account.ClockSkewSeconds = Skew(nowUtc, clientUtc);
        return new AdminSignInResult(AdminSignInStatus.Ok, account, UsedBackupCode: factor.Value,
            BackupCodesLeft: account.BackupCodes.Count);
        });
    }

    /// <remarks>A 6-digit code is an authenticator code and its step is kept; anything else
    /// is a recovery code and is spent on use.</remarks>
    /// <returns>null = neither; false = authenticator; true = recovery code.</returns>
    private static bool? SecondFactor(AdminAccount account, string? code, DateTime nowUtc, DateTime? clientUtc)
    {
        // "ABCD-EFGH" becomes "abcdefgh", the dash-free form NewCredentials hashed; any
        // 6-character input is tried only as an authenticator code, never as a backup code.
        var text = code?.Replace(" ", "").Replace("-", "").Trim().ToLowerInvariant() ?? "";
        if (text.Length == 6)
        {
            var secret = Unprotect(account.TotpSecret);
            var step = Totp.Verify(secret, text, nowUtc, account.LastTotpStep);
            // A phone whose clock drifts gets one more try at its own time, within MaxClockSkew.
            if (step is null && clientUtc is { } client && (client - nowUtc).Duration() <= MaxClockSkew)
                step = Totp.Verify(secret, text, client, account.LastTotpStep);
            if (step is null) return null;
            // The accepted step is stored and passed to every later Verify as the last one used.
            account.LastTotpStep = step.Value;
            return false;
        }
        if (text.Length == 0) return null;
        var hash = Hash(text);
        // Both sides are SHA-256 hex from Hash, so the decoded byte arrays are of equal length for
        // the fixed-time compare.
        var match = account.BackupCodes.FirstOrDefault(h => CryptographicOperations.FixedTimeEquals(Convert.FromHexString(h), Convert.FromHexString(hash)));
        if (match is null) return null;
        account.BackupCodes.Remove(match);
        return true;
    }

    /// <summary>Whole seconds, positive when the admin's clock is ahead; a gap of a minute or less,
    /// or one beyond MaxClockSkew, counts as none.</summary>
    private static int Skew(DateTime nowUtc, DateTime? clientUtc)
    {
        // Client 40 s ahead gives 0; 90 s ahead gives 90; 5 minutes behind gives -300; 30 hours
        // ahead gives 0.
        if (clientUtc is not { } client || (client - nowUtc).Duration() <= TimeSpan.FromMinutes(1) || (client - nowUtc).Duration() > MaxClockSkew)
            return 0;
        return (int)(client - nowUtc).TotalSeconds;
    }

    /// <summary>Needs the current password and a second factor; the change is stamped.</summary>
    public void ChangePassword(string userName, string? current, string? code, string newPassword, DateTime nowUtc, DateTime? clientUtc = null)
    {
        // Checked before taking the lock: "aaaaaabbbbbb" is long enough but has only 2 distinct
        // characters, so it is refused.
        if (newPassword is null || newPassword.Length < MinPasswordLength || newPassword.Distinct().Count() < 6)
            throw new AdminAccountException($"رمز تازه دست‌کم {MinPasswordLength} نویسه و نه تکراری باشد");
        Change(accounts =>
        {
            var account = Get(accounts, userName);
            // Throwing inside Change skips Save, so nothing is written; failures are not counted
            // here as they are in SignIn. A backup code used on success is spent and saved.
            if (!BCrypt.Net.BCrypt.Verify(current ?? "", account.PasswordHash) || SecondFactor(account, code, nowUtc, clientUtc) is null)
                throw new AdminAccountException("رمز فعلی یا کد تأیید درست نیست");
            // Failures and any lockout are left as they are.
            account.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword, MinPasswordLength);
            account.CredentialsChangedUtc = nowUtc;
            return true;
        });
    }

    private static AdminCredentials NewCredentials(AdminAccount account)
    {
        // The first 20 characters of a generated secret become the new password.
        var password = TenantProvisioner.Secrets.SqlPassword()[..20];
        var secret = Totp.NewSecret();
        var backupCodes = new List<string>();
        for (var i = 0; i < BackupCodeCount; i++) backupCodes.Add(NewBackupCode());

        account.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password, MinPasswordLength);
        account.TotpSecret = Protect(secret);
        // Reset to 0 so the new key's codes are not compared against the old key's last step.
        account.LastTotpStep = 0;
        // Stored as SHA-256 hex of the dash-free code, matching how SecondFactor normalizes input.
        account.BackupCodes = backupCodes.Select(c => Hash(c.Replace("-", ""))).ToList();
        account.Failures = 0;
        account.LockedUntilUtc = null;
        // Uses the clock here rather than a caller's time, unlike ChangePassword.
        account.CredentialsChangedUtc = DateTime.UtcNow;
        // Group splits the base32 key into blocks of four, e.g. 32 characters into eight
        // space-separated blocks; a last block may be shorter.
        return new AdminCredentials(account.UserName, password, Group(Totp.ToBase32(secret)),
            Totp.Uri(Issuer, account.UserName, secret), backupCodes);
    }

    private static string NewBackupCode()
    {
        const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789"; // no look-alikes
        // Eight independent draws from the 31-letter alphabet; the dash is added only for display.
        var chars = Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray();
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    private static string Group(string key) => string.Join(' ', key.Chunk(4).Select(c => new string(c)));
    private static string Hash(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// Normalizes the name so callers may pass any case or spacing; the error quotes the raw input.
    /// </summary>
    private static AdminAccount Get(List<AdminAccount> accounts, string userName) =>
        accounts.FirstOrDefault(a => a.UserName == userName.Trim().ToLowerInvariant())
        ?? throw new AdminAccountException($"مدیری با نام «{userName}» نیست");

    private const string Plain = "plain:";

    private const string Dpapi = "dpapi:";

    /// <summary>
    /// The prefix records how the key was wrapped, so Unprotect can pick the matching unwrap.
    /// </summary>
    public static string Protect(byte[] secret) =>
        OperatingSystem.IsWindows()
            ? Dpapi + Convert.ToBase64String(ProtectedData.Protect(secret, Entropy, DataProtectionScope.LocalMachine))
            : Plain + Convert.ToBase64String(secret);

    public static byte[] Unprotect(string stored)
    {
        // A "dpapi:" key read off Windows, or a "plain:" key read on Windows, matches neither
        // branch and reaches the throw.
        if (stored.StartsWith(Dpapi, StringComparison.Ordinal) && OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(Convert.FromBase64String(stored[Dpapi.Length..]), Entropy, DataProtectionScope.LocalMachine);
        if (stored.StartsWith(Plain, StringComparison.Ordinal) && !OperatingSystem.IsWindows())
            return Convert.FromBase64String(stored[Plain.Length..]);
        throw new InvalidOperationException("The authenticator key of this admin cannot be read on this computer; reset it with the admin command");
    }

    private List<AdminAccount> Read()
    {
        var file = Path;
        // A missing or blank file counts as no accounts, so the first Create writes the file.
        if (!File.Exists(file)) return [];
        var text = File.ReadAllText(file);
        if (string.IsNullOrWhiteSpace(text)) return [];
        return JsonSerializer.Deserialize<AccountsDocument>(text, Json)?.Admins ?? [];
    }

    /// <summary>One lock from the read through the write.</summary>
    private T Change<T>(Func<List<AdminAccount>, T> change)
    {
        lock (Gate)
        {
            var accounts = Read();
            // If change throws, Save is skipped and the file stays as it was.
            var result = change(accounts);
            Save(accounts);
            return result;
        }
    }

    private void Save(List<AdminAccount> accounts)
    {
        var file = Path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new AccountsDocument { Admins = accounts }, Json));
        // The full document goes to the temp file first and then replaces the target in one move,
        // so readers see the old file or the new one whole.
        File.Move(temp, file, overwrite: true);
        // Find reloads on its next call even if the stamp has not moved.
        _cache = null; // the next read will know it by its stamp
    }

    /// <summary>
    /// Web defaults use camelCase names, so the list sits under an "admins" property in the file.
    /// </summary>
    private sealed class AccountsDocument
    {
        public List<AdminAccount> Admins { get; set; } = [];
    }
}
