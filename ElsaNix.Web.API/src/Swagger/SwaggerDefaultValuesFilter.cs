/*
 * Gives every OpenAPI parameter named dayOfToday, in any casing, a default of the current
 * business-local time, formatted to the second without an offset, and marks it required.
 */
using ElsaNix.Web.Domain.Time;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ElsaNix.Web.API.Swagger;

public class SwaggerDefaultValuesFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Defaults the dayOfToday parameter to the current business-local time and makes it required.
        if (operation.Parameters != null)
        {
            foreach (OpenApiParameter parameter in operation.Parameters)
            {
                if (parameter.Name.Equals("dayOfToday", StringComparison.OrdinalIgnoreCase))
                {
                    // The default is computed each time Apply runs, so it reflects when the
                    // document was generated.
                    parameter.Schema.Default = new OpenApiString(BusinessClock.ToLocal(DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss"));
                    parameter.Required = true;
                }
            }
        }
    }
}
