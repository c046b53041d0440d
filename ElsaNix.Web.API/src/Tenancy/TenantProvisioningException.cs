namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// A refused or failed operation, already worded for the operator.
/// </summary>
public sealed class TenantProvisioningException(string message) : Exception(message);
