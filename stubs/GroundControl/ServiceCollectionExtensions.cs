// Stand-in for the maker's Aldavo.Labs.Beehive.GroundControl library (not served by the registries
// here): the registration of its repositories over the Apiary context.
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Labs.Beehive.GroundControl;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Register the repositories and services that work on the scoped ApiaryContext
    /// </summary>
    public static IServiceCollection AddBeehiveContextRepositories(this IServiceCollection services)
        => services.AddScoped<BeehiveInstructionsRepository>()
                   .AddScoped<BeehiveQueueManager>();
}
