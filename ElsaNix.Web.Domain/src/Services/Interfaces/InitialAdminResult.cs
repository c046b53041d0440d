/*
 * Enumerates initial administrator outcomes, with a fixed numeric value for each case.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public enum InitialAdminResult
    {
        AlreadyExists = 0,
        Created = 1,
        NotConfigured = 2,
        UserNameTaken = 3,
    }
}
