/*
 * Exception type for domain rule failures; its constructors pass the message and inner exception
 * through to Exception.
 */
namespace ElsaNix.Web.Domain.Exceptions;

public class DomainValidationException : Exception
{
    public DomainValidationException()
    {
    }

    public DomainValidationException(string message) : base(message)
    {
    }

    public DomainValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
