/*
 * Exposes admin HTTP endpoints over a license desk. Most handlers pass their work to Run, which
 * gets the desk's sales book, runs the work and returns the wrapped result as 200. When an audit
 * action is named, Run records it as success or failure. A ToolException becomes a 400 problem.
 * Download calls the book directly and returns the license text as UTF-8 bytes. Import chooses
 * between a whole-book import and a plain-text import by scanning the content.
 */
namespace ElsaNix.Web.API.Admin.Controllers;

using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Licensing.Sales;
using ElsaNix.Web.Domain.Time;
using Microsoft.AspNetCore.Mvc;

public sealed record AdminArchiveRequest(bool Archived);

public sealed record AdminRenewRequest(int Months);

public sealed record AdminImportRequest(string Source, string Content);

public sealed record AdminSmsTestRequest(string Mobile);

/// <summary>
/// HTTP front of the local license and customer desk: the overview, the customers with every license
/// of theirs, the three verbs (found, renew, archive), the bytes of the signed file, and an import.
/// </summary>
[Route("api/admin/licenses")]
public sealed class AdminLicensesController(LicenseDesk desk, AdminAudit audit) : AdminControllerBase(
    audit)
{
    /// <summary>
    /// Keeps the injected desk. Every handler asks it for a fresh Book() per request rather than
    /// holding one book.
    /// </summary>
    private LicenseDesk desk = desk;

    [HttpGet]
    public IActionResult Overview() => this.Run(
        book =>
        {
            var key = this.desk.Key;
            return new
            {
                key = key is null
                    ? null
                    : new
                    {
                        key.KeyId,
                        key.PublicKey,
                        key.CreatedUtc,
                        trusted = LicenseKeys.Online is not null
                            && LicenseKeys.Online.SequenceEqual(key.PublicKeyBytes),
                    },
                productionKey = LicenseKeys.Production is not null,
                today = LicenseIssuer.PersianDay(BusinessClock.Today),
                expiringDays = 30,
                graceDays = (int)SubscriptionTerms.GracePeriod.TotalDays,
                plans = PlanCatalog.All.Select(p => new
                {
                    p.Code,
                    p.Title,
                    features = p.Features.Order().Select(f => f.ToString()),
                    limits = Enum.GetValues<Limit>()
                        .Select(l => new NamedValue(
                            l.ToString(),
                            LicensingTitles.Of(l),
                            p.Limits[l],
                            false)),
                }),
                features = Enum.GetValues<Feature>()
                    .Select(f => new NamedValue(f.ToString(), LicensingTitles.Of(f), null, false)),
                customers = book.Customers(),
            };
        });

    [HttpGet("customers/{id}")]
    public IActionResult Customer(string id) => this.Run(
        book =>
        {
            var (customer, licenses) = book.Customer(id);
            return new { customer, licenses };
        });

    [HttpPost("customers")]
    public IActionResult AddCustomer([FromBody] CustomerInput input) =>
        this.Run(book => book.SaveCustomer(input, null), "license.customer", input.Id ?? input.Name);

    [HttpPut("customers/{id}")]
    public IActionResult SaveCustomer(string id, [FromBody] CustomerInput input) =>
        this.Run(book => book.SaveCustomer(input, id), "license.customer", id);

    [HttpPost("customers/{id}/archive")]
    public IActionResult Archive(string id, [FromBody] AdminArchiveRequest request) => this.Run(
        book =>
        {
            book.SetArchived(id, request.Archived);
            // Run needs an object result, so a constant true stands in for the archive operation,
            // which returns nothing.
            return true;
        },
        "license.archive",
        id);

    [HttpPost]
    public IActionResult Issue([FromBody] IssueInput input) =>
        this.Run(book => book.Issue(input), "license.issue", input.CustomerId);

    [HttpPost("{id}/renew")]
    public IActionResult Renew(string id, [FromBody] AdminRenewRequest request) => this.Run(
        book => book.Renew(id, request.Months),
        "license.renew",
        id);

    [HttpGet("{id}/file")]
    public IActionResult Download(string id)
    {
        try
        {
            // Runs outside Run, so downloads are never audited. A ToolException still becomes a
            // 400 problem.
            var (fileName, text) = this.desk.Book().LicenseFileOf(id);
            return this.File(System.Text.Encoding.UTF8.GetBytes(text), "application/octet-stream", fileName);
        }
        catch (ToolException e)
        {
            return this.Problem(400, e.Message);
        }
    }

    [HttpPost("import")]
    [RequestSizeLimit(20 * 1024 * 1024)]
    public IActionResult Import([FromBody] AdminImportRequest request) => this.Run(
        book =>
        {
            // Null content becomes empty. Empty content lacks the marker, so it goes to the
            // single-text import.
            var content = request.Content ?? "";
            // The check is a case-insensitive substring match on the quoted word anywhere in the
            // content. Any text containing "Customers" in quotes is treated as a whole book, not a
            // single license text. If Source is null, a fixed fallback label is used.
            return content.Contains("\"customers\"", StringComparison.OrdinalIgnoreCase)
                ? book.ImportBook(content)
                : book.Import([(request.Source ?? "متن", content)]);
        },
        "license.import",
        request.Source);

    private IActionResult Run(
        Func<SalesBook, object> work, string? action = null, string? target = null)
    {
        try
        {
            var result = work(this.desk.Book());
            // Read-only handlers pass no action and are not audited. Successes are recorded before
            // the response is built, and failures are recorded with the exception message.
            if (action is not null)
                this.Record(action, target, true, null);
            return this.Ok(Wrap(result));
        }
        catch (ToolException e)
        {
            if (action is not null)
                this.Record(action, target, false, e.Message);
            return this.Problem(400, e.Message);
        }
    }
}
