/*
 * Decides when an animal should get under a roof, picks the spot, and keeps it there. The need
 * comes from the shelter entity behaviour (bad weather, night, already roofed) and the mod's
 * weather settings. FindTarget scans a circle around the animal for dry blocks it can stand on. It
 * prefers fully roofed, unoccupied spots scored by roof depth minus distance, and falls back to
 * the nearest dry block. Once the animal has arrived it may start a sleep animation and stays
 * until the need ends or ten minutes pass; while it stays awake, a lower cancel priority lets
 * other tasks take over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace livestockwelfare;

/// <summary>
/// Walks an animal under a roof when the weather is bad, and at night when sleeping under a roof is enabled.
///
/// It does not wait for the sleep state: during the day an animal runs for cover as soon as the weather turns bad;
/// at night it goes to roost even when the sky is clear.
/// </summary>
public class AiTaskLivestockSeekShelter : AiTaskLivestockGoTo
{
    public const string Code = "livestockwelfare-seekshelter";

    public AiTaskLivestockSeekShelter(EntityAgent entity, Vintagestory.API.Datastructures.JsonObject taskConfig, Vintagestory.API.Datastructures.JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig) { }

    /// <summary>
    /// Ten minutes; ActAtTarget ends the stay at this point even if it is still night or still
    /// raining, after which a later search may send the animal back.
    /// </summary>
    private const float MaxStaySeconds = 600;

    /// <summary>
    /// Set in AfterInitialize; when the entity lacks this behaviour, Wanted is always false and the
    /// task never starts.
    /// </summary>
    private EntityBehaviorLivestockShelter shelter;
    /// <summary>
    /// Whether this trip has started the sleep animation, so it is started once and stopped in
    /// OnFinish.
    /// </summary>
    private bool sleeping;

    /// <summary>
    /// Priority while the animal should be under a roof.
    /// </summary>
    private const float GoPriority = 1.385f;

    /// <summary>Once under the roof, tasks above this priority may take over.</summary>
    private const float StayPriorityForCancel = 1.24f;

    /// <summary>
    /// Cap on the roof-depth part of the score, so depth cannot outweigh distance entirely.
    /// </summary>
    private const int MaxUsefulDepth = 12;

    public override void AfterInitialize()
    {
        base.AfterInitialize();
        shelter = entity.GetBehavior<EntityBehaviorLivestockShelter>();
    }

    private static WeatherSettings Settings
    {
        get
        {
            var w = livestockwelfareModSystem.Config?.Weather;
            // Null unless weather handling and shelter seeking are both switched on; every caller
            // treats null as "do nothing".
            return w != null && w.Enabled && w.SeekShelter ? w : null;
        }
    }

    protected override bool Wanted()
    {
        if (shelter == null || Settings == null) return false;

        // Bad weather or bedtime, and either no roof over the animal or it is time to sleep under one.
        if (ShouldBeUnderRoof() && (!shelter.Roofed || SleepTime)) return LivestockUtil.ShouldSimulate(entity);

        return false;
    }

    /// <summary>
    /// Night alone is not enough: the sleep-under-roof option must be on as well, and a missing
    /// config counts as off.
    /// </summary>
    private bool SleepTime => shelter != null && shelter.Night && (Settings?.SleepUnderRoof ?? false);

    public override float Priority
    {
        set
        {
            base.Priority = value;
        }

        get
        {
            // Outside the need the configured priority applies, so the task only outranks others
            // while there is a reason to seek shelter.
            if (!ShouldBeUnderRoof()) return base.Priority;
            return GoPriority;
        }
    }

    /// <summary>
    /// Once the animal has arrived (and is not there to sleep), the lower <see cref="StayPriorityForCancel"/> applies,
    /// so other tasks can take over again.
    /// </summary>
    public override float PriorityForCancel => Arrived && !SleepTime ? StayPriorityForCancel : Priority;

    /// <summary>Bad weather at any hour (shelter from the rain, not only once night comes), or night with the option on.</summary>
    private bool ShouldBeUnderRoof() => shelter != null && (shelter.BadWeather || shelter.Night && (Settings?.SleepUnderRoof ?? false));

    /// <summary>
    /// With the base class subtracting 0.1 or 0.15, the pathfinder is asked to stop within 0.2 or
    /// 0.15 of the spot, which puts the animal on the chosen block.
    /// </summary>
    protected override float ArriveDistance => 0.3f;

    /// <summary>
    /// Arrived when it is horizontally within 0.45 of the spot and roughly level with it, whatever the hitbox distance.
    /// </summary>
    protected override bool IsAtTarget(double hitboxDistance)
        => Target != null && entity.Pos.HorDistanceTo(Target) <= 0.45 && Math.Abs(entity.Pos.Y - Target.Y) < 1.5;

    protected override BlockPos FindTarget()
    {
        WeatherSettings settings = Settings;
        if (settings == null) return null;

        int range = settings.SeekShelterRadius;
        IBlockAccessor accessor = entity.World.BlockAccessor;
        BlockPos here = entity.Pos.AsBlockPos;
        var pos = here.Copy();

        // Two animals heading for the same pocket under a roof: neither wants to stand where the other already is.
        var occupied = OccupiedSpots(range + 2);

        // A fully roofed spot beats the nearest dry place that is only partly covered.
        BlockPos roofedPos = null;
        // Starting at the minimum lets any roofed spot, however poor, win the first comparison.
        double roofedBest = double.MinValue;

        BlockPos nearestDry = null;
        int nearestDistance = int.MaxValue;

        // Only columns inside the circle of radius range are checked; with range 8, dx 6 and dz 6
        // give 72 > 64 and are skipped.
        for (int dx = -range; dx <= range; dx++)
            for (int dz = -range; dz <= range; dz++)
            {
                int d2 = dx * dx + dz * dz;
                if (d2 > range * range) continue;

                // Checks from two below to two above the animal's feet and takes only the lowest
                // dry, standable, not-failed block of each column, since both branches below break
                // out after it.
                for (int dy = -2; dy <= 2; dy++)
                {
                    pos.Set(here.X + dx, here.Y + dy, here.Z + dz);
                    if (!CanStandAt(accessor, pos)) continue;

                    // Dry means the rain map height of this column lies above the block, so
                    // something overhead stops the rain.
                    bool dry = accessor.GetRainMapHeightAt(pos) > pos.Y;
                    if (!dry) continue;
                    if (IsFailed(pos)) continue;

                    // An occupied spot is not thrown away: it can still become the nearest-dry
                    // fallback below.
                    if (!occupied.Contains(pos) && FullyRoofed(accessor, pos))
                    {
                        // More roof over the head = more chance of staying dry in the wettest spell. Distance only
                        // breaks ties between two spots that are both well under a roof.
                        double score = Math.Min(RoofDepth(accessor, pos), MaxUsefulDepth) - Math.Sqrt(d2) * 0.5;
                        // A spot with all 25 surrounding positions covered, capped to 12, four
                        // blocks away scores 12 - 2 = 10 and beats a spot right under the animal
                        // with depth 9, which scores 9.
                        if (score > roofedBest) { roofedBest = score; roofedPos = pos.Copy(); }
                        break;
                    }

                    if (d2 < nearestDistance)
                    {
                        nearestDry = pos.Copy();
                        nearestDistance = d2;
                    }
                    break;
                }
            }

        // Any fully roofed spot wins over every merely dry one, however much closer the dry one
        // is.
        return roofedPos ?? nearestDry;
    }

    /// <summary>
    /// How many positions in the 5x5 area around pos are covered from above.
    /// </summary>
    private static int RoofDepth(IBlockAccessor accessor, BlockPos pos)
    {
        // Counts at the spot's own height over 25 positions, so the result runs from 0 to 25
        // before FindTarget caps it.
        int count = 0;
        var around = pos.Copy();
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                around.Set(pos.X + dx, pos.Y, pos.Z + dz);
                if (accessor.GetRainMapHeightAt(around) > pos.Y) count++;
            }
        return count;
    }

    /// <summary>Feet positions of other living animals with the shelter behaviour nearby.</summary>
    private HashSet<BlockPos> OccupiedSpots(int range)
    {
        var spots = new HashSet<BlockPos>();
        // Looks range blocks out horizontally and 3 vertically, skipping this animal and dead
        // ones; FindTarget compares each one's feet block against its candidates.
        foreach (var other in entity.World.GetEntitiesAround(entity.Pos.XYZ, range, 3,
            e => e != entity && e.Alive && e.HasBehavior<EntityBehaviorLivestockShelter>()))
            spots.Add(other.Pos.AsBlockPos);
        return spots;
    }

    /// <summary>Not just a roof overhead: the position and each of its four horizontal neighbours must be covered from above.</summary>
    private static bool FullyRoofed(IBlockAccessor accessor, BlockPos pos)
    {
        // The centre is checked first, then the four horizontal neighbours; one open column is
        // enough to fail.
        if (accessor.GetRainMapHeightAt(pos) <= pos.Y) return false;
        foreach (BlockFacing facing in BlockFacing.HORIZONTALS)
            if (accessor.GetRainMapHeightAt(pos.AddCopy(facing)) <= pos.Y) return false;
        return true;
    }

    /// <summary>The block needs solid ground under it and nothing in the way above it.</summary>
    private static bool CanStandAt(IBlockAccessor accessor, BlockPos pos)
    {
        // Feet and head blocks must both be passable, and the block underneath must have a solid
        // top face.
        return IsFree(accessor.GetBlock(pos)) && IsFree(accessor.GetBlock(pos.UpCopy(1)))
            && accessor.GetBlock(pos.DownCopy(1)).SideSolid[BlockFacing.UP.Index];
    }

    /// <summary>
    /// Passable means not liquid and without collision boxes; a null box array counts as none.
    /// </summary>
    private static bool IsFree(Block block)
        => !block.IsLiquid() && (block.CollisionBoxes == null || block.CollisionBoxes.Length == 0);

    public override void StartExecute()
    {
        base.StartExecute();
        // Reset after the base reset, because the sleep state belongs to a single trip.
        sleeping = false;
    }

    protected override bool ActAtTarget(float dt, float timeAtTarget)
    {
        if (shelter == null) return false;

        // Starts on the first tick at the spot during night with the option on, and keeps running
        // for the rest of the stay even if night ends first.
        if (shelter.Night && (Settings?.SleepUnderRoof ?? false) && !sleeping)
        {
            sleeping = true;
            StartAnimationIfExists("sleep");
        }

        // Back out in the open as soon as it stops being bad weather, so it wanders off and grazes again instead of
        // standing in the doorway; sleeping under a roof at night keeps it here, up to MaxStaySeconds.
        return ShouldBeUnderRoof() && timeAtTarget < MaxStaySeconds;
    }

    protected override void OnFinish(bool arrivedAtTarget)
    {
        // Stops the sleep animation only when this trip started it, whether the trip ended by
        // timing out, the need ending or a cancel.
        if (sleeping) entity.AnimManager.StopAnimation("sleep");
        sleeping = false;
    }
}
