/*
 * Prompts the locally running server with a request under the admin host name, so the admin panel
 * starts pending work now rather than at its next run. Poke returns immediately while the request
 * runs in the background and its outcome is discarded.
 */
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Platform;

/// <summary>Nudges the admin panel so it picks up new work without waiting for its next run.</summary>
public sealed class PlatformWake
{
    public const string ClientName = "platform-wake";

    private readonly IHttpClientFactory _clients;
    private readonly IOptionsMonitor<TenancyOptions> _tenancy;
    private readonly ILogger<PlatformWake> _log;

    public PlatformWake(IHttpClientFactory clients, IOptionsMonitor<TenancyOptions> tenancy, ILogger<PlatformWake> log)
    {
        _clients = clients;
        _tenancy = tenancy;
        _log = log;
    }

    public void Poke()
    {
        // The task is never awaited, so callers are not delayed, and any exception has to be
        // caught inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/robots.txt");
                // The loopback address is dialled, but this Host header, rebuilt from the current
                // BaseDomain, makes the server route the request as an admin one.
                request.Headers.Host = "admin." + _tenancy.CurrentValue.BaseDomain;
                // The named client was registered with a five-second timeout, and the response is
                // disposed unread.
                using var response = await _clients.CreateClient(ClientName).SendAsync(request);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[Platform] Could not wake the admin panel; it picks the work up when it next runs");
            }
        });
    }
}
