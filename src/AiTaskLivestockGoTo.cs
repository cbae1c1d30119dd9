/*
 * Runs a walk-to-a-block trip for an animal AI task. ShouldExecute is throttled to one search
 * every ten seconds. It asks the subclass whether the need exists and for a target block, then
 * turns that block into a point. StartExecute launches an async path to the point. ContinueExecute
 * checks each tick for withdrawal, arrival, a lost path or a stuck timeout; after arrival it hands
 * every tick to ActAtTarget with the time spent there. FinishExecute stops the path and calls
 * OnFinish, and targets the pathfinder gave up on are remembered for a minute so FindTarget can
 * skip them through IsFailed.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace livestockwelfare;

/// <summary>
/// Shared pathfinding and retry logic for the tasks that send an animal to a block somewhere: water to drink,
/// shelter to stand under. Without it, every task repeats the withdrawal check, the pathfinder call, and the
/// bookkeeping of targets that turned out to be unreachable.
///
/// Concrete tasks supply <see cref="Wanted"/> (the need) and <see cref="FindTarget"/> (the nearest candidate);
/// <see cref="ActAtTarget"/> does what they are there for once they have arrived.
/// </summary>
public abstract class AiTaskLivestockGoTo : AiTaskBase
{
    /// <summary>How long to wait before looking for a target again once one has been found or nothing was reachable.</summary>
    private const long SearchIntervalMs = 10000;

    /// <summary>How long a target that could not be reached is remembered, so the animal does not walk into the same wall again.</summary>
    private const long FailedTargetMemoryMs = 60000;

    /// <summary>Milliseconds an animal is allowed to stand stuck on the way before giving up.</summary>
    private const long GiveUpAfterStuckMs = 3000;

    /// <summary>Horizontal distance around a failed target within which other targets count as failed too.</summary>
    private const int FailedTargetRadius = 3;

    /// <summary>
    /// Read from the task's "movespeed" setting, 0.006 when absent, and used for both the initial
    /// async path and any re-path.
    /// </summary>
    protected readonly float MoveSpeed;

    /// <summary>
    /// Set together in ShouldExecute: TargetBlock is what FindTarget returned, Target is the point
    /// TargetPoint derived from it, and both are null when nothing was found.
    /// </summary>
    protected Vec3d Target;
    protected BlockPos TargetBlock;

    /// <summary>
    /// Per-trip flags, reset in StartExecute; stuckAtMs only means something while stuck is true.
    /// </summary>
    private bool arrived;
    private bool stuck;
    private long stuckAtMs;

    /// <summary>Seconds spent at the target so far on this trip.</summary>
    private float timeAtTarget;

    /// <summary>
    /// Maps a target that proved unreachable to the elapsed-milliseconds time it failed; old
    /// entries are pruned only when OnStuck runs, and IsFailed ignores them by age.
    /// </summary>
    private readonly Dictionary<BlockPos, long> failedTargets = new();
    /// <summary>
    /// Starts one interval in the past so the very first ShouldExecute is not held back by the
    /// throttle.
    /// </summary>
    private long lastSearchMs = -SearchIntervalMs;

    protected AiTaskLivestockGoTo(EntityAgent entity, Vintagestory.API.Datastructures.JsonObject taskConfig, Vintagestory.API.Datastructures.JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        MoveSpeed = taskConfig["movespeed"].AsFloat(0.006f);
    }

    /// <summary>Whether the animal currently wants to be here at all.</summary>
    protected abstract bool Wanted();

    /// <summary>The closest usable target, or null. Should avoid <see cref="failedTargets"/>.</summary>
    protected abstract BlockPos FindTarget();

    /// <summary>
    /// What the animal does once it has arrived. Return false to finish.
    /// </summary>
    protected abstract bool ActAtTarget(float dt, float timeAtTarget);

    /// <summary>The point to walk to. By default the middle of the block's top surface.</summary>
    protected virtual Vec3d TargetPoint(BlockPos block) => block.ToVec3d().Add(0.5, 0, 0.5);

    /// <summary>Stopping distance for the pathfinder.</summary>
    protected virtual float ArriveDistance => 1f;

    /// <summary>
    /// Whether the animal is close enough to what it went for, given the distance between its hitbox and the
    /// target point.
    /// </summary>
    protected virtual bool IsAtTarget(double hitboxDistance) => hitboxDistance <= ArriveDistance;

    /// <summary>Called when a trip ends, whether or not the animal arrived.</summary>
    protected virtual void OnFinish(bool arrivedAtTarget) { }

    /// <summary>Whether the animal has arrived at what it went for.</summary>
    protected bool Arrived => arrived;

    /// <summary>Whether this target has recently proven unreachable, so no point walking back there.</summary>
    protected bool IsFailed(BlockPos pos)
    {
        long now = entity.World.ElapsedMilliseconds;
        // A candidate counts as failed if it lies within 3 blocks on X and Z and 2 on Y of an
        // entry younger than a minute; a failure at (10, 64, 10) also rules out (13, 66, 7) but
        // not (14, 64, 10).
        foreach (var (f, at) in failedTargets)
            if (now - at < FailedTargetMemoryMs && Math.Abs(f.X - pos.X) <= FailedTargetRadius && Math.Abs(f.Z - pos.Z) <= FailedTargetRadius && Math.Abs(f.Y - pos.Y) <= 2)
                return true;
        return false;
    }

    public override bool ShouldExecute()
    {
        long now = entity.World.ElapsedMilliseconds;
        // The throttle comes before the cooldown and need checks, so a search happens at most
        // every ten seconds.
        if (now - lastSearchMs < SearchIntervalMs) return false;
        if (IsOnCooldown() || !PreconditionsSatisfied()) return false;
        if (!Wanted()) return false;

        // The search time is stamped only once the need exists, so an animal that has just become
        // thirsty searches on its next check, while a search that found nothing waits a full
        // interval.
        lastSearchMs = now;
        TargetBlock = FindTarget();
        Target = TargetBlock == null ? null : TargetPoint(TargetBlock);

        return Target != null;
    }

    public override void StartExecute()
    {
        base.StartExecute();

        arrived = false;
        stuck = false;
        timeAtTarget = 0;

        // The path stops 0.1 short of ArriveDistance so the animal ends up inside the arrival
        // distance rather than just on its edge.
        pathTraverser.NavigateTo_Async(Target, MoveSpeed, ArriveDistance - 0.1f, OnGoalReached, OnStuck);
        Log("start, target {0}", TargetBlock);
    }

    public override bool CanContinueExecute() => pathTraverser.Ready;

    public override bool ContinueExecute(float dt)
    {
        if (Target == null) return false;

        // CanContinueExecute only asks whether the pathfinder has stopped, so check the withdrawal conditions every tick.
        if (!arrived && !Wanted()) return false;

        // Distance from the nearest point of the entity's selection box, placed at its current
        // position, to the target point, so the animal counts as there when any part of its box is
        // close enough.
        double hitboxDistance = entity.SelectionBox.ToDouble().Translate(entity.Pos.X, entity.Pos.Y, entity.Pos.Z).ShortestDistanceFrom(Target);

        if (!arrived && IsAtTarget(hitboxDistance))
        {
            // Arrival latches: from now on the withdrawal check is skipped and every tick goes to
            // ActAtTarget, whose false return ends the task.
            arrived = true;
            Log("arrived at {0}", entity.Pos.AsBlockPos);
            pathTraverser.Stop();

            // Standing on it, whatever they were doing on the way - the goto animation would otherwise carry on under drinking or sheltering.
            if (animMeta != null) entity.AnimManager.StopAnimation(animMeta.Code);
        }
        if (arrived)
        {
            timeAtTarget += dt;
            return ActAtTarget(dt, timeAtTarget);
        }

        // The path ended without arrival: re-path synchronously with a slightly shorter stop
        // distance, and treat a failed path search as being stuck.
        if (!pathTraverser.Active && !stuck)
        {
            if (!pathTraverser.NavigateTo(Target, MoveSpeed, ArriveDistance - 0.15f, OnGoalReached, OnStuck))
                OnStuck();
        }

        // Being stuck does not end the trip at once; if the animal got stuck at 50 000 ms, the
        // task keeps running until 53 000 ms.
        return !stuck || entity.World.ElapsedMilliseconds <= stuckAtMs + GiveUpAfterStuckMs;
    }

    public override void FinishExecute(bool cancelled)
    {
        base.FinishExecute(cancelled);

        // Stops the path in every case, including a cancel mid-walk, before the subclass's
        // OnFinish learns whether the animal arrived.
        pathTraverser.Stop();
        OnFinish(arrived);
        Log("finished (cancelled {0}, arrived {1}, at {2})", cancelled, arrived, entity.Pos.AsBlockPos);

        // Cancelled mid-walk: let it try again soon rather than after the cooldown.
        if (cancelled && !arrived) cooldownUntilTotalHours = 0;
    }

    private void OnStuck()
    {
        stuck = true;
        Log("stuck on the way to {0}", TargetBlock);
        stuckAtMs = entity.World.ElapsedMilliseconds;

        // Loops over a copy of the keys because entries are removed inside the loop; only entries
        // at least a minute old are dropped.
        foreach (BlockPos f in new List<BlockPos>(failedTargets.Keys))
            if (stuckAtMs - failedTargets[f] >= FailedTargetMemoryMs)
                failedTargets.Remove(f);

        // Stored as a copy, so the recorded failure stays put if the original BlockPos instance is
        // changed later.
        if (TargetBlock != null) failedTargets[TargetBlock.Copy()] = stuckAtMs;
    }

    private void Log(string message, params object[] args)
    {
        // Every line carries the entity code, its id and the concrete task type, so trips of
        // several animals and tasks can be told apart in the debug log.
        entity.World.Logger.Debug("[livestockwelfare] {0} #{1} {2}: {3}", entity.Code.Path, entity.EntityId, GetType().Name, string.Format(message, args));
    }

    /// <summary>
    /// Marks the traverser active again on reaching the goal, which keeps the re-path branch in
    /// ContinueExecute from starting another path before arrival is detected.
    /// </summary>
    private void OnGoalReached() => pathTraverser.Active = true;

    /// <summary>Starts an animation if the entity has one of that code. Silent when the model has none.</summary>
    protected void StartAnimationIfExists(string code)
    {
        var animations = entity.Properties.Client?.Animations;
        if (animations == null) return;
        foreach (var anim in animations)
            if (anim.Code == code)
            {
                entity.AnimManager.StartAnimation(anim);
                return;
            }
    }
}
