/*
 * Abstract entity bases: SystemEntity implements IAuditableEntity with a SystemId that starts at
 * 1, and BaseEntity extends it with an integer Id.
 */
using ElsaNix.Web.Entities.AuditableEntity;
using System.ComponentModel.DataAnnotations;

namespace ElsaNix.Web.Entities;

public abstract class BaseEntity : SystemEntity
{
    [Display(Name = "شناسه")]
    public int Id { get; set; }
}

public abstract class SystemEntity : IAuditableEntity
{
    [Display(Name = "کد نماینده")]
    public int SystemId { get; set; } = 1;
}
