/*
 * An exception for a refresh token that is not accepted, with a fixed message.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class InvalidRefreshTokenException : Exception
{
    public InvalidRefreshTokenException()
        : base("نشست شما به پایان رسیده است؛ لطفاً دوباره وارد شوید")
    {
    }
}
