/*
 * Contract for a runnable task identified by source, id and display name. It exposes its current
 * state and report, starts asynchronously, and records exceptions tagged with a phase and a log
 * level.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Interfaces;

public interface IBeeTask
{
	public string Source { get; }
	public Guid Id { get; }
	public string DisplayName { get; }
	
	public EnqueuedInstructionsState CurrentState { get; }
	public EnqueuedInstructionsReport TaskReport { get; }
	
	public Task<BeeTaskResult> StartAsync(CancellationToken cancellationToken = default);
	public void AddLoggedException(string phase, string message, LogEventLevel level, Exception exception);
}
