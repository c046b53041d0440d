using ElsaNix.Web.Application.Dtos.Import;
using ElsaNix.Web.Domain.Models.Import;
using System.Linq;

namespace ElsaNix.Web.Application.Mappings;

public static class ImportMappings
{
    /// <summary>
    /// The spread expressions copy each collection, so the DTO does not share lists with the model.
    /// </summary>
    public static ImportResultDto ToDto(this ImportResultModel model) =>
        new ImportResultDto
        {
            Saved = model.Saved,
            Total = model.Total,
            Created = model.Created,
            Updated = model.Updated,
            Unchanged = model.Unchanged,
            NewCategories = [.. model.NewCategories],
            Errors = [.. model.Errors.Select(e => new ImportRowErrorDto { Row = e.Row, Message = e.Message })],
            Notes = [.. model.Notes]
        };
}
