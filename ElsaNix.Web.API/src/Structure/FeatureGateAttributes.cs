using ElsaNix.Web.Domain.Licensing;

namespace ElsaNix.Web.API.Structure;

/// <summary>
/// Marks a controller or an action as gated by <see cref="Feature"/>. Only the strongest marker is
/// read – the most specific one wins over a class-level marker.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public abstract class FeatureGateAttribute : Attribute;

/// <summary>
/// The licence must include this feature for the marked controller or action.
/// </summary>
public sealed class RequiresFeatureAttribute(Feature feature) : FeatureGateAttribute
{
    public Feature Feature { get; } = feature;
}

/// <summary>
/// Exempts the target from licence gating. On an action, it overrides a RequiresFeature on its
/// controller.
/// </summary>
public sealed class AlwaysAvailableAttribute : FeatureGateAttribute;

/// <summary>
/// An action that changes no state though it is a POST.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class ReadsOnlyAttribute : Attribute;
