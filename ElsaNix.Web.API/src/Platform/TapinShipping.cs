/*
 * Prices, books and reads back postal parcels for a published storefront through an HTTP shipping
 * API, keeping one booked record per shop and order in the shared platform data. Account resolves
 * a shop's settings and key. QuoteOrCreate and Track send their requests through Call, which posts
 * snake_case JSON with the Authorization header and turns a rejection or malformed answer into a
 * DomainValidationException. QuoteOrCreate builds one request body for both pricing and booking.
 * It reserves a shipment row before booking and fills in the provider id and barcode afterwards,
 * and Track and Label find a row only once that id is set.
 */
namespace ElsaNix.Web.API.Platform;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using Microsoft.Extensions.Options;

/// <summary>
/// Tapin post for a published storefront: prices a parcel (check-price/), books it (register/) and reads
/// it back (tracking/). The shop's Tapin account is Storefront:Tapin:{shop}; its API key is
/// StorefrontTapinKeys:{shop}, sent as "Authorization: {AuthScheme} {key}". Booked parcels are kept in
/// storefront-tapin.json, one per order.
/// </summary>
public sealed class TapinShipping(HttpClient http, PlatformData data, IOptionsMonitor<StorefrontOptions> options,
    IConfiguration configuration)
{
    /// <summary>
    /// Snake-case naming turns the body's property names into the provider's field names, so ShopId
    /// goes out as shop_id and PackageWeight as package_weight.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    (TapinShopSettings Setting, string ApiKey)? Account(string shop)
    {
        // A missing, unapproved or incomplete account gives null, which every caller treats as
        // shipping being off for that shop.
        if (!options.CurrentValue.Tapin.TryGetValue(shop, out var setting) || !setting.Approved
            || setting.ShopId == Guid.Empty || setting.BoxId <= 0)
            return null;
        string? key = configuration[$"StorefrontTapinKeys:{shop}"];
        // A blank key also disables the account, and the key is trimmed before it goes into the
        // header.
        return string.IsNullOrWhiteSpace(key) ? null : (setting, key.Trim());
    }

    /// <summary>Like the shipping SMS, parcels are booked only for a published site.</summary>
    public bool Enabled(string shop, StorefrontSite site) => site.Published && Account(shop) is not null;

    /// <summary>
    /// Prices the parcel, or books it. Booking needs the price the admin confirmed: the parcel is priced
    /// again first and nothing is booked when the price moved. One parcel an order; the row is reserved
    /// before the booking call, so two clicks cannot book twice, and dropped again when booking fails.
    /// </summary>
    public async Task<object> QuoteOrCreate(string shop, StorefrontSite site, OnlineOrderRequest order, TapinParcel parcel,
        bool create, CancellationToken ct)
    {
        // Unlike Track, this path also requires the site to be published, through Enabled.
        var account = Enabled(shop, site) ? Account(shop) : null;
        if (account is null) throw new DomainValidationException("ارسال پستی تپین برای این فروشگاه فعال نیست");
        var lines = order.Lines;
        // ItemGrams must hold one positive weight per order line, in the same order, because the
        // product list pairs them by index. A package weight of zero is accepted, and the postal
        // code must be exactly ten ASCII digits.
        if (string.IsNullOrWhiteSpace(parcel.FirstName) || string.IsNullOrWhiteSpace(parcel.LastName)
            || !Regex.IsMatch(parcel.PostalCode ?? "", @"\A[0-9]{10}\z") || parcel.ProvinceCode <= 0 || parcel.CityCode <= 0
            || parcel.PackageGrams < 0 || parcel.ItemGrams is null || parcel.ItemGrams.Length != lines.Count
            || parcel.ItemGrams.Any(grams => grams <= 0))
            throw new DomainValidationException("نام، کد پستی ۱۰ رقمی، استان، شهر و وزن هر قلم مرسوله را درست وارد کنید");
        // The same body goes to both check-price/ and register/, so the booked parcel is the one
        // that was priced. ManualId is the order id as 32 hex digits without hyphens.
        var body = new
        {
            account.Value.Setting.ShopId,
            account.Value.Setting.BoxId,
            account.Value.Setting.OrderType,
            FirstName = parcel.FirstName.Trim(),
            LastName = parcel.LastName.Trim(),
            parcel.PostalCode,
            parcel.ProvinceCode,
            parcel.CityCode,
            Address = order.DeliveryAddress ?? "",
            Mobile = order.BuyerPhone ?? "",
            PackageWeight = parcel.PackageGrams,
            Products = lines.Select((line, i) => new { Title = line.Name, Count = line.Quantity, Price = (long)line.UnitPrice, Weight = parcel.ItemGrams[i] }),
            ManualId = order.Id.ToString("N")
        };
        decimal price = (await Call(account.Value, "check-price/", body, ct)).GetProperty("total_price").GetDecimal();
        if (!create) return new { amountRial = price };
        // The comparison is exact: a confirmed 250000 against a fresh quote of 260000 throws with
        // the new amount, and nothing is reserved.
        if (parcel.ConfirmedRial != price)
            throw new DomainValidationException($"هزینه‌ی ارسال {price:N0} ریال است؛ آن را تأیید کنید و دوباره ثبت کنید");

        var reserved = new TapinShipment(shop, site.CaseId, order.Id, price, DateTimeOffset.UtcNow);
        // The duplicate check matches shop and order only, not CaseId. The reserved row has no
        // ProviderId yet, so Booked ignores it until registration succeeds.
        if (!data.TapinShipments(list =>
            {
                if (list.Any(x => x.Shop == shop && x.OrderId == order.Id)) return false;
                list.Add(reserved);
                return true;
            }))
            throw new DomainValidationException("مرسوله‌ی این سفارش قبلاً در تپین ثبت شده است");
        JsonElement entry;
        try { entry = await Call(account.Value, "register/", body, ct); }
        catch
        {
            // Any failure, including cancellation, removes the reservation so the order can be
            // booked again, and the original exception is rethrown.
            data.TapinShipments(list => list.Remove(reserved));
            throw;
        }
        var booked = reserved with { ProviderId = entry.GetProperty("id").GetInt64(), Barcode = entry.GetProperty("barcode").GetString() };
        // The reserved row is replaced in place by a copy carrying the provider's id and barcode.
        data.TapinShipments(list => { list[list.IndexOf(reserved)] = booked; return true; });
        return new { amountRial = price, id = booked.ProviderId, barcode = booked.Barcode };
    }

    /// <summary>The parcel's state as Tapin reports it.</summary>
    public async Task<object> Track(string shop, StorefrontSite site, Guid orderId, CancellationToken ct)
    {
        var account = Account(shop) ?? throw new DomainValidationException("ارسال پستی تپین برای این فروشگاه فعال نیست");
        var shipment = Booked(shop, site, orderId);
        // The provider's entries are returned as they are, without mapping.
        return await Call(account, "tracking/", new { account.Setting.ShopId, OrderId = shipment.ProviderId, shipment.Barcode }, ct);
    }

    /// <summary>A printable label of the booked parcel.</summary>
    public Task<string> Label(string shop, StorefrontSite site, Guid orderId, CancellationToken ct)
    {
        var shipment = Booked(shop, site, orderId);
        // Every value is HTML-encoded before it enters the page, and null becomes empty text.
        string Text(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");
        // The label is built locally from the stored row, with no provider call, so the result is
        // already complete.
        return Task.FromResult(
            $"<!doctype html><html dir=\"rtl\"><meta charset=\"utf-8\"><title>{Text(shipment.Barcode)}</title><body>" +
            $"<h1>{Text(site.Name)}</h1><p>پست تپین، بارکد <b>{Text(shipment.Barcode)}</b></p>" +
            $"<p>سفارش {Text(shipment.OrderId)}، شماره‌ی تپین {Text(shipment.ProviderId)}</p>" +
            $"<p>هزینه‌ی ارسال {shipment.AmountRial:N0} ریال، ثبت {Text(shipment.CreatedUtc.ToString("yyyy-MM-dd HH:mm"))} UTC</p></body></html>");
    }

    TapinShipment Booked(string shop, StorefrontSite site, Guid orderId)
        => data.TapinShipments().SingleOrDefault(x => x.Shop == shop && x.CaseId == site.CaseId && x.OrderId == orderId && x.ProviderId is not null)
           ?? throw new DomainValidationException("مرسوله‌ای برای این سفارش در تپین ثبت نشده است");

    /// <summary>One call: the answer's entries, or the provider's own message as a validation error.</summary>
    async Task<JsonElement> Call((TapinShopSettings Setting, string ApiKey) account, string path, object body, CancellationToken ct)
    {
        // The relative path is resolved against the injected HttpClient's base address.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        // The header is added without validation so the configured scheme and key pass through as
        // written.
        request.Headers.TryAddWithoutValidation("Authorization", $"{account.Setting.AuthScheme} {account.ApiKey}");
        try
        {
            using var response = await http.SendAsync(request, ct);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var returns = json.RootElement.GetProperty("returns");
            // A call succeeds only when both the HTTP status and the body's returns.status say so.
            // Otherwise the provider's own message is shown.
            if (!response.IsSuccessStatusCode || returns.GetProperty("status").GetInt32() != 200)
                throw new DomainValidationException("تپین نپذیرفت: " + returns.GetProperty("message").GetString());
            // The element is cloned because the JsonDocument is disposed when this method returns.
            return json.RootElement.GetProperty("entries").Clone();
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                                  || e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Timeouts and network errors become validation errors, while a caller's own
            // cancellation propagates. Absent properties raise KeyNotFoundException and wrong
            // value kinds raise InvalidOperationException.
            throw new DomainValidationException("به تپین وصل نشد یا جواب درستی نداد (" + e.GetType().Name + ")");
        }
    }
}
