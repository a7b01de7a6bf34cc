/*
 * Base for services that load in the background. Initialize runs the subclass's InitializeAsync on
 * the thread pool, and IsLoaded returns that task until it finishes, or a completed task before
 * Initialize is called.
 */
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Abstractions;

public abstract class AsyncInitializingService
{
	protected readonly ILogger Logger;
	private Task? _initializingTask;

	protected abstract Task InitializeAsync();

	/// <summary>
	/// GetType gives the concrete subclass, so log entries carry the derived service's context.
	/// </summary>
	protected AsyncInitializingService()
		=> Logger = BeehiveLogger.GetGlobalLogger()
							     .ForContext(GetType());

	public Task IsLoaded
		=> _initializingTask ?? Task.CompletedTask;

	public void Initialize()
		=> _initializingTask = Task.Run(async () =>
		   {
			   Logger.Information($"{GetType()} is initializing");
				await InitializeAsync();
				// Clearing the field makes IsLoaded return a completed task. If InitializeAsync
				// throws, this line is skipped and IsLoaded keeps returning the faulted task.
				_initializingTask = null;
			});
}
