using ElsaNix.Web.Application.Dtos.Inventory;
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Structure;

/// <summary>
/// Delivery of item, product and profile photos stored in the tenant database, cacheable for a
/// year under an ETag that changes with every update.
/// </summary>
public static class CatalogImageResults
{
    /// <summary>Upper bound for an uploaded photo, in bytes, at the ASP.NET Core level.</summary>
    public const long MaxRequestBytes = 512 * 1024;

    public static IActionResult File(ControllerBase controller, CatalogImageFile? image)
    {
        // A missing photo gives a 404, with none of the caching headers set.
        if (image is null)
        {
            return controller.NotFound();
        }

        // 31536000 s is 365 days. Immutable tells the browser not to revalidate within that time,
        // and private keeps shared caches from storing the photo.
        controller.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
        // HTTP requires ETag values to be quoted, for example "42" for Version 42.
        controller.Response.Headers.ETag = $"\"{image.Version}\"";
        // Stops browsers from treating the bytes as any type other than ContentType.
        controller.Response.Headers["X-Content-Type-Options"] = "nosniff";

        return controller.File(image.Data, image.ContentType);
    }
}
