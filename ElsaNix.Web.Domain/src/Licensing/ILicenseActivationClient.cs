/*
 * Outcomes of a license activation call, and the client that fetches a reply for a code,
 * activating it or not.
 */
namespace ElsaNix.Web.Domain.Licensing;

public enum ActivationOutcome { Ok = 1, Refused = 2, Stopped = 3, Unreachable = 4 }

public interface ILicenseActivationClient
{
    Task<ActivationReply> FetchAsync(string code, string? serverId, bool activate, CancellationToken ct = default);
}
