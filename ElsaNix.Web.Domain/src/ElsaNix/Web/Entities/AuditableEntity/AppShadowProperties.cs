/*
 * A plain data bag carrying a user agent, an IP, a timestamp and an optional user id.
 */
namespace ElsaNix.Web.Entities.AuditableEntity;

public class AppShadowProperties
{
    public string UserAgent { get; set; }
    public string UserIp { get; set; }
    public DateTime Now { get; set; }
    public int? UserId { get; set; }
}
