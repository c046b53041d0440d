/*
 * Serilog destructuring policy that logs an object as a structure with masked values wherever a
 * property name looks sensitive. For each runtime type, the public readable non-indexed instance
 * properties are found once and cached. Types with no sensitive property cache null, so the policy
 * declines and Serilog destructures them in its usual way. When the policy applies, sensitive
 * properties become the mask and every other property value is handed back to the factory, so
 * nested objects can pass through this policy again.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace ElsaNix.Web.API.Logging;

/// <summary>
/// اشیائی که خصوصیتی با نام حساس (رمز، توکن، کلید، اطلاعات تماس و ...) دارند در لاگ به‌صورت ساختاری
/// نوشته می‌شوند و مقدار آن خصوصیات با ماسک جایگزین می‌شود. سایر اشیاء و مقادیر ساده
/// به حال خود می‌مانند.
/// </summary>
public class SensitiveDataDestructuringPolicy : IDestructuringPolicy
{
    private const string Mask = "***";
    /// <summary>
    /// Matching is by substring of the lower-cased property name, so "UserPhoneNumber" and
    /// "MobileNo" both match, and so does any other name that merely contains one of these parts.
    /// </summary>
    private static readonly string[] SensitiveNameParts =
        ["password", "token", "secret", "apikey", "connectionstring", "cookie", "authorization", "nationalid", "mobile", "phone", "address", "fullname", "email"];
    /// <summary>
    /// Null results are cached as well, so a type without sensitive properties is reflected over
    /// only once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]?> Cache = new();

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue? result)
    {
        result = null;
        var properties = Cache.GetOrAdd(value.GetType(), GetPropertiesIfSensitive);
        if (properties is null) return false;
        var children = new List<LogEventProperty>(properties.Length);
        foreach (var property in properties)
        {
            LogEventPropertyValue child;
            if (IsSensitive(property))
            {
                child = new ScalarValue(Mask);
            }
            else
            {
                object? inner;
                try { inner = property.GetValue(value); }
                catch (Exception ex) { inner = "The property accessor threw an exception: " + ex.GetType().Name; }
                child = propertyValueFactory.CreatePropertyValue(inner, destructureObjects: true);
            }
            children.Add(new LogEventProperty(property.Name, child));
        }
        result = new StructureValue(children, value.GetType().Name);
        return true;
    }

    private static PropertyInfo[]? GetPropertiesIfSensitive(Type type)
    {
        // فقط اشیاء ساختاری؛ مقادیر ساده، رشته‌ها و مجموعه‌ها بدون دست‌کاری می‌مانند.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) ||
            typeof(IEnumerable).IsAssignableFrom(type)) return null;
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .ToArray();
        return properties.Any(IsSensitive) ? properties : null;
    }

    private static bool IsSensitive(PropertyInfo property)
    {
        // Value-typed properties never count as sensitive, so a bool named "EmailConfirmed" is
        // logged as is and does not by itself make the type masked.
        if (property.PropertyType.IsValueType) return false;
        var name = property.Name.ToLowerInvariant();
        return SensitiveNameParts.Any(name.Contains);
    }
}
