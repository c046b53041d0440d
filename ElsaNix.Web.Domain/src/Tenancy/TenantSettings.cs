namespace ElsaNix.Web.Domain.Tenancy
{
    /// <summary>
    /// A tenant declared in the settings file, for the cases the license system
    /// does not cover — a second database on the same installation, or a tenant
    /// configured before licensing was in use.
    /// </summary>
    public sealed class TenantSettings
    {
        /// <summary>
        /// SQL Server connection string.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// The renewable purchase a structured license opens the workspace against. A
        /// purchase may be signed up for more than once — a second installation, a host
        /// change followed by a fresh one — and the id is the one thing they share. Left
        /// out, it is the tenant id: blank for the installation itself.
        /// </summary>
        public string PlatformSignupId { get; set; }

        /// Sentinel for a tenant that was not opened through a renewable purchase at
        /// all — provisioned by hand, or a second installation on a perpetual key.
        public const string UnlinkedPlatformSignup = "-";

        /// <summary>
        /// Provisioning's marker for this database.
        /// </summary>
        public string ProvisioningId { get; set; }

        /// <summary>
        /// Disables the tenant without removing its configuration. A disabled tenant
        /// answers no signup and serves no request, so a shop's access is revoked by
        /// flipping this and restarting, never by digging out its connection string.
        /// </summary>
        public bool Disabled { get; set; }
    }
}
