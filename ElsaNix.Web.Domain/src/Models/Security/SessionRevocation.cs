/*
 * Scope of a session revocation. AccessTokensOnly is 0, so it is the default value.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public enum SessionRevocation
{
    AccessTokensOnly = 0,
    AllSessions = 1
}
