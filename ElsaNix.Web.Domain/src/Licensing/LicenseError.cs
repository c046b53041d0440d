/*
 * License error kinds, numbered 1 to 8. The value 0 names none of them.
 */
namespace ElsaNix.Web.Domain.Licensing;

public enum LicenseError
{
    Malformed = 1,
    BadSignature = 2,
    NewerVersion = 3,
    WrongServer = 4,
    Expired = 5,
    NoTrustedKey = 6,
    NeedsActivation = 7,
    Stopped = 8
}
