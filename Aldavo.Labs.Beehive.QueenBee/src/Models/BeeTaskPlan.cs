using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.QueenBee.Models;

/// <summary>
/// A class with all data related to a task plan
/// </summary>
public class BeeTaskPlan : IEquatable<BeeTaskPlan>
{
    /// <summary>
    /// Initialize a new instance of <see cref="BeeTaskPlan"/> class
    /// </summary>
    /// <param name="instructions">The loaded instructions</param>
    /// <param name="queuedElement">The queued element that is running the task</param>
    public BeeTaskPlan(Instructions instructions, EnqueuedInstructions queuedElement)
    {
        Instructions = instructions;
        QueuedElement = queuedElement;
    }

    /// <summary>
    /// The loaded instructions
    /// </summary>
    public Instructions Instructions { get; }

    /// <summary>
    /// The queued element that is running the task
    /// </summary>
    public EnqueuedInstructions QueuedElement { get; }

    /// <summary>
    /// Gets a string representing the model
    /// </summary>
    /// <returns>The string representation of the model</returns>
    public override string ToString()
    {
        // For example, source "Api", name "Import" and id 42 give "[Api] Import (42)". This reads
        // Instructions, so it throws if the plan was built with null instructions.
        return $"[{Instructions.Source}] {Instructions.Name} ({Instructions.Id})";
    }

    /// <summary>
    /// Compare current instance with the given object
    /// </summary>
    /// <param name="obj">Object to check</param>
    /// <returns>Return TRUE if the given object is strongly equals to this instance</returns>
    public override bool Equals(object? obj)
    {
        return obj is BeeTaskPlan plan && Equals(plan);
    }

    /// <summary>
    /// Compare current instance with the given object
    /// </summary>
    /// <param name="other">Object to check</param>
    /// <returns>Return TRUE if the given object is strongly equals to this instance</returns>
    public bool Equals(BeeTaskPlan? other)
    {
        if (other is null) return false;
        // Same reference is equal without reading the ids.
        if (ReferenceEquals(this, other)) return true;

        // Identity is the pair of ids only. Two plans with the same instruction id and queued
        // element id are equal even if their other loaded data differs.
        return Instructions.Id.Equals(other.Instructions.Id) && QueuedElement.Id.Equals(other.QueuedElement.Id);
    }

    /// <summary>
    /// Return the hash code for this object
    /// </summary>
    /// <returns>The hash code</returns>
    public override int GetHashCode()
    {
        // This must combine the same two ids that Equals compares, so that equal plans land in the
        // same bucket of a set or dictionary.
        return HashCode.Combine(Instructions.Id.GetHashCode(), QueuedElement.Id.GetHashCode());
    }

    /// <summary>
    /// Overload of the Equals operator
    /// </summary>
    /// <param name="left">Left object</param>
    /// <param name="right">Right object</param>
    /// <returns>Return TRUE if the given objects are strong equals to this instance</returns>
    public static bool operator ==(BeeTaskPlan? left, BeeTaskPlan? right)
    {
        // This binds to the static object.Equals: two nulls are equal, one null is not, and
        // otherwise it calls Equals(object) above.
        return Equals(left, right);
    }

    /// <summary>
    /// Overload of the Different operator
    /// </summary>
    /// <param name="left">Left object</param>
    /// <param name="right">Right object</param>
    /// <returns>Return TRUE if the given objects are NOT strong equals to this instance</returns>
    public static bool operator !=(BeeTaskPlan? left, BeeTaskPlan? right)
    {
        return !Equals(left, right);
    }
}
