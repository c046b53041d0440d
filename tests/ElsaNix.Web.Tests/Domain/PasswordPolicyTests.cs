using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Services;

namespace ElsaNix.Web.Tests.Domain;

public class PasswordPolicyTests
{
    [Theory]
    [InlineData("")]                                   // required
    [InlineData("ab12cd3")]                            // shorter than 8
    [InlineData(" abcd12345")]                         // leading space
    [InlineData("abcdefghij")]                         // no digit
    [InlineData("aaaa1111")]                           // fewer than 5 distinct characters
    [InlineData("Admin@123")]                          // the legacy default
    [InlineData("P@SSW0RD")]                           // common, whatever the case
    [InlineData("xmaryam2024")]                        // holds the user name
    [InlineData("عربيعربيعربيعربيعربيعربيعربيعربيعربي1")] // over 72 UTF-8 bytes
    public void Refuses_weak_passwords(string password) =>
        Assert.Throws<DomainValidationException>(() => PasswordPolicy.Validate(password, "Maryam"));

    [Fact]
    public void Accepts_a_sound_password_and_ignores_short_user_names() =>
        PasswordPolicy.Validate("Kh9!tree-mo", "tr");
}
