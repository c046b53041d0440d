/*
 * Hashes and verifies passwords with BCrypt. The work runs synchronously, and `Task.FromResult`
 * only wraps the results for awaiting.
 */
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class PasswordHasherService : IPasswordHasherService
{
    public async Task<string> HashAsync(string password) => await Task.FromResult(BCrypt.Net.BCrypt.HashPassword(password));
    public async Task<bool> VerifyAsync(string password, string hash) => await Task.FromResult(BCrypt.Net.BCrypt.Verify(password, hash));
}
