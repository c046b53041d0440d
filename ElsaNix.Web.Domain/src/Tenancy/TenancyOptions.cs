namespace ElsaNix.Web.Domain.Tenancy
{
    public sealed class TenancyOptions
    {
        public const string SectionName = "Tenancy";

        public bool Enabled { get; set; }

        /// <summary>
        /// The domain names are taken under, without scheme or trailing dot.
        /// A host one label under it resolves the tenant named by that label.
        /// </summary>
        public string BaseDomain { get; set; }

        /// <summary>
        /// Optional file of tenant connection strings that no license file loads:
        /// tenants declared by hand, or kept away from the public signup by being
        /// listed under "Tenants" instead. Relative paths are taken under the content root.
        /// </summary>
        public string TenantsFile { get; set; }

        /// <summary>Null when the settings are usable, otherwise the problem to report.</summary>
        public string Validate()
        {
            if (!Enabled)
                return null;

            if (string.IsNullOrWhiteSpace(BaseDomain) || BaseDomain.Contains('/') || BaseDomain.Contains(':'))
                return $"{SectionName}:{nameof(BaseDomain)} must be a domain name such as elsanix.example";

            return null;
        }
        /// <summary>
        /// Tenants declared in the settings file, keyed on the tenant id.
        /// </summary>
        public Dictionary<string, TenantSettings> Tenants { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);

        public TenantProvisioningOptions Provisioning { get; set; } = new();
    }
}
