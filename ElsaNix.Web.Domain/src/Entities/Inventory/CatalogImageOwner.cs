/*
 * Owner kinds of a catalog image, backed by a byte. The value 0 names no owner.
 */
namespace ElsaNix.Web.Domain.Entities.Inventory;

public enum CatalogImageOwner : byte
{
    Product = 1,
    Category = 2
}
