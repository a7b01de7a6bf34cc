using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Models;

/// <summary>
/// <para>A plan that describes all features and properties related to an Enqueue instance</para>
/// </summary>
public class EnqueueingPlan
{
  /// <summary>
  /// <para>Instructions that refer to such plan</para>
  /// </summary>
  public readonly Instructions Instructions;

  /// <summary>
  /// Instructions is a readonly field, so the same plan always refers to the same set; other
  /// options default to false or null.
  /// </summary>
  public EnqueueingPlan(Instructions instructions)
  {
    Instructions = instructions;
  }

  /// <summary>
  /// <para>If true, such Instructions Set will be inserted regardless of Execution Date field</para>
  /// </summary>
  public bool RunAsSoonAsPossible { get; set; } = false;

  /// <summary>
  /// <para>If true, such Instructions Set will be run by CLI Tool. Such property cannot be overridden</para>
  /// </summary>
  public bool CliReservedRun { get; set; } = false;

  /// <summary>
  /// <para>If set, such instruction will be inserted with a specific assignment and without a specific execution order</para>
  /// </summary>
  public Guid? EnforcedBeehiveId { get; set; }

  /// <summary>
  /// <para>If not null, overrides the execution parameters provided along initial query specification</para>
  /// </summary>
  public string? OverriddenExecutionParams { get; set; }

  /// <summary>
  /// <inheritdoc />
  /// </summary>
  public override string ToString() => $"[{Instructions.Source}] {Instructions.Name} (Id: {Instructions.Id})";
}
