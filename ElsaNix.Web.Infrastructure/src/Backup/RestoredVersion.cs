/*
 * Outcome codes the restore handler passes back to its caller.
 */
namespace ElsaNix.Web.Infrastructure.Backup
{
    public enum RestoredVersion
    {
        Ok,
        NotElsaNix,
        Newer,
    }
}
