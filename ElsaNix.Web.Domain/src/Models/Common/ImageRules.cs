using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.Domain.Models.Common;

/// <summary>
/// Rules for the catalog images and the seller logo: PNG, JPEG, GIF or WebP, recognised by their
/// leading bytes, of at most 300 KiB (Seller.MaxLogoBytes).
/// </summary>
public static class ImageRules
{
    public const int MaxBytes = Entities.Org.Seller.MaxLogoBytes;

    /// <summary>
    /// The content type of the image, or null when the bytes are not one of the accepted formats.
    /// </summary>
    public static string? ContentType(byte[] bytes)
    {
        ReadOnlySpan<byte> b = bytes;
        if (b.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return "image/png";
        if (b.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
            return "image/jpeg";
        if (b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8))
            return "image/gif";
        if (b.Length >= 12 && b.StartsWith("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        return null;
    }

    /// <summary>
    /// Returns the content type of an accepted image; throws with the label in the message when the
    /// image is empty, too large or of another format.
    /// </summary>
    public static string Validate(byte[] bytes, string label)
    {
        if (bytes is not { Length: > 0 })
            throw new DomainValidationException($"{label} خالی است");
        if (bytes.Length > MaxBytes)
            throw new DomainValidationException($"حجم {label} حداکثر {MaxBytes / 1024} کیلوبایت است");
        return ContentType(bytes)
            ?? throw new DomainValidationException($"{label} باید PNG، JPEG، GIF یا WebP باشد");
    }

    /// <summary>
    /// A version number for cache-busting image links: the ticks of the last update, null when the
    /// owner has no image.
    /// </summary>
    public static long? Version(DateTime? updatedAtUtc) => updatedAtUtc?.Ticks;
}
