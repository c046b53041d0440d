/*
 * Low-level mail sending to one address through an SmtpTarget, with an unsubscribe URL passed with
 * each message.
 */
using ElsaNix.Web.Domain.Email;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IEmailSender
{
    bool PasswordConfigured { get; }

    Task SendAsync(SmtpTarget target, string to, EmailMessage message, string unsubscribeUrl, CancellationToken ct = default);
}
