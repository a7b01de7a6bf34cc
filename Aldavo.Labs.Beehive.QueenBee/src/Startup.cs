/*
 * Starts the QueenBee host and keeps it running until shutdown. The static identity, current-run
 * and database objects are created once and shared by the logger options, the DI registrations and
 * the worker-bee gate. RunBeehiveAsync configures the current run first. It then chains
 * Windows-service setup, service registration and Serilog setup, builds the host, waits for the
 * GroundControlConnector initializer to finish loading, and only then runs the host.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Hardware.Info;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.GroundControl;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Configurations;
using Aldavo.Labs.Beehive.QueenBee.InternalBee;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Aldavo.Labs.Beehive.QueenBee.WorkerBees;
using Serilog;
using Serilog.Extensions.Hosting;
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable ClassNeverInstantiated.Global
// ReSharper disable UnusedMethodReturnValue.Global

namespace Aldavo.Labs.Beehive.QueenBee
{
    public static class Startup
    {
        private static readonly IBeehiveDatabase BeehiveDatabase = new BeehiveDatabase();
        private static readonly IBeehiveIdentity BeehiveIdentity = new BeehiveIdentity();
        private static readonly IBeehiveCurrentRun BeehiveCurrentRun = new BeehiveCurrentRun();

        /// <summary>
        /// Static initializers run in textual order, so this must stay below the three fields it
        /// reads; moved above them, those fields would still be null when it is built.
        /// </summary>
        private static readonly BeehiveLoggerOptions BeehiveGlobalLoggerOptions = new()
        {
            Assembly = BeehiveIdentity.Assembly, CurrentRun = BeehiveCurrentRun,
            ConnectionString = BeehiveDatabase.ConnectionString
        };

        public static async Task RunBeehiveAsync(this IHostBuilder hostBuilder, 
            Action<HostBuilderContext, IServiceCollection>? configureServices = null)
        {
            // This runs before anything else because IsDevelopment and IsService are read later,
            // when services are registered.
            BeehiveCurrentRun.Configure();
            var logger = BeehiveLogger.GetGlobalLogger();

            try
            {
                // The inner await builds the host and finishes the async initializers, and the
                // outer await runs the host, so hosted services start only after initialization is
                // done.
                await (await hostBuilder
                    .ConfigureWindowsService()
                    .ConfigureBeehiveServices(configureServices)
                    .UseSerilog((_, configuration) => BeehiveLogger.ConfigureDefault(configuration, BeehiveGlobalLoggerOptions), preserveStaticLogger: false, writeToProviders: false)
                    .BuildAndInitializeAsync(typeof(GroundControlConnector)))
                    .RunAsync();
            }
            catch (Exception exception)
            {
                // Failures while building, initializing or running are logged as fatal and not
                // rethrown, so the method still completes normally.
                logger.Fatal(exception, "Unhandled Service Exception");
            }
            finally
            {
                logger.Information("Service is Shutting down...");
            }
        }

        /// <summary>
        /// Each listed type is resolved and initialized in turn, and the loop waits for its
        /// IsLoaded task before moving to the next type, so the initializers never overlap.
        /// </summary>
        private static async Task<IHost> BuildAndInitializeAsync(this IHostBuilder builder, params Type[] asyncInitializerTypes)
        {
            var host = builder.Build();
            foreach (var type in asyncInitializerTypes)
            {
                // GetRequiredService throws if the type was never registered, and a registered
                // type that is not an AsyncInitializingService stops startup here.
                if (host.Services.GetRequiredService(type) is not AsyncInitializingService service)
                    throw new Exception($"Requested Service Type {type.FullName} is not an AsyncInitializingService");
                service.Initialize();
                await service.IsLoaded;
            }

            return host;
        }
        
        private static IHostBuilder ConfigureWindowsService(this IHostBuilder hostBuilder)
        {
            // With the Ignore behaviour, an exception in one background service does not stop the
            // host or the other services.
            return hostBuilder
                .UseWindowsService(options => { options.ServiceName = BeehiveIdentity.Assembly; })
                .ConfigureHostOptions(options => { options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore; });
        }

        private static IHostBuilder ConfigureBeehiveServices(this IHostBuilder hostBuilder, 
            Action<HostBuilderContext, IServiceCollection>? configureServices = null)
        {
            return hostBuilder.ConfigureServices((context, collection) =>
            {
                var logger = BeehiveLogger.GetGlobalLogger();
                logger.Information($"Buzz....Buzz... QueenBee, version {BeehiveIdentity.Version} is flying up.");
                logger.Information($"{BeehiveIdentity.Assembly} is trying to startup.");

                // Configuring Service Injections
                collection.AddSingleton<BeehiveLoggerProvider>();
                collection.AddSingleton<GroundControlConnector>();
                collection.AddSingleton(BeehiveIdentity);
                collection.AddSingleton(BeehiveCurrentRun);
                collection.AddSingleton(BeehiveDatabase);
                // Transient lifetime means every resolution creates a new HardwareInfo instance.
                collection.AddTransient<IHardwareInfo>(_ => new HardwareInfo());
                collection.AddLogging(configure => 
                    configure.AddSerilog(BeehiveLogger.CreateLogger(new BeehiveLoggerOptions
                    {
                        Assembly = BeehiveIdentity.Assembly,
                        LoggerName = BeehiveLogger.GlobalLoggerName,
                        CurrentRun = BeehiveCurrentRun,
                        ConnectionString = BeehiveDatabase.ConnectionString
                    })));

                // Scoped lifetime gives each DI scope its own ApiaryContext, and every instance
                // shares the one connection string.
                collection.AddDbContext<ApiaryContext>(x => x.UseSqlServer(BeehiveDatabase.ConnectionString), ServiceLifetime.Scoped);
                collection.AddBeehiveContextRepositories();
                // Only assemblies already loaded when this lambda runs are scanned for mapping
                // profiles.
                collection.AddAutoMapper(c => c.AddMaps(AppDomain.CurrentDomain.GetAssemblies()));
                
                // Register Metrics Sender only on Non-dev
                if (!BeehiveCurrentRun.IsDevelopment)
                    collection.AddWorkerBee<MetricsBee>();
                
                // Register CommandPrompt only in non-service
                if (!BeehiveCurrentRun.IsService)
                {
                    collection.AddSingleton<PromptService>();
                    collection.AddHostedService<InteractiveBee>();
                }
                
                // Allow Services configuration
                configureServices?.Invoke(context, collection);
            });
        }
        
        public static void AddWorkerBee<T>(this IServiceCollection collection) where T : class, IWorkerBee, IHostedService
        {
            // Outside service mode, worker bees are not registered at all.
            if (!BeehiveCurrentRun.IsService) return;
            collection.AddSingleton<T>();
            // The hosted-service entry resolves the same singleton, so injecting T anywhere gives
            // the instance the host actually runs.
            collection.AddHostedService(provider => provider.GetRequiredService<T>());
        }
    }
}
