using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Models;

/// <summary>
/// <para>Result of a specific bee performed task</para>
/// </summary>
public class BeeTaskResult
{
  /// <summary>
  /// Private so a result can only come from Success or Error, which always pair Completed with no
  /// exception and Error with one.
  /// </summary>
  private BeeTaskResult(InstructionsState exitState, Exception? exception)
  {
    // Both values are fixed at construction and cannot be changed later.
    ExitState = exitState;
    Exception = exception;
  }
  
  /// <summary>
  /// <para>Exit state of current Task</para>
  /// </summary>
  public InstructionsState ExitState { get; }
  
  /// <summary>
  /// <para>Fault exception that occurred during execution, if any</para>
  /// </summary>
  public Exception? Exception { get; }
  
  
  /// <summary>
  /// <para>Generate a Task Result with Successfully Completed status</para>
  /// </summary>
  public static BeeTaskResult Success()
    => new(InstructionsState.Completed, null);
  
  /// <summary>
  /// <para>Generate a Task Result with a default error</para>
  /// </summary>
  public static BeeTaskResult Error(Exception exception)
    => new(InstructionsState.Error, exception);
}
