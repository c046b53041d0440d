/*
 * Contract exposing this server's identifier as a string.
 */
namespace ElsaNix.Web.Domain.Licensing;

public interface IServerIdentity
{
    string ServerId { get; }
}
