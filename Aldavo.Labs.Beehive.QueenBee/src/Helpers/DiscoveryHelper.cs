using System.Reflection;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Helpers;

/// <summary>
/// Finds the WorkerBees and the BeeTasks in the loaded assemblies
/// </summary>
internal static class DiscoveryHelper
{
    /// <summary>
    /// The concrete WorkerBee types of the beehive; the internal bees of the QueenBee are left out
    /// </summary>
    public static Type[] WorkerBeeTypes()
    {
        return ConcreteTypes<IWorkerBee>()
              .Where(t => t.GetCustomAttribute<InternalWorkerBeeAttribute>() is null)
              .ToArray();
    }

    /// <summary>
    /// The concrete BeeTask types marked with [TaskFor], whatever their WorkerBee
    /// </summary>
    public static Type[] AllBeeTaskTypes()
    {
        return ConcreteTypes<IBeeTask>()
              .Where(t => t.GetCustomAttribute<TaskForAttribute>() is not null)
              .ToArray();
    }

    /// <summary>
    /// The BeeTask types marked with [TaskFor] the given WorkerBee type
    /// </summary>
    /// <param name="workerBeeType">The WorkerBee type</param>
    public static Type[] BeeTaskTypesForWorkerBee(Type workerBeeType)
    {
        return AllBeeTaskTypes()
              .Where(t => t.GetCustomAttribute<TaskForAttribute>()!.WorkerBeeType == workerBeeType)
              .ToArray();
    }

    /// <summary>
    /// The BeeTask type of the given WorkerBee whose full name is <paramref name="source"/>
    /// </summary>
    /// <param name="workerBee">The WorkerBee</param>
    /// <param name="source">The BeeTask full name, as stored in the Instructions</param>
    /// <param name="logger">Where to log a task that is not found</param>
    /// <returns>The BeeTask type, or <b>null</b> when the WorkerBee has no such task</returns>
    public static Type? BeeTaskType(IWorkerBee workerBee, string source, ILogger? logger = null)
    {
        var type = BeeTaskTypesForWorkerBee(workerBee.GetType()).FirstOrDefault(t => t.FullName == source);
        if (type is null)
            logger?.Warning($"BeeTask {source} is not a task of WorkerBee {workerBee.Name}");
        return type;
    }

    /// <summary>
    /// The WorkerBee type that runs the BeeTask whose full name is <paramref name="source"/>
    /// </summary>
    /// <param name="source">The BeeTask full name, as stored in the Instructions</param>
    /// <param name="logger">Where to log a task that is not found</param>
    /// <returns>The WorkerBee type, or <b>null</b> when no BeeTask has that name</returns>
    public static Type? WorkerBeeTypeByTaskName(string source, ILogger logger)
    {
        var type = AllBeeTaskTypes().FirstOrDefault(t => t.FullName == source)?.GetCustomAttribute<TaskForAttribute>()!.WorkerBeeType;
        if (type is null)
            logger.Warning($"No BeeTask named {source} has been found");
        return type;
    }

    private static IEnumerable<Type> ConcreteTypes<T>()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .SelectMany(LoadableTypes)
                        .Where(t => t is { IsClass: true, IsAbstract: false, ContainsGenericParameters: false } && typeof(T).IsAssignableFrom(t));
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }
}
