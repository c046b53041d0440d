/*
 * Paging wrapper record for class items; Result starts null unless assigned, unlike
 * PagedResultDto's pre-built list.
 */
namespace ElsaNix.Web.Application.Dtos;

public record PaginationDto<TDto> where TDto : class
{
    public int CurrentPage { get; set; }
    public int Count { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public List<TDto> Result { get; set; }
}
