/*
 * Asynchronous password hashing, and verification of a password against a stored hash string.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IPasswordHasherService
{
    Task<string> HashAsync(string password);
    Task<bool> VerifyAsync(string password, string hash);
}
