/*
 * Rejects unacceptable passwords by throwing a `DomainValidationException` whose message describes
 * the first failed rule. The checks run in a fixed order: presence, minimum length, byte size,
 * surrounding whitespace, letter and digit mix, distinct characters, a common-password list, and
 * finally inclusion of the user name.
 */
using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.Domain.Services;

public static class PasswordPolicy
{
    /// <summary>
    /// BCrypt uses only the first 72 bytes of its input. The limit counts UTF-8 bytes, so 40
    /// two-byte letters (80 bytes) are rejected even though they are only 40 characters.
    /// </summary>
    public const int MaxPasswordBytes = 72;
    public const int MinDistinctCharacters = 5;

    /// <summary>
    /// Matching ignores case, so "PASSWORD1" is rejected like "password1".
    /// </summary>
    private static readonly HashSet<string> CommonPasswords = new(StringComparer.OrdinalIgnoreCase)
    {
        "password1", "password12", "password123", "passw0rd", "p@ssw0rd", "p@ssword1",
        "qwerty123", "qwerty1234", "qwer1234", "1qaz2wsx", "1q2w3e4r", "1q2w3e4r5t", "zaq12wsx",
        "abc12345", "abcd1234", "abc123456", "a1b2c3d4", "asdf1234",
        "admin123", "admin1234", "administrator1", "root1234", "test1234", "user1234",
        "welcome1", "welcome123", "iloveyou1", "letmein1", "changeme1", "secret123",
        "master123", "123456789a", "12345678a", "1234567a", "123456abc", "123qweasd",
        "qazwsx123", "iran1234", "tehran123", "irani123", "ali12345",
    };

    public static void Validate(string? password, string? userName = null)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new DomainValidationException("رمز عبور الزامی است");
        if (password.Length < Models.Security.SecurityConstants.MinPasswordLength)
            throw new DomainValidationException("رمز عبور باید حداقل 8 کاراکتر باشد");
        if (System.Text.Encoding.UTF8.GetByteCount(password) > MaxPasswordBytes)
            throw new DomainValidationException("رمز عبور خیلی طولانی است (حداکثر 72 حرف و عدد انگلیسی)");

        if (password.Trim().Length != password.Length)
            throw new DomainValidationException("رمز عبور نباید با فاصله شروع یا تمام شود");

        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            throw new DomainValidationException("رمز عبور باید هم حرف و هم عدد داشته باشد");

        // Counts distinct characters with case-sensitive comparison. For example, "aaaa1111" has 2
        // and fails.
        if (password.Distinct().Count() < MinDistinctCharacters)
            throw new DomainValidationException($"رمز عبور باید حداقل {MinDistinctCharacters} کاراکتر متفاوت داشته باشد");

        // "Admin@123" is matched with exact case, separately from the case-insensitive list.
        if (password == "Admin@123" || CommonPasswords.Contains(password))
            throw new DomainValidationException("این رمز عبور رایج است و مجاز نیست");

        var name = userName?.Trim();
        // Names shorter than 3 characters after trimming are not checked. Longer ones are matched
        // inside the password regardless of case.
        if (name is { Length: >= 3 } && password.Contains(name, StringComparison.OrdinalIgnoreCase))
            throw new DomainValidationException("رمز عبور نباید شامل نام کاربری باشد");
    }
}
