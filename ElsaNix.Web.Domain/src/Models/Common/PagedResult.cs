namespace ElsaNix.Web.Domain.Models.Common;

/// <summary>
/// One page of a list. Page starts at 1; Total counts every match, not only this page.
/// </summary>
public class PagedResult<T>
{
    public PagedResult(IReadOnlyList<T> items, int page, int pageSize, int total)
    {
        Items = items;
        Page = page;
        PageSize = pageSize;
        Total = total;
    }

    public IReadOnlyList<T> Items { get; }
    public int Page { get; }
    public int PageSize { get; }
    public int Total { get; }
}
