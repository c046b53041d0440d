/*
 * Contract for entities that carry a deleted flag and an optional UTC time of deletion.
 */
namespace ElsaNix.Web.Domain.Entities;

public interface ISoftDeletable
{
    bool IsDeleted { get; set; }
    DateTime? DeletedAtUtc { get; set; }
}
