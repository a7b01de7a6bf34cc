/*
 * Bundles a worker, the instructions it will run and the queue entry they came from into one
 * read-only plan. Equality and hashing use only the instruction id and the queue entry id, so the
 * worker plays no part.
 */
using System;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Core.Interfaces;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Models;

public class BeeTaskPlan : IEquatable<BeeTaskPlan>
{
    public BeeTaskPlan(IWorkerBee workerBee, Instructions instructions, EnqueuedInstructions queuedElement)
    {
        WorkerBee = workerBee;
        Instructions = instructions;
        QueuedElement = queuedElement;
    }

    public Instructions Instructions { get; }

    public EnqueuedInstructions QueuedElement { get; }

    public IWorkerBee WorkerBee { get; }

    public override string ToString() => $"[{Instructions.Source}] {Instructions.Name} ({Instructions.Id})";

    public override bool Equals(object? obj)      => obj is BeeTaskPlan planInstance && Equals(planInstance);

    public bool Equals(BeeTaskPlan? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Two plans with the same instruction id but different queue entries are not equal.
        return Instructions.Id.Equals(other.Instructions.Id) && QueuedElement.Id.Equals(other.QueuedElement.Id);
    }

    public override int GetHashCode()                     => HashCode.Combine(Instructions.Id.GetHashCode(), QueuedElement.Id.GetHashCode());
    /// <summary>
    /// Resolves to the static object.Equals, so two nulls compare equal and a single null compares
    /// unequal.
    /// </summary>
    public static   bool operator ==(BeeTaskPlan left, BeeTaskPlan right) => Equals(left, right);
    public static   bool operator !=(BeeTaskPlan left, BeeTaskPlan right) => !Equals(left, right);
}
