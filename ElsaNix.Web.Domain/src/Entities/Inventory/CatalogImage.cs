namespace ElsaNix.Web.Domain.Entities.Inventory;

/// <summary>
/// صورة لكل صنف او زمرة، تُخزن خارج الاسطر الخفيفة.
/// </summary>
public class CatalogImage
{
    /// <summary>
    /// There is no Id property; the pair OwnerType and OwnerId names the product or category.
    /// </summary>
    public CatalogImageOwner OwnerType { get; set; }
    public int OwnerId { get; set; }

    public byte[] Data { get; set; } = Array.Empty<byte>();

    public string ContentType { get; set; } = "image/png";

    public DateTime UpdatedAtUtc { get; set; }
}
