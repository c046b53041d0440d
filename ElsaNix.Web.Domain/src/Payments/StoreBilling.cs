using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElsaNix.Web.Domain.Payments;

/// <summary>
/// Checks purchase receipts from the two Android stores against their RSA public keys.
/// </summary>
public static class StoreBilling
{
    public const string BazaarStore = "bazaar";
    public const string MyketStore = "myket";

    public const string PackageName = "YOUR_APP_PACKAGE_NAME";

    //Every shop verifies with the same key. It is the public half, so it is
    //kept in code rather than in config.
    public const string BazaarPublicKey =
        "MIHNMA0GCSqGSIb3DQEBAQUAA4G7ADCBtwKBrwDGKtzk3IALpwKr4cEZEbBHJM/+22hb1i7ZA7zjp5dLuWu6iC8krW4rQ/gnL1Di2LJwZdF0miSiotrMhU8+1EwP3VYvsawXUEMschne/2xg+2er23YEIh5z6gBpiDjTcYOyUZ/GKXCV8PYtEcCoKUxjjtWaK/CVRzYU6ZPVp6ipH63i0yUTM/8ZLVahddlEV4F5n52H6wQILU4YblnrBWEmRcyAiG3X1tu5RBvwb80CAwEAAQ==";

    public const string MyketPublicKey =
        "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCUYDzKUmztE5svLJ4e9P9fO/HhkA+hAQefZEeoAMZHya+FVjnui5FBbJkNczGiTwbG9qtnAKj0IVMf/DJNRyf41uCjOk1a4fruwMc1fcYArbd6UZK+yHQd9/5BKdNYp4aFYvsN278oXHdnNEojoq3SUVznbHI0cDIINd4c12ftvQIDAQAB";

    /// <summary>
    /// Exact, case-sensitive match; "Bazaar" is not accepted.
    /// </summary>
    public static bool IsStore(string store) => store is BazaarStore or MyketStore;

    /// <summary>
    /// For example, ("Gold", 6) gives "gold_6". Months are not range-checked.
    /// </summary>
    public static string ProductId(string planCode, int months)
        => $"{planCode.ToLowerInvariant()}_{months}";

    public sealed record Receipt(string PackageName, string ProductId, string PurchaseToken, string? OrderId,
        string? Payload, int PurchaseState, long PurchaseTime);

    //Only the client can finish a store purchase, which makes the receipt
    //exactly as reliable as the phone it came from. The signature is what the
    //store signed with the key that only the store holds, and whether the
    //payload names a payment this server started is the rest of the test --
    //a valid receipt for six months verifies as readily as one for a month,
    //so without the second check a cheap receipt activates an expensive plan.
    public static Receipt? Verify(string publicKeyBase64, string purchaseData, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrEmpty(purchaseData) ||
            string.IsNullOrWhiteSpace(signatureBase64))
            return null;

        try
        {
            using var rsa = RSA.Create();
            // The key is base64 DER SubjectPublicKeyInfo. Bad base64 throws FormatException, which
            // is caught below.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64.Trim()), out _);
            // The signature covers the exact UTF-8 bytes of purchaseData, SHA-1 with PKCS#1 v1.5,
            // so any reformatting fails. Parsing happens only after this passes.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(purchaseData), Convert.FromBase64String(signatureBase64.Trim()),
                    HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
                return null;

            using var doc = JsonDocument.Parse(purchaseData);
            var el = doc.RootElement;
            // Some receipts name the field "token" instead.
            var token = Text(el, "purchaseToken") ?? Text(el, "token");
            var package = Text(el, "packageName");
            var productId = Text(el, "productId");
            // A non-object root makes Text return null, so this returns before Number and Long,
            // which would throw on one. Missing purchaseState and purchaseTime read as 0.
            if (string.IsNullOrEmpty(token) || package == null || productId == null)
                return null;

            // Only signature and shape are checked here. Package, product and payload come back
            // unmatched.
            return new Receipt(package, productId, token, Text(el, "orderId"), Text(el, "developerPayload"),
                Number(el, "purchaseState") ?? 0, Long(el, "purchaseTime") ?? 0);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException)
        {
            //Anything in the request can be forged, so a malformed receipt is a
            //rejected purchase rather than a failed request
            return null;
        }
    }

    private static string? Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static int? Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;

    private static long? Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : null;
}
