using System.Security.Cryptography;
using System.Text;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>The activation server's answer: its outcome, the signed licence when there is one, and a message for the person.</summary>
public sealed record ActivationReply(ActivationOutcome Outcome, string? License, string? Message);

/// <summary>
/// Activation codes: 20 characters of Crockford's base 32 (digits and letters without I, L, O, U),
/// written as four groups of five (ABCDE-FGHJK-MNPQR-STVWX), and the timing of activated licences.
/// </summary>
public static class Activation
{
    public const int Length = 20;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>How long after its signing an installation fetches its licence again.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(1);

    /// <summary>A stored licence older than this is signed anew on the next fetch.</summary>
    public static readonly TimeSpan ResignAfter = TimeSpan.FromDays(1);

    /// <summary>How long an activated licence works without reaching the sales site again.</summary>
    public static readonly TimeSpan OnlineLease = TimeSpan.FromDays(30);

    /// <summary>A code moves to another computer at most three times in this window: a year.</summary>
    public static readonly TimeSpan TransferWindow = TimeSpan.FromDays(365);

    public static string NewCode() => Format(new string(RandomNumberGenerator.GetItems<char>(Alphabet, Length)));

    /// <summary>The code without separators and in capitals, or null when it is not a code.</summary>
    public static string? Normalize(string? code)
    {
        var text = new string((code ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());
        return text.Length == Length && text.All(c => Alphabet.Contains(c)) ? text : null;
    }

    /// <summary>A code in its four groups of five.</summary>
    public static string Format(string code) =>
        Normalize(code) is { } n ? string.Join('-', n.Chunk(5).Select(g => new string(g))) : code;

    /// <summary>Only the last group shows, enough to tell codes apart on a screen.</summary>
    public static string Masked(string code) =>
        Normalize(code) is { } n ? "*****-*****-*****-" + n[^5..] : "";

    /// <summary>What the sales site keeps of a normalized code: its SHA-256 in lowercase hex.</summary>
    public static string Hash(string normalized) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
}
