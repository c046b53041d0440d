/*
 * Holds a user's current token version and whether the user is active.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public record UserTokenState(int TokenVersion, bool IsActive);
