/*
 * Builds a UTF-8 message with a plain-text body and an HTML alternate view, then delivers it
 * through the SMTP relay given by the per-call SmtpTarget. The password and timeout come from the
 * current EmailOptions, read through the monitor at each send, so configuration changes apply to
 * the next send. When the caller cancels, the OperationCanceledException propagates unchanged.
 * Only a cancellation caused by the internal timer is turned into a TimeoutException.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.Infrastructure.Email;

/// <summary>
/// Sends mail over SMTP. Throws on any failure; a send that runs past the configured
/// timeout becomes a TimeoutException.
/// </summary>
public sealed class SmtpEmailSender : IEmailSender
{
    private readonly IOptionsMonitor<EmailOptions> _options;

    public SmtpEmailSender(IOptionsMonitor<EmailOptions> options)
    {
        _options = options;
    }

    /// <summary>
    /// True when a relay password is configured.
    /// </summary>
    public bool PasswordConfigured => !string.IsNullOrEmpty(_options.CurrentValue.SmtpPassword);

    public async Task SendAsync(SmtpTarget target, string to, EmailMessage message,
        string? unsubscribeUrl, CancellationToken ct = default)
    {
        // Read once so the password and timeout used in this send come from the same options
        // snapshot.
        var opt = _options.CurrentValue;

        using var mail = new MailMessage
        {
            From = new MailAddress(target.FromAddress, target.FromName, Encoding.UTF8),
            Subject = message.Subject,
            SubjectEncoding = Encoding.UTF8,
            Body = message.Text,
            BodyEncoding = Encoding.UTF8,
            IsBodyHtml = false,
            HeadersEncoding = Encoding.UTF8,
        };
        mail.To.Add(new MailAddress(to));
        // The HTML goes in as an alternate view while the text stays the body, so clients that
        // cannot render HTML fall back to the plain text.
        mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
            message.Html, Encoding.UTF8, "text/html"));

        // Both headers are added together: the first carries the link in angle brackets, and the
        // second declares one-click unsubscribe by POST.
        if (unsubscribeUrl is not null)
        {
            mail.Headers.Add("List-Unsubscribe", "<" + unsubscribeUrl + ">");
            mail.Headers.Add("List-Unsubscribe-Post", "List-Unsubscribe=One-Click");
        }

        using var client = new SmtpClient(target.Host, target.Port)
        {
            EnableSsl = target.Ssl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
        };
        // Credentials are attached only when a user name is present, and a missing password is
        // sent as an empty string rather than null.
        if (!string.IsNullOrWhiteSpace(target.UserName))
            client.Credentials = new NetworkCredential(target.UserName, opt.SmtpPassword ?? string.Empty);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is clamped to 5–300 seconds, so a configured 0 gives 5s and 1000 gives 300s.
        // The source is linked to the caller's token, so either one stops the send.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(opt.TimeoutSeconds, 5, 300)));
        // The catch filter tells the two sources apart: if the caller's token is cancelled, the
        // exception passes through; otherwise the timer fired and a TimeoutException is thrown.
        try
        {
            await client.SendMailAsync(mail, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"سرور SMTP ({target.Host}:{target.Port}) در {opt.TimeoutSeconds} ثانیه جواب نداد");
        }
    }
}
