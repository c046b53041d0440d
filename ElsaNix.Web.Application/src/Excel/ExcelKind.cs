namespace ElsaNix.Web.Application.Excel;

/// <summary>
/// نوع مقدار ستون: قالب خانه در خروجی و شیوهٔ خواندن آن در ورود.
/// </summary>
public enum ExcelKind
{
    Text,
    Money,
    Integer,
    Number,
    YesNo
}
