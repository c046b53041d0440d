using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.Application.Common;

/// <summary>
/// تصویری که کلاینت به صورت data URL (data:image/png;base64,...) یا base64 خام می‌فرستد.
/// </summary>
public static class DataUrlImage
{
    /// <summary>
    /// null stays null (keep the stored picture) and blank text gives an empty array (remove it).
    /// Format and size are checked later by the domain's ImageRules.
    /// </summary>
    public static byte[]? Decode(string? value, string field)
    {
        if (value is null) return null;
        var text = value.Trim();
        if (text.Length == 0) return [];

        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = text.IndexOf(',');
            if (comma < 0 || !text[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                throw new DomainValidationException($"{field} نامعتبر است");
            text = text[(comma + 1)..];
        }

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            throw new DomainValidationException($"{field} نامعتبر است");
        }
    }
}
