// Stand-in for the GroundControl server (see Program.cs): hands the due queue elements to the
// connected instances that have their task.
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.GroundControl.Hub;

public class QueueDispatcher : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(3);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<GroundControlHub> _hubContext;
    private readonly ILogger<QueueDispatcher> _logger;

    public QueueDispatcher(IServiceScopeFactory scopeFactory, IHubContext<GroundControlHub> hubContext, ILogger<QueueDispatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _hubContext = hubContext;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await DispatchAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Queue elements could not be dispatched");
            }

            await Task.Delay(Tick, stoppingToken);
        }
    }

    /// <summary>
    /// Hand each due, Idle, unassigned, not aborted, not CLI-reserved element to a connected
    /// instance that has its task
    /// </summary>
    private async Task DispatchAsync()
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<ApiaryContext>();
        var now = DateTime.UtcNow;
        var dueElements = await context.EnqueuedInstructions
                                       .Include(q => q.Instructions)
                                       .Where(q => !q.IsAborted && !q.IsCliReservedRun && q.State == QueueState.Idle &&
                                                   q.RequestedExecutionDate <= now && !q.Assignments.Any())
                                       .ToListAsync();
        foreach (var element in dueElements)
        {
            if (await FindInstanceAsync(context, element.Instructions.Source) is { } connectionId)
                await AssignAsync(context, element, connectionId);
        }
    }

    /// <summary>
    /// The connected instance with the task and the fewest running assignments, other than the
    /// excluded one
    /// </summary>
    public static Task<string?> FindInstanceAsync(ApiaryContext context, string source, string? excludedConnectionId = null)
        => context.BeehiveInstances
                  .Where(i => i.State == BeehiveInstanceState.Connected && i.ConnectionId != excludedConnectionId && i.Tasks.Any(t => t.Source == source))
                  .OrderBy(i => i.Assignments.Count(a => a.EnqueuedInstructions.State != QueueState.Completed))
                  .Select(i => i.ConnectionId)
                  .FirstOrDefaultAsync();

    /// <summary>
    /// <b>True</b> while the element has been postponed fewer times than its priority allows
    /// </summary>
    public static bool CouldBePostponed(EnqueuedInstructions element)
        => element.PostponedCount < (int)element.Instructions.Priority;

    /// <summary>
    /// Store the assignment of the element to the instance and send it the RunEnqueuedAssignment message
    /// </summary>
    public async Task AssignAsync(ApiaryContext context, EnqueuedInstructions element, string connectionId)
    {
        context.EnqueuedInstructionsAssignments.Add(new EnqueuedInstructionsAssignment
        {
            QueuedElementId = element.Id,
            ConnectionId = connectionId,
            State = AssignmentState.Outgoing,
            AssignedDate = DateTime.UtcNow
        });
        await context.SaveChangesAsync();

        var message = new RunEnqueuedAssignmentMessage
        {
            QueuedElementId = element.Id,
            CouldBeReassigned = await FindInstanceAsync(context, element.Instructions.Source, connectionId) is not null,
            CouldBePostponed = CouldBePostponed(element)
        };
        await _hubContext.Clients.Client(connectionId).SendAsync("RunEnqueuedAssignment", message);
        _logger.LogInformation("Assigned {QueuedElementId} to {ConnectionId}", element.Id, connectionId);
    }
}
