// Stand-in for the outside services ElsaNix Web calls: the Zarinpal payment gateway, Kavenegar SMS, Tapin post,
// the activation (licence) server and an SMTP server (SmtpSink.cs). None of them is the real service: everything
// is kept in memory, no money is taken (verify answers unpaid until a test itself marks the payment paid), no SMS
// or parcel leaves this machine, and the activation server refuses every code.
// Start (both ports on 127.0.0.1): dotnet run --project stubs/Services -- --port 5900 --smtp-port 2525
// Routes under /test/ are for tests only; the product never calls them.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using ServicesStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5900)}");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var smtp = new SmtpSink(builder.Configuration.GetValue("smtp-port", 2525));
builder.Services.AddHostedService(_ => smtp);
var app = builder.Build();
long ids = 0;

// Zarinpal v4: a request opens a payment session (authority) for an amount; StartPay sends the payer back to the
// callback; verify confirms it for the same merchant and amount. Codes: 100 paid, 101 already verified.
var payments = new ConcurrentDictionary<string, Payment>();
app.MapPost("/pg/v4/payment/request.json", (ZarinpalRequest r) =>
{
    if (!Guid.TryParse(r.MerchantId, out _) || r.Amount <= 0 || string.IsNullOrWhiteSpace(r.Description)
        || !Uri.TryCreate(r.CallbackUrl, UriKind.Absolute, out var callback) || !callback.Scheme.StartsWith("http"))
        return Zarinpal(-9, "The input params invalid, validation error.");
    var authority = "A" + Guid.NewGuid().ToString("N").PadLeft(35, '0');
    payments[authority] = new Payment(r.MerchantId!, r.Amount, r.CallbackUrl!);
    return Results.Json(new { data = new { code = 100, message = "Success", authority, fee_type = "Merchant", fee = 0 }, errors = Array.Empty<object>() });
});
app.MapPost("/pg/v4/payment/verify.json", (ZarinpalVerify r) =>
{
    if (r.Authority is null || !payments.TryGetValue(r.Authority, out var p) || p.MerchantId != r.MerchantId)
        return Zarinpal(-54, "Invalid authority.");
    if (p.Amount != r.Amount) return Zarinpal(-50, "Session is not valid, amounts values is not the same.");
    lock (p)
    {
        if (p.RefId is null) return Zarinpal(-51, "Session is not valid, session is not active paid try.");
        var code = p.Verified ? 101 : 100;
        p.Verified = true;
        return Results.Json(new { data = new { code, message = code == 100 ? "Paid" : "Verified", card_pan = p.CardPan, ref_id = p.RefId, fee_type = "Merchant", fee = 0 }, errors = Array.Empty<object>() });
    }
});
app.MapGet("/pg/StartPay/{authority}", (string authority) => payments.TryGetValue(authority, out var p)
    ? Results.Redirect(p.CallbackUrl + (p.CallbackUrl.Contains('?') ? "&" : "?") + "Authority=" + Uri.EscapeDataString(authority) + "&Status=" + (p.RefId is null ? "NOK" : "OK"))
    : Results.NotFound());
// Test only: the payer "pays" this authority, so verify succeeds from now on.
app.MapPost("/test/zarinpal/{authority}/paid", (string authority) =>
{
    if (!payments.TryGetValue(authority, out var p)) return Results.NotFound();
    lock (p)
    {
        p.RefId ??= 100_000_000 + Interlocked.Increment(ref ids);
        p.CardPan = $"6037-99**-****-{p.RefId % 10000:D4}";
    }
    return Results.Json(new { authority, ref_id = p.RefId });
});

// Kavenegar verify/lookup: keeps each message; the text itself is the template's, composed on the provider's side.
var messages = new ConcurrentQueue<Sms>();
app.MapGet("/v1/{key}/verify/lookup.json", (string key, HttpRequest http) =>
{
    var q = http.Query;
    string receptor = q["receptor"].ToString(), template = q["template"].ToString();
    var (status, message) = !Regex.IsMatch(receptor, @"\A(\+98|0)?9[0-9]{9}\z") ? (411, "receptor is not valid")
        : string.IsNullOrWhiteSpace(template) ? (424, "template not found")
        : string.IsNullOrWhiteSpace(q["token"]) ? (422, "token is not valid") : (200, "OK");
    if (status != 200) return Results.Json(new { @return = new { status, message }, entries = (object?)null }, statusCode: status);
    var sms = new Sms(Interlocked.Increment(ref ids), key, receptor, template,
        q.Where(t => t.Key.StartsWith("token", StringComparison.Ordinal)).ToDictionary(t => t.Key, t => t.Value.ToString()), DateTimeOffset.UtcNow);
    messages.Enqueue(sms);
    return Results.Json(new { @return = new { status, message }, entries = new[] { new { messageid = sms.Id, receptor, status = 1, date = sms.AtUtc.ToUnixTimeSeconds() } } });
});
app.MapGet("/test/sms", () => messages.ToArray());

// Tapin post (base .../api/v2/public/order/post/): check-price/ prices a parcel, register/ also books it and gives
// its barcode (tracking code), tracking/ reads a booked parcel back. Each call needs an Authorization header, and a
// shop sees only its own parcels. Envelope: {"returns":{"status","message"},"entries":{...}}.
var parcels = new ConcurrentDictionary<long, Parcel>();
app.MapPost("/api/v2/public/order/post/check-price/", (HttpRequest http, TapinOrder r) => Tapin(http, r, false));
app.MapPost("/api/v2/public/order/post/register/", (HttpRequest http, TapinOrder r) => Tapin(http, r, true));
app.MapPost("/api/v2/public/order/post/tracking/", (HttpRequest http, TapinTrack r) =>
{
    if (string.IsNullOrWhiteSpace(http.Headers.Authorization)) return TapinReply(401, "unauthorized", null);
    var p = parcels.Values.FirstOrDefault(p => p.ShopId == r.ShopId && (p.Id == r.OrderId || p.Barcode == r.Barcode));
    return p is null ? TapinReply(404, "order not found", null)
        : TapinReply(200, "OK", new { id = p.Id, barcode = p.Barcode, status = "registered", total_price = p.Price, weight = p.Grams, manual_id = p.ManualId, created_at = p.AtUtc });
});

// The activation / licence server refuses every code, in the reply shape of the product's own server (ApiProblem).
app.MapPost("/api/platform/activation", (HttpContext http) =>
{
    const string message = "This licence server is a stand-in: it activates no code.";
    return Results.Problem(message, http.Request.Path, 400, "Bad Request", "https://httpstatuses.io/400",
        new Dictionary<string, object?> { ["code"] = 400, ["message"] = message, ["traceId"] = http.TraceIdentifier });
});

app.MapGet("/test/mail", () => smtp.Mails.ToArray());
app.Run();

IResult Zarinpal(int code, string message) =>
    Results.Json(new { data = Array.Empty<object>(), errors = new { code, message, validations = Array.Empty<object>() } }, statusCode: 400);

IResult TapinReply(int status, string message, object? entries) =>
    Results.Json(new { returns = new { status, message }, entries }, statusCode: status);

IResult Tapin(HttpRequest http, TapinOrder r, bool register)
{
    if (string.IsNullOrWhiteSpace(http.Headers.Authorization)) return TapinReply(401, "unauthorized", null);
    if (r.ShopId == Guid.Empty || r.BoxId <= 0 || string.IsNullOrWhiteSpace(r.FirstName) || string.IsNullOrWhiteSpace(r.LastName)
        || !Regex.IsMatch(r.PostalCode ?? "", @"\A[0-9]{10}\z") || r.ProvinceCode <= 0 || r.CityCode <= 0 || r.PackageWeight < 0
        || r.Products is not { Length: > 0 } || r.Products.Any(p => p.Count <= 0 || p.Weight <= 0 || p.Price < 0))
        return TapinReply(400, "invalid order", null);
    // The stand-in's own tariff: 200,000 rial plus 60,000 for each started kilogram.
    var grams = r.PackageWeight + r.Products.Sum(p => p.Count * p.Weight);
    var price = 200_000 + 60_000 * ((grams + 999) / 1000L);
    if (!register) return TapinReply(200, "OK", new { total_price = price, weight = grams });
    var id = Interlocked.Increment(ref ids);
    var parcel = new Parcel(id, $"{DateTime.UtcNow:yyMMdd}{id:D18}", r.ShopId, r.ManualId, price, grams, DateTimeOffset.UtcNow);
    parcels[id] = parcel;
    return TapinReply(200, "OK", new { id, barcode = parcel.Barcode, total_price = price, weight = grams, manual_id = r.ManualId, status = "registered" });
}

sealed record ZarinpalRequest(string? MerchantId, long Amount, string? CallbackUrl, string? Description);
sealed record ZarinpalVerify(string? MerchantId, long Amount, string? Authority);
sealed class Payment(string merchantId, long amount, string callbackUrl)
{
    public string MerchantId => merchantId;
    public long Amount => amount;
    public string CallbackUrl => callbackUrl;
    public long? RefId { get; set; }
    public string? CardPan { get; set; }
    public bool Verified { get; set; }
}
sealed record Sms(long Id, string Key, string Receptor, string Template, Dictionary<string, string> Tokens, DateTimeOffset AtUtc);
sealed record TapinProduct(string? Title, int Count, long Price, int Weight);
sealed record TapinOrder(Guid ShopId, int BoxId, int OrderType, string? FirstName, string? LastName, string? PostalCode,
    int ProvinceCode, int CityCode, string? Address, string? Mobile, int PackageWeight, TapinProduct[]? Products, string? ManualId);
sealed record TapinTrack(Guid ShopId, long? OrderId, string? Barcode);
sealed record Parcel(long Id, string Barcode, Guid ShopId, string? ManualId, long Price, int Grams, DateTimeOffset AtUtc);
