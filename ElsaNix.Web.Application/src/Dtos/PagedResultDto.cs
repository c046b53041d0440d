/*
 * Carries one page of items along with its page number, page size and a total count set by the
 * caller.
 */
namespace ElsaNix.Web.Application.Dtos;

/// <summary>
/// پاسخ فهرست صفحه‌بندی‌شده.
/// </summary>
public class PagedResultDto<TDto>
{
    public List<TDto> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
}
