using System.Text.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Payments;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Admin.Controllers;

/// <summary>The hosted shops: the system-wide numbers, the shop list, creating and deleting a shop,
/// every online payment and the prices on sale.</summary>
[Route("api/admin")]
public sealed class AdminShopsController(AdminOverview overview, IServiceProvider services, AdminAudit audit) : AdminControllerBase(audit)
{
    [HttpGet("dashboard")]
    public async Task<IActionResult> Dashboard(CancellationToken ct) => Ok(Wrap(await overview.DashboardAsync(ct)));

    [HttpGet("shops")]
    public async Task<IActionResult> Shops(CancellationToken ct) => Ok(Wrap(await overview.ShopsAsync(ct)));

    /// <summary>The first password of the shop's admin is in the answer, and only there.</summary>
    [HttpPost("shops")]
    public async Task<IActionResult> Create([FromBody] AdminShopCreateRequest request, CancellationToken ct)
    {
        try
        {
            var created = await Provisioner().CreateAsync(new(request.Id, request.Name, request.Branch, request.Admin), ct);
            Record("shop.create", created.Id);
            return Ok(Wrap(created));
        }
        catch (TenantProvisioningException ex)
        {
            Record("shop.create", request.Id, false, ex.Message);
            return Problem(400, ex.Message);
        }
    }

    /// <summary>As tenant delete: a disabled shop only, named twice, its last backup first; its
    /// payments file is set aside so a new shop of the same id starts without them.</summary>
    [HttpPost("shops/{id}/delete")]
    public async Task<IActionResult> Delete(string id, [FromBody] AdminShopDeleteRequest request, CancellationToken ct)
    {
        if (!string.Equals(request.Confirm, id, StringComparison.OrdinalIgnoreCase))
            return Problem(400, "حذف برگشت ندارد؛ برای تأیید شناسه‌ی فروشگاه را دوباره بنویسید");
        try
        {
            var deleted = await Provisioner().DeleteAsync(id, request.KeepDatabase, !request.NoBackup, ct);
            var archived = TenantCommand.ArchivePayments(services, deleted.Id);
            Record("shop.delete", deleted.Id, true, deleted.DatabaseDropped ? "database dropped" : "database kept");
            return Ok(Wrap(new { deleted, archivedPayments = archived }));
        }
        catch (TenantProvisioningException ex)
        {
            Record("shop.delete", id, false, ex.Message);
            return Problem(400, ex.Message);
        }
    }

    [HttpGet("payments")]
    public IActionResult Payments(bool includeDeleted = false, int page = 1, int size = 50) =>
        Ok(Wrap(PageOf(overview.Payments(includeDeleted), page, size)));

    /// <summary>Writes the prices into Payments:SettingsFile, which every host reloads on change.</summary>
    [HttpPut("prices")]
    public IActionResult Prices([FromBody] AdminPricesRequest request, [FromServices] IOptionsMonitor<PaymentOptions> payments)
    {
        var path = payments.CurrentValue.SettingsFile;
        if (string.IsNullOrWhiteSpace(path)) return Problem(400, "Payments:SettingsFile روی این سرور تنظیم نشده است");
        // A body without its prices (a mistyped field) would leave every shop host with no renewal on sale.
        if (request.PricesRial is null) return Problem(400, "قیمت‌های تمدید (pricesRial) در درخواست نیست");
        path = Path.GetFullPath(path);
        var root = System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject() : new JsonObject();
        if (root["Payments"] is not JsonObject section) root["Payments"] = section = new JsonObject();
        section["PricesRial"] = JsonSerializer.SerializeToNode(request.PricesRial);
        if (request.LicensePricesRial is not null)
            section["LicensePricesRial"] = JsonSerializer.SerializeToNode(request.LicensePricesRial);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Record("prices");
        return Ok(Wrap(true));
    }

    [HttpGet("audit")]
    public IActionResult Latest(int count = 200) => Ok(Wrap(Audit.Latest(count)));

    private TenantProvisioner Provisioner() => ActivatorUtilities.CreateInstance<TenantProvisioner>(services);
}
