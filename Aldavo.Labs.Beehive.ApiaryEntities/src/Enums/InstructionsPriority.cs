namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

/// <summary>
/// Define the priority of instructions; its value is how many times a run may be postponed
/// </summary>
public enum InstructionsPriority
{
    /// <summary>
    /// Never postponed
    /// </summary>
    Critical,

    /// <summary>
    /// Postponed at most once
    /// </summary>
    High,

    /// <summary>
    /// Postponed at most twice
    /// </summary>
    Normal,

    /// <summary>
    /// Postponed at most three times
    /// </summary>
    Low
}
