/*
 * Serves the admin support inbox: a page of support messages sorted newest first, and an update
 * that stores a reply and status on one message. Both actions answer 404 while support.Ready is
 * false. Answer writes the audit record only after support.Answer returns a message, so a null
 * result gives 404 with nothing recorded. A DomainValidationException from it becomes a 400
 * carrying the exception's text.
 */
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Exceptions;
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Admin.Controllers;

public sealed record AdminSupportAnswerRequest(string? Reply, string? Status);

/// <summary>The support inbox: the shops' messages, newest first, and the answer to one.</summary>
[Route("api/admin/support")]
public sealed class AdminSupportController(PlatformSupport support, PlatformData data, AdminAudit audit) : AdminControllerBase(audit)
{
    [HttpGet]
    public IActionResult Inbox(int page = 1, int size = 50) =>
        support.Ready ? Ok(Wrap(PageOf(data.Support().OrderByDescending(m => m.CreatedUtc), page, size))) : Missing();

    [HttpPut("{id}")]
    public IActionResult Answer(string id, [FromBody] AdminSupportAnswerRequest request)
    {
        if (!support.Ready) return Missing();
        try
        {
            var message = support.Answer(id, request.Reply, request.Status, Admin, DateTime.UtcNow);
            if (message is null) return Missing();
            Record("support.answer", id, true, message.Status);
            return Ok(Wrap(message));
        }
        catch (DomainValidationException ex) { return Problem(400, ex.Message); }
    }

    private ObjectResult Missing() => Problem(404, "پیام پیدا نشد");
}
