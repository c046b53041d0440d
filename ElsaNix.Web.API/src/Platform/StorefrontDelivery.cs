/*
 * Records and reports order text messages and test deliveries for a storefront, keeping every
 * event in one list reached through PlatformData and filtered by shop and case id. Sms resolves a
 * shop's sender from options and configuration, and Report and Notify both rely on it. Simulate
 * works only for unpublished sites on the simulation list and writes test rows with an empty order
 * id. Notify runs only for published sites: it reserves a pending row, calls the SMS provider,
 * then rewrites that row with the outcome. Daily limits count rows whose timestamps fall on the
 * same +03:30 calendar day.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ElsaNix.Web.API.Platform;
public sealed class StorefrontSmsSettings { public bool Approved { get; set; } public bool Managed { get; set; } public int DailyQuota { get; set; } public long UnitPriceRial { get; set; } public string Template { get; set; } = ""; }
sealed record StorefrontDeliveryEvent(string Shop, string CaseId, Guid OrderId, string Kind, DateTimeOffset AtUtc, long AmountRial, string Result, string? Reference = null);
public sealed class StorefrontDelivery(PlatformData data, IOptionsMonitor<StorefrontOptions> options, IConfiguration configuration)
{ const int SimulationQuota = 2; const long SimulatedShippingRial = 450_000, SimulatedSmsRial = 2_000;
 public bool CanSimulate(string shop, StorefrontSite site) => !site.Published && options.CurrentValue.DeliverySimulationShops.Contains(shop, StringComparer.Ordinal);
 (StorefrontSmsSettings Setting, string ApiKey)? Sms(string shop) { if (!options.CurrentValue.OrderSms.TryGetValue(shop, out var setting) || !setting.Approved || setting.DailyQuota <= 0 || setting.UnitPriceRial <= 0 || !Regex.IsMatch(setting.Template, @"\A[A-Za-z0-9_-]{1,60}\z")) return null; string key = configuration[setting.Managed ? "StorefrontManagedSms:ApiKey" : $"StorefrontSmsKeys:{shop}"]!; return string.IsNullOrWhiteSpace(key) ? null : (setting, key); }
 public object Report(string shop, StorefrontSite site) { var now = DateTimeOffset.UtcNow; var sender = Sms(shop); StorefrontDeliveryEvent[] rows = [.. data.StorefrontDelivery().Where(row => row.Shop == shop && row.CaseId == site.CaseId)]; int smsDay = rows.Count(row => row.Kind == "sms" && SameDay(row.AtUtc, now)), testDay = rows.Count(row => row.Kind == "test-sms" && SameDay(row.AtUtc, now));
  // The warning fires at 80% of the quota, so a quota of 50 warns from 40 rows. Usage counts every
  // sms row today whatever its result, while the cost sums only rows marked sent.
  return new { simulate = CanSimulate(shop, site), sms = sender is null ? null : new { sender.Value.Setting.Managed, sender.Value.Setting.DailyQuota, sender.Value.Setting.UnitPriceRial, usage = smsDay, warning = smsDay >= sender.Value.Setting.DailyQuota * 0.8, confirmedCostRial = rows.Where(row => row.Kind == "sms" && row.Result == "sent" && SameDay(row.AtUtc, now)).Sum(row => row.AmountRial) }, simulated = testDay, simulationQuota = SimulationQuota, events = rows.OrderByDescending(row => row.AtUtc).Take(25).Select(row => new { row.Kind, row.AtUtc, row.AmountRial, row.Result, row.Reference, row.OrderId }) };
 }
 /// <summary>
 /// Shipping-rate answers without writing a row, and shipping-error records nothing. The count and
 /// the add run inside one callback, so the quota check sees the same list it appends to. The
 /// reference is TEST- plus the first 12 hex digits of a new Guid, 17 characters in all.
 /// </summary>
 public object? Simulate(string shop, StorefrontSite site, string scenario) { if (!CanSimulate(shop, site)) return null; if (scenario == "shipping-rate") return new { amountRial = SimulatedShippingRial }; if (scenario is not ("sms-success" or "sms-error" or "sms-quota" or "shipping-error" or "shipping-create")) return null; var now = DateTimeOffset.UtcNow; return data.StorefrontDelivery<object>(events => { if (scenario.StartsWith("sms-", StringComparison.Ordinal)) { int used = events.Count(row => row.Shop == shop && row.CaseId == site.CaseId && row.Kind == "test-sms" && SameDay(row.AtUtc, now)); if (used >= SimulationQuota || scenario == "sms-quota") return new { result = "quota" }; string result = scenario == "sms-success" ? "sent" : "provider-error"; events.Add(new(shop, site.CaseId, Guid.Empty, "test-sms", now, SimulatedSmsRial, result)); return new { result }; } if (scenario == "shipping-error") return new { result = "provider-error" }; string code = $"TEST-{Guid.NewGuid():N}"[..17]; events.Add(new(shop, site.CaseId, Guid.Empty, "test-shipping", now, SimulatedShippingRial, "created", code)); return new { result = "created", reference = code, amountRial = SimulatedShippingRial }; }); }
 /// <summary>
 /// The duplicate check, quota check and reservation share one callback that runs before the
 /// network call. Any earlier sms row for the order, even a failed one, blocks a resend, and
 /// pending and failed rows count toward the quota. Only SmsProblem becomes provider-error; any
 /// other exception propagates and leaves the row pending. The final update finds the row by record
 /// value equality and is skipped if the row is gone.
 /// </summary>
 public async Task<string> Notify(string shop, StorefrontSite site, OnlineOrderRequest order) { var sender = site.Published ? Sms(shop) : null; if (sender is null) return "disabled"; string phone = order.BuyerPhone?.Trim() ?? "", token = order.TrackingCode ?? ""; if (!Regex.IsMatch(phone, @"\A09[0-9]{9}\z") || !Regex.IsMatch(token, @"\A[A-Za-z0-9-]{1,40}\z")) return "invalid"; var now = DateTimeOffset.UtcNow; var pending = new StorefrontDeliveryEvent(shop, site.CaseId, order.Id, "sms", now, sender.Value.Setting.UnitPriceRial, "pending"); string reserve = data.StorefrontDelivery(events => { var same = events.Where(row => row.Shop == shop && row.CaseId == site.CaseId && row.Kind == "sms"); if (same.Any(row => row.OrderId == order.Id)) return "duplicate"; if (same.Count(row => SameDay(row.AtUtc, now)) >= sender.Value.Setting.DailyQuota) return "quota"; events.Add(pending); return "pending"; }); if (reserve != "pending") return reserve; string result = "sent"; try { await KavenegarSmsSender.SendWithKeyAsync(configuration["Storefront:SmsApiBase"] ?? "https://api.kavenegar.com", sender.Value.ApiKey, phone, sender.Value.Setting.Template, new Dictionary<string, string> { ["token"] = token }, CancellationToken.None); } catch (SmsProblem) { result = "provider-error"; } data.StorefrontDelivery(events => { int index = events.IndexOf(pending); if (index >= 0) events[index] = pending with { Result = result }; return true; }); return result; }
 /// <summary>
 /// Both times are shifted to +03:30 before their dates are compared, so 20:29 UTC and 20:31 UTC
 /// fall on different days.
 /// </summary>
 static bool SameDay(DateTimeOffset first, DateTimeOffset second) => first.ToOffset(TimeSpan.FromMinutes(210)).Date == second.ToOffset(TimeSpan.FromMinutes(210)).Date;
}
