using System.Text;
using System.Text.Json;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// Produces and reads license files.
///
/// The exact serialized payload bytes are what is signed, behind a fixed prefix. The envelope
/// around them is not signed by itself, so a license can be re-carried (different indentation or
/// line breaks) without becoming another license. The payload is never rebuilt for verification.
/// </summary>
public static class LicenseFile
{
    /// <summary>The file identity inside the wrapper, so a text card is recognised as a license.</summary>
    public const string Format = "elsanix-license";

    /// <summary>The first version of the payload.</summary>
    public const int FileVersion = 1;

    /// <summary>The version a licence issued through activation carries.</summary>
    public const int ActivationVersion = 2;

    /// <summary>The version servers write. Reading accepts every version up to this one.</summary>
    public const int CurrentVersion = ActivationVersion;

    /// <summary>The source a subscription read from a licence reports.</summary>
    public const string Source = "license";

    /// <summary>The largest file that will be read. A signed payload is a few hundred bytes.</summary>
    public const int MaxLength = 16 * 1024;

    /// <summary>
    /// Every signature covers these bytes, and they stay the same for every payload version.
    /// Changing them makes every licence already issued fail verification.
    /// </summary>
    private static readonly byte[] SignaturePrefix = Encoding.UTF8.GetBytes("elsanix-license-v1\n");

    /// <summary>
    /// The payload is serialized and deserialized with these same options. Web defaults give
    /// camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Only the envelope is indented. Its layout is not signed, so it can change freely.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Signs a payload into a license file. <paramref name="privateKey"/> is 32 bytes.</summary>
    public static string Create(LicensePayload payload, byte[] privateKey)
    {
        // These exact bytes are both signed and carried in base64, so Read verifies the same bytes
        // without serializing the payload again.
        var inner = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // KeyId comes from the signing key but is never read back. Verification tries every
        // trusted key instead.
        var envelope = new Envelope
        {
            Format = Format,
            KeyId = Ed25519Keys.KeyId(Ed25519Keys.PublicOf(privateKey)),
            Payload = Convert.ToBase64String(inner),
            Signature = Convert.ToBase64String(Ed25519Keys.Sign(privateKey, Signed(inner)))
        };

        return JsonSerializer.Serialize(envelope, Indented);
    }

    /// <summary>
    /// Reads a license file and checks its signature. It does not check identity or dates: a
    /// signed license may be useless for this server, and the caller must still be able to show
    /// what it says. Use <see cref="Verify"/> before trusting it.
    /// </summary>
    public static LicenseCheck Read(string text, IReadOnlyCollection<byte[]> trustedKeys)
    {
        // With no key to verify against nothing can be valid. This is reported on its own so it is
        // not taken for a bad file.
        if (trustedKeys.Count == 0)
        {
            return LicenseCheck.Fail(LicenseError.NoTrustedKey);
        }

        // The length is checked before any parsing, which bounds the work done on arbitrary input.
        // Empty or whitespace text is malformed.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLength)
        {
            return LicenseCheck.Fail(LicenseError.Malformed);
        }

        Envelope? envelope;
        byte[] inner;
        byte[] signature;

        try
        {
            // Surrounding whitespace and a leading byte-order mark are dropped before parsing.
            envelope = JsonSerializer.Deserialize<Envelope>(text.Trim().TrimStart('\uFEFF'), Json);
            if (envelope is null || envelope.Format != Format)
            {
                return LicenseCheck.Fail(LicenseError.Malformed);
            }

            // Invalid base64 throws FormatException, which is caught below as malformed.
            inner = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or NotSupportedException)
        {
            return LicenseCheck.Fail(LicenseError.Malformed);
        }

        // The signature is checked before the payload is parsed, so unsigned content never reaches
        // the payload deserializer. The order of the trusted keys does not matter.
        var signed = Signed(inner);
        if (!trustedKeys.Any(key => Ed25519Keys.Verify(key, signed, signature)))
        {
            return LicenseCheck.Fail(LicenseError.BadSignature);
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(inner, Json);
        }
        catch (JsonException)
        {
            // A signed payload this version cannot read is treated as coming from a newer one.
            return LicenseCheck.Fail(LicenseError.NewerVersion);
        }

        // A signed JSON literal null deserializes to null.
        if (payload is null)
        {
            return LicenseCheck.Fail(LicenseError.Malformed);
        }

        // The signature authenticates these numbers; understanding them is a separate question.
        // A licence with a plan, feature or limit this version has never heard of is refused
        // rather than silently downgraded.
        if (payload.Version > CurrentVersion
            || payload.PlanDefinition is null
            || payload.ExtraFeatures.Any(f => !Enum.IsDefined((Feature)f))
            || payload.Limits.Keys.Any(l => !Enum.IsDefined((Limit)l)))
        {
            // The payload is returned with the error so its terms can still be shown.
            return LicenseCheck.Fail(LicenseError.NewerVersion, payload);
        }

        return new LicenseCheck(payload, null);
    }

    /// <summary>
    /// Reads and checks a license for this server: signature, that it was issued to this server,
    /// and, when <paramref name="rejectExpired"/> is set, that it is not expired.
    /// </summary>
    public static LicenseCheck Verify(string text, IReadOnlyCollection<byte[]> trustedKeys, string serverId, DateTime nowUtc, bool rejectExpired)
    {
        var check = Read(text, trustedKeys);
        if (!check.IsValid)
        {
            return check;
        }

        var payload = check.Payload!;
        // This runs only after the signature check, so the server id in the payload is
        // authenticated.
        if (!ServerIdentity.SameId(payload.ServerId, serverId))
        {
            return LicenseCheck.Fail(LicenseError.WrongServer, payload);
        }

        // A null ExpiresUtc never expires. Expiry is inclusive: a licence expiring exactly at
        // nowUtc is refused.
        if (rejectExpired && payload.ExpiresUtc is { } expires && expires <= nowUtc)
        {
            return LicenseCheck.Fail(LicenseError.Expired, payload);
        }

        return check;
    }

    private static byte[] Signed(byte[] payload)
    {
        // The prefix comes first, then the payload. For example, the 20 prefix bytes plus a
        // 300-byte payload give 320 signed bytes.
        return [.. SignaturePrefix, .. payload];
    }

    /// <summary>
    /// A missing field keeps its empty default. No format makes the file malformed, and an empty
    /// payload or signature fails verification.
    /// </summary>
    private sealed class Envelope
    {
        public string Format { get; set; } = string.Empty;

        public string KeyId { get; set; } = string.Empty;

        public string Payload { get; set; } = string.Empty;

        public string Signature { get; set; } = string.Empty;
    }
}
