namespace ElsaNix.Web.Application.Storage;

/// <summary>
/// مسیرها و فایل‌های مورد نیاز چاپ فاکتور فروش.
/// </summary>
public class ReceiptStorageOptions
{
    /// <summary>ریشه فیزیکی wwwroot که مسیرهای نسبی نسبت به آن سنجیده می‌شوند.</summary>
    public string WebRootPath { get; set; } = "";

    /// <summary>پوشه فونت‌های چاپ.</summary>
    public string FontsFolder { get; set; } = "Fonts";

    /// <summary>پوشه تصاویر.</summary>
    public string ImagesFolder { get; set; } = "Images";

    /// <summary>نام فایل‌های فونت فارسی.</summary>
    public string[] PersianFontFiles { get; set; } = ["Vazirmatn-Regular.ttf", "Vazir.ttf", "B-NAZANIN.TTF", "IranianSans.ttf"];

    /// <summary>نام فایل‌های لوگوی اختیاری.</summary>
    public string[] LogoFiles { get; set; } = ["logo.png", "logo.jpg", "logo.jpeg"];
}
