namespace ElsaNix.Web.Domain.Exceptions;

/// <summary>
/// Thrown when a requested row does not exist (or lies outside the caller's scope); the message
/// names what was not found.
/// </summary>
public class EntityNotFoundException : Exception
{
    public EntityNotFoundException(string message) : base(message)
    {
    }
}
