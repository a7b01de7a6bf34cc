/*
 * Resolves the registered BeehiveLoggerProvider from a service provider and passes each
 * CreateLogger overload straight to it. Callers that hold only an IServiceProvider can build
 * Serilog loggers by name and path segments, by generic type or by context type.
 * GetRequiredService throws when no provider is registered.
 */
using Aldavo.Labs.Beehive.QueenBee.Core.Logger;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Extensions;

internal static class ServiceProviderExtensions
{
    public static BeehiveLoggerProvider GetLoggerProvider(this IServiceProvider serviceProvider)
        => serviceProvider.GetRequiredService<BeehiveLoggerProvider>();

    public static ILogger CreateLogger(this IServiceProvider serviceProvider, String name, params String[] path)
        => serviceProvider.GetLoggerProvider().CreateLogger(name, path);

    public static ILogger CreateLogger<T>(this IServiceProvider serviceProvider, String name, params String[] path)
        => serviceProvider.GetLoggerProvider().CreateLogger<T>(name, path);

    public static ILogger CreateLogger(this IServiceProvider serviceProvider, Type contextType, String name, params String[] path)
        => serviceProvider.GetLoggerProvider().CreateLogger(contextType, name, path);
}
