/*
 * Asks the activation endpoint for a licence and turns the answer into an ActivationReply.
 * FetchAsync posts the code, server id, assembly version and activate flag, and polls again while
 * the server answers 202, up to a fixed window. A non-empty "license" in a 200 gives Ok, 409 gives
 * Stopped, and other 4xx except 408 and 429 give Refused. Every other status, network failure or
 * timeout gives Unreachable. Read and Message pull an optional server message out of bodies that
 * may not be JSON.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Scheduling;

public sealed class LicenseActivationClient(
    HttpClient http,
    IOptionsMonitor<ActivationOptions> options,
    ILogger<LicenseActivationClient> log) : ILicenseActivationClient
{
    public const string Path = "/api/platform/activation";

    /// <summary>
    /// How long an answer that the licence is still being prepared is waited for, and how often it is asked again.
    /// </summary>
    private static readonly TimeSpan PendingFor = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PendingEvery = TimeSpan.FromSeconds(3);

    public async Task<ActivationReply> FetchAsync(string code, string serverId, bool activate,
        CancellationToken ct = default)
    {
        // Options are read once, so a configuration change during polling does not affect this
        // call.
        var o = options.CurrentValue;
        var version = typeof(LicenseActivationClient).Assembly.GetName().Version?.ToString(3);
        // The deadline is set once before the first request, so the whole polling window is 30
        // seconds, not 30 seconds per request.
        var until = DateTime.UtcNow + PendingFor;

        while (true)
        {
            try
            {
                // A new request message is built on each pass because HttpClient will not send the
                // same message twice. TrimEnd avoids a double slash when Url ends in "/".
                using var request = new HttpRequestMessage(HttpMethod.Post, o.Url.TrimEnd('/') + Path)
                {
                    Content = JsonContent.Create(new { code, serverId, version, activate })
                };
                // When Host is set, the request can go to the configured Url while carrying a
                // different Host header.
                if (!string.IsNullOrWhiteSpace(o.Host))
                {
                    request.Headers.Host = o.Host.Trim();
                }

                using var response = await http.SendAsync(request, ct);
                // The body is read before the status is checked, so the Refused, Stopped and
                // Unreachable branches can all reuse its message.
                var body = await Read(response, ct);

                // A 202 after the deadline falls through and ends as Unreachable with the
                // still-preparing message.
                if (response.StatusCode == HttpStatusCode.Accepted && DateTime.UtcNow < until)
                {
                    // Cancellation during the wait propagates to the caller, because the catch
                    // below ignores exceptions once ct is cancelled.
                    await Task.Delay(PendingEvery, ct);
                    continue;
                }

                // A 200 without a non-empty "license" string is not a 4xx, so it ends as Unreachable.
                if (response.StatusCode == HttpStatusCode.OK &&
                    body.ValueKind == JsonValueKind.Object &&
                    body.TryGetProperty("license", out var license) &&
                    license.GetString() is { Length: > 0 } content)
                {
                    return new ActivationReply(ActivationOutcome.Ok, content, null);
                }

                var message = Message(body);
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    return new ActivationReply(ActivationOutcome.Stopped, null, message);
                }
                // 408 and 429 count as transient, so they end as Unreachable and not as Refused. So
                // does every 5xx.
                if ((int)response.StatusCode is >= 400 and < 500
                    and not (408 or 429))
                {
                    // For example, 403 ends here as Refused, while 408, 429 and 503 fall through
                    // to Unreachable.
                    return new ActivationReply(ActivationOutcome.Refused, null, message);
                }

                log.LogWarning("[License] elsanix.example answered {Status} to the activation", (int)response.StatusCode);
                // A 202 that arrives after the deadline gets the fixed still-preparing text. Other
                // statuses keep the server's message, or get the fixed fallback text when it has
                // none.
                return new ActivationReply(ActivationOutcome.Unreachable, null,
                    response.StatusCode == HttpStatusCode.Accepted
                        ? "لایسنس در حال آماده شدن است؛ یک دقیقه‌ی دیگر دوباره بزنید"
                        : message ?? "سایت فروش‌آرا الان جواب نمی‌دهد؛ کمی بعد دوباره امتحان کنید");
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // A TaskCanceledException while ct is not cancelled is the HttpClient timeout, so
                // it counts as unreachable, like a failed connection.
                log.LogInformation("[License] elsanix.example unreachable for the activation: {Error}", ex.Message);
                return new ActivationReply(ActivationOutcome.Unreachable, null,
                    "سایت فروش‌آرا جواب نداد؛ اتصال اینترنت این کامپیوتر را بررسی کنید و دوباره بزنید");
            }
        }
    }

    /// <summary>
    /// Whatever the website answered – it is not always JSON, even when it is wrong.
    /// </summary>
    private static async Task<JsonElement> Read(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // A default JsonElement has ValueKind Undefined, so the later Object checks fail and
            // Message returns null.
            return default;
        }
    }

    private static string? Message(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // The first string property wins, in this order. A body with both "detail" and "title"
        // yields "detail", and non-string values are skipped.
        foreach (var name in new[] { "message", "detail", "title" })
        {
            if (body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        return null;
    }
}
