namespace ElsaNix.Web.API.Platform;

using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Options;

/// <summary>Sends a text made from a template the provider approved; a failure is an SmsProblem.</summary>
public interface ISmsSender
{
    bool Configured { get; }

    Task SendAsync(string to, string template, IReadOnlyDictionary<string, string> tokens, CancellationToken ct);
}

/// <summary>
/// Sends SMS through Kavenegar's Lookup endpoint. The message itself - the OTP - is composed on
/// Kavenegar's side from a pattern the admin approved, so everything else is templated the same way.
///
/// Two entry points, same HTTP, different key:
/// - the platform's own messages go out with the server's key;
/// - a shop's own messages go out with the key the caller hands in.
/// </summary>
public sealed class KavenegarSmsSender : ISmsSender
{
    public KavenegarSmsSender(IConfiguration configuration, IOptionsMonitor<PlatformOptions> options)
    {
        this.Configuration = configuration;
        this.Options = options;
    }

    private IConfiguration Configuration { get; }
    private IOptionsMonitor<PlatformOptions> Options { get; }

    /// <summary>
    /// Read from configuration on every access, not cached in the constructor.
    /// </summary>
    private string? Key => this.Configuration["Sms:ApiKey"];

    public bool Configured => !string.IsNullOrWhiteSpace(this.Key);

    public async Task SendAsync(string to, string template, IReadOnlyDictionary<string, string> tokens, CancellationToken ct)
    {
        await SendWithKeyAsync(this.Options.CurrentValue.Sms.ApiBase, this.Key!, to, template, tokens, ct);
    }

    /// <summary>
    /// The one HTTP call both entry points share - Kavenegar's Lookup: the key comes as a path segment,
    /// and the answer is a status mapped onto a message worth showing. Kept static so the shop's own
    /// key flows through exactly the same wire as the platform's, instead of a second copy of it.
    /// </summary>
    internal static async Task SendWithKeyAsync(string? apiBase, string key, string to, string template, IReadOnlyDictionary<string, string> tokens, CancellationToken ct)
    {
        var query = string.Join("&", tokens.Select(t => t.Key + "=" + Uri.EscapeDataString(t.Value)));
        // The key is trimmed and escaped because it sits in the path. Trimming '/' off the base
        // means a base with or without a trailing slash gives the same URL.
        var url = $"{apiBase!.TrimEnd('/')}/v1/{Uri.EscapeDataString(key.Trim())}/verify/lookup.json" +
                  $"?receptor={Uri.EscapeDataString(to)}&template={Uri.EscapeDataString(template)}&{query}";

        int status;
        // A client timeout arrives as TaskCanceledException while ct is still live, so it is
        // reported as a connection failure. The caller's own cancellation passes through
        // unchanged.
        try
        {
            using var response = await Http.GetAsync(url, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // Fallback if the body is not the expected JSON.
            status = (int)response.StatusCode;
            // Kavenegar reports the real outcome in the body even on non-200s, and we want that
            // message, not a generic 500.
            try
            {
                using var json = JsonDocument.Parse(body);
                status = json.RootElement.GetProperty("return").GetProperty("status").GetInt32();
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // Not the JSON we expect - keep the HTTP status.
            }
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Actionable for the person who set this up - a firewall in front of the server is the usual cause.
            throw new SmsProblem(0, "به سرور پیامک وصل نشد (" + e.GetType().Name + ")", false);
        }

        // Status 0 means no connection. Only 411 sets the last flag.
        if (status != 200) throw new SmsProblem(status, Describe(status), status == InvalidReceptor);
    }

    private const int InvalidReceptor = 411;

    private static string Describe(int status) => status switch
    {
        401 or 403 => "کلید API پیامک درست نیست",
        InvalidReceptor => "شماره‌ی گیرنده درست نیست",
        418 => "اعتبار پنل پیامک کافی نیست",
        422 or 426 => "مقدار فرستاده‌شده برای قالب پیامک پذیرفته نشد",
        424 => "قالب پیامک در پنل پیدا نشد یا هنوز تأیید نشده است",
        _ => $"پنل پیامک خطای {status} داد",
    };

    /// <summary>
    /// One client shared by every call and both keys. The 20 s timeout bounds each send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
