/*
 * Exposes the admin side of owner onboarding: the request queue, single requests with their
 * tickets, per-service reviews, quotes, owner linking and document downloads. Apart from the
 * availability probe, each endpoint checks onboarding.Ready first and answers 404 through Missing
 * when it is false. Domain validation failures become 400 responses. Successful changes are
 * written to the admin audit.
 */
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Admin.Controllers;

/// <summary>Owner-onboarding queue: quotes, reviews, owner links and documents.</summary>
[Route("api/admin/onboarding")]
public sealed class AdminOnboardingController : AdminControllerBase
{
    private readonly PlatformOnboarding onboarding;

    public AdminOnboardingController(PlatformOnboarding onboarding, AdminAudit audit) : base(audit)
    {
        this.onboarding = onboarding;
    }

    [HttpPost("{id}/quotes")]
    public IActionResult Quote(string id, QuoteInput input, [FromServices] OnboardingQuotes quotes)
    {
        // A quote is issued only for an id present in the queue; Issue returning null also yields
        // 404.
        if (!onboarding.Ready || !onboarding.Queue().Any(x => x.Id == id)) return Missing();
        try
        {
            var saved = quotes.Issue(id, input.Lines, DateTime.UtcNow);
            if (saved is null) return Missing();
            Record("onboarding.quote.issue", id, true, saved.Id);
            return Ok(Wrap(saved));
        }
        catch (DomainValidationException ex) { return Problem(400, ex.Message); }
    }

    [HttpGet("availability")]
    public IActionResult Availability() => Ok(Wrap(onboarding.Ready));

    [HttpGet("owner-links")]
    public IActionResult OwnerLinks()
    {
        if (!onboarding.Ready) return Missing();
        return Ok(Wrap(onboarding.LinkableShops()));
    }

    [HttpPut("owner-links/{shop}")]
    public IActionResult LinkOwner(string shop, OwnerInput input)
    {
        if (!onboarding.Ready) return Missing();
        try
        {
            // A false result is reported as 409 rather than 404, since the shop exists but cannot
            // take this owner.
            if (!onboarding.LinkOwner(shop, input.Login)) return Problem(409, "این فروشگاه قابل اتصال نیست یا از قبل مالک دارد");
            Record("onboarding.owner.link", shop, true, null);
            return Ok(Wrap(true));
        }
        catch (DomainValidationException ex) { return Problem(400, ex.Message); }
    }

    public sealed record OwnerInput(string Login);

    [HttpGet]
    public IActionResult Queue([FromQuery(Name = "with")] string? actionWith, int page = 1, int size = 20)
    {
        if (!onboarding.Ready) return Missing();
        return Ok(Wrap(PageOf(onboarding.Queue(actionWith).Select(x => new
        {
            x.Id,
            x.Shop,
            x.Channel,
            x.Activity,
            x.UpdatedUtc,
            @with = x.Services.Values.Select(s => s.With).Distinct()
        }), page, size)));
    }

    [HttpGet("{id}")]
    public IActionResult Get(string id)
    {
        // SingleOrDefault throws if two queue items share the id.
        var item = onboarding.Ready ? onboarding.Queue().SingleOrDefault(x => x.Id == id) : null;
        if (item is null) return Missing();
        return Ok(Wrap(new { request = item, tickets = onboarding.Tickets(id) }));
    }

    public sealed record QuoteInput(List<OnboardingQuoteLine> Lines);

    [HttpPut("{id}/{service}")]
    public IActionResult Review(string id, string service, OnboardingReview input)
    {
        if (!onboarding.Ready) return Missing();
        try
        {
            // The service name from the route becomes the audit detail.
            if (!onboarding.Review(id, service, input, Admin, DateTime.UtcNow)) return Missing();
            Record("onboarding.review", id, true, service);
            return Ok(Wrap(true));
        }
        catch (DomainValidationException ex) { return Problem(400, ex.Message); }
    }

    [HttpGet("{id}/documents/{documentId}")]
    public IActionResult Download(string id, string documentId)
    {
        // Download receives the admin and the current time along with the ids; the bytes are sent
        // as a generic binary file under the stored name.
        var file = onboarding.Ready ? onboarding.Download(id, documentId, Admin, DateTime.UtcNow) : null;
        return file is null ? Missing() : File(file.Value.bytes, "application/octet-stream", file.Value.name);
    }

    private ObjectResult Missing() => Problem(404, "پرونده یا مدرک پیدا نشد");
}
