/*
 * Adds an overload taking IConfiguration that forwards to the parameterless AddCustomServices
 * registration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.IocConfig
{
    public static class ServicesRegistry
    {
        public static void AddCustomServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddCustomServices();
        }
    }
}
