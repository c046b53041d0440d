namespace ElsaNix.Web.API.Filters;

/// <summary>
/// Allows an action (or its controller) to be called while the caller's token says a password
/// change is required.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AllowWhenPasswordChangeRequiredAttribute : Attribute
{
}
