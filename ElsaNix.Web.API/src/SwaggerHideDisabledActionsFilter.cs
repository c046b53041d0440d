/*
 * Removes from a generated OpenAPI document each operation whose controller action is not listed
 * under the configuration key ApiAccessControl:EnabledActions, then drops any path left with no
 * operations. An operation is matched to an API description by relative path and HTTP method. The
 * description's route values then form a name such as "OrdersController.Get", which is compared to
 * the list ignoring case. Operations with no matching description are kept.
 */
using ElsaNix.Web.API.Tenancy;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;
using System;

public class SwaggerHideDisabledActionsFilter : IDocumentFilter
{
    private readonly IConfiguration _configuration;

    public SwaggerHideDisabledActionsFilter(IConfiguration configuration)
    {
        _configuration = configuration;

    }
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
		// A missing or empty section gives an empty list, so every matched operation is hidden.
		var enabledActions = _configuration.GetSection("ApiAccessControl:EnabledActions").Get<List<string>>() ?? new List<string>();
		var pathsToRemove = new List<string>();
        foreach (var path in swaggerDoc.Paths)
        {
            var operationsToRemove = new List<OperationType>();
            foreach (var op in path.Value.Operations)
            {
                // Try to match the operation to a controller/action
                var apiDesc = context.ApiDescriptions
                    .FirstOrDefault(x =>
                        x.RelativePath == path.Key.TrimStart('/') &&
                        x.HttpMethod?.ToLower() == op.Key.ToString().ToLower());
                if (apiDesc != null)
                {
                    var controller = apiDesc.ActionDescriptor.RouteValues["controller"] + "Controller";
                    var action = apiDesc.ActionDescriptor.RouteValues["action"];
                    var controllerAction = $"{controller}.{action}";

                    if (!enabledActions.Contains(controllerAction, StringComparer.OrdinalIgnoreCase))
                    {
                        operationsToRemove.Add(op.Key);
                    }
                }
            }
            // Removals are collected first and applied after the inner loop, because the
            // operations are still being enumerated inside it.
            foreach (var opType in operationsToRemove)
            {
                path.Value.Operations.Remove(opType);
            }
            // If no operations remain, remove the path
            if (path.Value.Operations.Count == 0)
            {
                pathsToRemove.Add(path.Key);
            }
        }
        foreach (var path in pathsToRemove)
        {
            swaggerDoc.Paths.Remove(path);
        }
    }
}
