using System.Collections.Generic;

namespace TorraLix.Runtime;

/// <summary>
/// Decides, a few times a second per visible monster, whether it is worth
/// telling the user "that one is casting something dodgeable right now".
/// Caller supplies the already-read <c>(entity_id, action_id, now)</c> and the
/// timing knobs. The tracker owns one piece of state per entity: the action
/// currently being watched, when that action was first seen in the current
/// spell, and when the overlay last announced that entity.
///
/// READ-ONLY / PASSIVE. This tracker never touches game memory and never
/// injects input. It only decides whether "this one just started casting
/// something you can move out of" is true and not stale.
/// </summary>
public sealed class MonsterCastTracker
{
    /// <summary>
    /// Value type: every change to a copy only sticks once it is written back with
    /// _states[entityId] = state.
    /// </summary>
    private struct CastState
    {
        public int ActionId;
        public long LastAnnouncedMs;
        public long SinceMs;
    }

    /// <summary>
    /// Minimum spacing, in milliseconds, between two re-arms of the same
    /// action's pending timer while the caller reports the monster as still
    /// actively casting.
    /// </summary>
    private const long PulseRearmMs = 300L;

    private readonly Dictionary<long, CastState> _states = new();

    /// <summary>
    /// Announces a monster once its action id has stayed the same for at least
    /// <paramref name="sustainMs"/>, at most once per spell and never more
    /// often than <paramref name="perEntityCooldownMs"/>.
    ///
    /// <para>
    /// When <paramref name="actingPulse"/> is true and the action id did not
    /// change, the spell start is moved to now at most every
    /// <see cref="PulseRearmMs"/>, so a monster that repeats the same cast can
    /// be announced again.
    /// </para>
    /// <para>
    /// <paramref name="repeatSameActionAfterMs"/> (default 0 = disabled) lets a
    /// spell that was already announced be announced again once that much time
    /// has passed since the last announcement.
    /// </para>
    /// </summary>
    public bool ShouldDodge(
        long entityId,
        int actionId,
        long nowMs,
        long sustainMs,
        long perEntityCooldownMs,
        bool actingPulse = false,
        long repeatSameActionAfterMs = 0L
    )
    {
        if (!_states.TryGetValue(entityId, out var state))
        {
            state = default;
            state.SinceMs = nowMs;
            // A quarter of long.MinValue keeps nowMs minus it from overflowing for any
            // non-negative now, lets the first cooldown check pass, and stays below any SinceMs,
            // so the spell reads as not yet announced.
            state.LastAnnouncedMs = long.MinValue / 4;
        }
        // Action 0 means not casting. Clearing ActionId makes the next nonzero action count as a
        // new spell with a fresh start time, even if it is the same id as before.
        if (actionId == 0)
        {
            state.ActionId = 0;
            _states[entityId] = state;
            return false;
        }
        if (state.ActionId != actionId)
        {
            state.ActionId = actionId;
            state.SinceMs = nowMs;
            _states[entityId] = state;
        }
        else if (actingPulse && nowMs - state.SinceMs >= PulseRearmMs)
        {
            state.SinceMs = nowMs;
            _states[entityId] = state;
        }
        // The spell was already announced if the last announcement is at or after its start.
        // Moving SinceMs forward, on a new action or a pulse re-arm, makes it announceable again.
        bool consumed = state.LastAnnouncedMs >= state.SinceMs;
        bool repeatDue = repeatSameActionAfterMs > 0 && consumed && (nowMs - state.LastAnnouncedMs) >= repeatSameActionAfterMs;
        // With sustainMs 200 and the action first seen at 1000, the earliest announcement is at
        // 1200.
        bool sustained = nowMs - state.SinceMs >= sustainMs;
        bool cooledDown = nowMs - state.LastAnnouncedMs >= perEntityCooldownMs;
        if (!sustained)
        {
            _states[entityId] = state;
            return false;
        }
        if (consumed && !repeatDue)
        {
            _states[entityId] = state;
            return false;
        }
        if (!cooledDown)
        {
            _states[entityId] = state;
            return false;
        }
        // Stamping now makes consumed true until SinceMs moves past it.
        state.LastAnnouncedMs = nowMs;
        _states[entityId] = state;
        return true;
    }

    /// <summary>Drops one monster's state (call when the caller stops seeing it).</summary>
    public void Forget(long entityId)
    {
        _states.Remove(entityId);
    }

    /// <summary>Drops every tracked monster.</summary>
    public void Reset()
    {
        _states.Clear();
    }
}
