namespace ElsaNix.Web.Application.Dtos.Inventory;

public class CategoryRequestDto
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int? ParentId { get; set; }
}

/// <summary>تغییر نام یا جابه‌جایی دسته.</summary>
public class CategoryUpdateRequestDto
{
    public string Title { get; set; } = "";
    public int? ParentId { get; set; }
}

/// <summary>گرهٔ درخت دسته‌ها با شمار کالاها و زیرشاخه‌ها.</summary>
public class CategoryResponseDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int? ParentId { get; set; }
    public long? ImageVersion { get; set; }
    public int ProductCount { get; set; }
    public List<CategoryResponseDto>? Children { get; set; }
}

/// <summary>
/// تصویر کالا/دسته به صورت data URL؛ خالی یا null یعنی حذف تصویر.
/// </summary>
public class ImageRequestDto
{
    public string? Image { get; set; }
}

/// <summary>بایت‌های تصویر ذخیره‌شده؛ Version برای ETag است.</summary>
public sealed record CatalogImageFile(byte[] Data, string ContentType, long Version);
