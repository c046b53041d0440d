/*
 * Talks to ZarinPal's v4 JSON endpoints in two steps. RequestAsync obtains an authority and builds
 * the StartPay redirect URL, and VerifyAsync later confirms that authority for the amount it is
 * given. Both go through PostAsync, which reduces a response to a nullable numeric code, a
 * detached copy of the data object and a failure text. Transport, timeout and JSON errors come
 * back as failed results rather than exceptions, but they are rethrown when the caller's token is
 * cancelled. Settings and the base URL are re-read from the options monitor on every access.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElsaNix.Web.Domain.Payments;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.Infrastructure.Payments;

/// <summary>
/// ZarinPal v4 (envelope: data / errors). Amount is sent in rial, and
/// both endpoints take the merchant id in the body.
/// </summary>
public sealed class ZarinpalGateway : IPaymentGateway
{
    private const string LiveBase = "https://payment.zarinpal.com";
    private const string SandboxBase = "https://sandbox.zarinpal.com";

    private readonly HttpClient _http;
    private readonly IOptionsMonitor<PaymentOptions> _options;

    public ZarinpalGateway(HttpClient http, IOptionsMonitor<PaymentOptions> options)
    {
        _http = http;
        _options = options;
    }

    private ZarinpalOptions Settings => _options.CurrentValue.Zarinpal;

    /// <summary>
    /// An explicit BaseUrl takes precedence, with any trailing slash stripped so path concatenation
    /// does not produce a double slash. Otherwise the Sandbox flag picks one of the two fixed
    /// hosts.
    /// </summary>
    private string Base => !string.IsNullOrWhiteSpace(Settings.BaseUrl)
        ? Settings.BaseUrl.TrimEnd('/') : Settings.Sandbox ? SandboxBase : LiveBase;

    public async Task<GatewayStart> RequestAsync(
        long amountRial, string callbackUrl, string description, CancellationToken ct = default)
    {
        var body = new { merchant_id = Settings.MerchantId, amount = amountRial, callback_url = callbackUrl, description };
        var (code, data, failure) = await PostAsync("/pg/v4/payment/request.json", body, ct);

        // Success needs both code 100 and a non-empty authority, so a 100 without an authority
        // falls through to the failure result.
        if (code == 100)
        {
            var authority = Text(data, "authority");
            if (!string.IsNullOrEmpty(authority))
                return new GatewayStart(authority, Base + "/pg/StartPay/" + Uri.EscapeDataString(authority), null);
        }

        // When PostAsync gave no failure text, the bare code is reported, e.g. "code 100" for a
        // success code that lacked an authority.
        return new GatewayStart(null, null, failure ?? $"code {code}");
    }

    public async Task<GatewayVerify> VerifyAsync(long amountRial, string authority, CancellationToken ct = default)
    {
        var body = new { merchant_id = Settings.MerchantId, amount = amountRial, authority };
        // ref_id and card_pan are read with Text, so a numeric ref_id comes back as its raw
        // digits.
        var (code, data, failure) = await PostAsync("/pg/v4/payment/verify.json", body, ct);

        // Both 100 and 101 count as success.
        if (code is 100 or 101)
            return new GatewayVerify(true, Text(data, "ref_id"), Text(data, "card_pan"), null);

        return new GatewayVerify(false, null, null, failure ?? $"code {code}");
    }

    private async Task<(int? Code, JsonElement Data, string? Failure)> PostAsync(
        string path, object body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Base + path, body, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            // An empty body is parsed as {}, so it reaches the HTTP-status fallback instead of
            // raising a JsonException.
            using var doc = JsonDocument.Parse(raw.Length == 0 ? "{}" : raw);
            var root = doc.RootElement;

            // Clone detaches the data from the document, which is disposed on return. When data is
            // missing or is not an object, the default element is used, and Number and Text return
            // null for it.
            var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
                ? d.Clone()
                : default;

            var code = Number(data, "code");
            string? failure = null;
            // The errors code is used only when data gave none. The failure text, however, is set
            // whenever an errors object exists: {"data":[],"errors":{"code":-9,"message":"m"}}
            // yields code -9 and failure "-9: m".
            if (root.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Object)
            {
                code ??= Number(e, "code");
                failure = $"{Number(e, "code")}: {Text(e, "message")}";
            }
            // With no code from either source, the HTTP status stands in, e.g. "HTTP 502".
            failure ??= code is null ? $"HTTP {(int)response.StatusCode}" : null;

            return (code, data, failure);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException also covers HttpClient timeouts, so the exception is rethrown
            // only when the caller's token is cancelled and otherwise reported as a failure.
            if (ct.IsCancellationRequested) throw;
            return (null, default, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null unless the property is a JSON number that fits in an int, so 100.5 and "100"
    /// both give null.
    /// </summary>
    private static int? Number(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.Number
        && p.TryGetInt32(out var v) ? v : null;

    /// <summary>
    /// Numbers are returned as their raw text, so long identifiers keep every digit.
    /// </summary>
    private static string? Text(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return null;
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetRawText(),
            _ => null
        };
    }
}
