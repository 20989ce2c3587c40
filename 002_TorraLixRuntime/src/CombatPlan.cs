#nullable enable
using System;
using System.Collections.Generic;

namespace TorraLix.Runtime;

/// <summary>A single candidate approach lane. (<see cref="Hx"/>, <see cref="Hy"/>) is the grid
/// point the bot would aim at if this lane were chosen; <see cref="Safety"/> is the lane's score;
/// <see cref="Walkable"/> tells whether that point is walkable.</summary>
public readonly record struct CombatLane(double Hx, double Hy, double Safety, bool Walkable);

/// <summary>Snapshot of the bot's approach-plan decision input. <see cref="TimestampMs"/> is on the
/// <see cref="Environment.TickCount64"/> clock, which <see cref="CombatPlanTelemetry.Recent"/> uses
/// to drop stale snapshots.</summary>
public sealed record CombatPlan(
    double PlayerGridX,
    double PlayerGridY,
    IReadOnlyList<CombatLane> Lanes,
    bool HasChosen,
    double ChosenHx,
    double ChosenHy,
    double TargetGridX,
    double TargetGridY,
    bool HasRoll,
    double RollGridX,
    double RollGridY,
    bool HasCentroid,
    double CentroidX,
    double CentroidY,
    string Mode,
    long TimestampMs);

/// <summary>Static handle the bot publishes CombatPlan snapshots through. The snapshot is swapped
/// under a lock; consumers always read an immutable record, so a half-written snapshot can never
/// appear.</summary>
public static class CombatPlanTelemetry
{
    /// <summary>
    /// Read and written only while holding Gate.
    /// </summary>
    private static CombatPlan? current;

    public static void Publish(CombatPlan? plan)
    {
        // Only the reference swap needs the lock, because the record is never mutated after
        // publishing. Publishing null acts like Clear.
        lock (Gate) current = plan;
    }

    public static void Clear()
    {
        lock (Gate) current = null;
    }

    /// <summary>Returns the last published plan, or null when none is published or it is older than
    /// <paramref name="maxAgeMs"/> on the <see cref="Environment.TickCount64"/> clock.</summary>
    public static CombatPlan? Recent(long maxAgeMs = 500)
    {
        lock (Gate)
        {
            if (current == null) return null;
            // For a snapshot stamped 1000 and maxAgeMs 500, a read at 1400 returns it and a read
            // at 1600 returns null. A stamp ahead of the clock gives a negative age and still
            // counts as fresh.
            return Environment.TickCount64 - current.TimestampMs <= maxAgeMs ? current : null;
        }
    }

    private static readonly object Gate = new();
}
