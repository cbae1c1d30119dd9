/*
 * Sends a thirsty animal to drinking water found by the thirst behaviour, lets it drink for a
 * fixed time, then applies the drink. The search returns a block and, for containers, its block
 * entity. That container shapes the target point, the arrival distance, the splash height and what
 * DrinkFrom receives. The sound and animation start once per trip, while splashes appear at random
 * during the 2.5 seconds of drinking.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace livestockwelfare;

/// <summary>
/// Walks a thirsty animal to water - a liquid container or open water - and lets it drink once it gets there.
/// Runs on the server.
/// </summary>
public class AiTaskLivestockSeekWater : AiTaskLivestockGoTo
{
    public const string Code = "livestockwelfare-seekwater";

    private const float DrinkSeconds = 2.5f;

    /// <summary>
    /// Set in AfterInitialize; without it Wanted and FindTarget return false and null, so the task
    /// never starts.
    /// </summary>
    private EntityBehaviorLivestockThirst thirst;

    /// <summary>Container at the current target - null for open water.</summary>
    private BlockEntityLiquidContainer container;

    public AiTaskLivestockSeekWater(EntityAgent entity, Vintagestory.API.Datastructures.JsonObject taskConfig, Vintagestory.API.Datastructures.JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig) { }

    public override void AfterInitialize()
    {
        base.AfterInitialize();
        thirst = entity.GetBehavior<EntityBehaviorLivestockThirst>();
    }

    private bool drinkStarted;

    static readonly AssetLocation DrinkSound = new("game", "sounds/effect/water-fill");

    private static SimpleParticleProperties splash;

    private static ThirstSettings Settings
    {
        get
        {
            var t = livestockwelfareModSystem.Config?.Thirst;
            return t != null && t.Enabled && t.WalkToWater ? t : null;
        }
    }

    protected override bool Wanted()
    {
        if (thirst == null) return false;
        ThirstSettings settings = Settings;
        if (settings == null) return false;

        // Wanted only at or above the configured thirst threshold, and only when ShouldSimulate
        // agrees for this entity.
        return thirst.Thirst >= settings.SeekWaterAboveThirst
            && LivestockUtil.ShouldSimulate(entity);
    }

    protected override BlockPos FindTarget()
    {
        if (thirst == null) return null;
        ThirstSettings settings = Settings;
        if (settings == null) return null;

        var target = thirst.FindDrinkTarget(settings.SeekWaterRadius, IsFailed);
        // Kept in a field because the later calls to TargetPoint, ArriveDistance, SpawnSplash and
        // DrinkFrom all depend on it.
        container = target?.Container;
        return target?.Pos;
    }

    /// <summary>
    /// Open water gets a point 0.9 up the block, while a container's point sits at the bottom of
    /// its block.
    /// </summary>
    protected override Vec3d TargetPoint(BlockPos block)
        => block.ToVec3d().Add(0.5, container != null ? 0 : 0.9, 0.5);

    /// <summary>Stops a little closer to a container than to open water.</summary>
    protected override float ArriveDistance => container != null ? 1.1f : 1.3f;

    public override void StartExecute()
    {
        base.StartExecute();
        drinkStarted = false;
    }

    protected override bool ActAtTarget(float dt, float timeAtTarget)
    {
        if (thirst == null || Target == null) return false;

        if (!drinkStarted)
        {
            drinkStarted = true;
            // "eat" is the animal lowering its muzzle - the closest pose the models have for drinking.
            StartAnimationIfExists("eat");
            entity.World.PlaySoundAt(DrinkSound, Target.X, Target.Y, Target.Z, null, true, 12, 1f);
        }

        // Roughly three ticks in ten spawn a splash, from the first tick at the target onwards.
        if (entity.World.Rand.NextDouble() < 0.3) SpawnSplash();

        // The drink is applied only once, on the first tick at or after 2.5 seconds, and returning
        // false then ends the trip.
        if (timeAtTarget < DrinkSeconds) return true;

        thirst.DrinkFrom(container);
        return false;
    }

    protected override void OnFinish(bool arrivedAtTarget)
    {
        // Stopped on every finish, whether or not the animal reached the water.
        entity.AnimManager.StopAnimation("eat");
    }

    private void SpawnSplash()
    {
        // Shared by all instances and built once; only its position is set for each splash.
        splash ??= new SimpleParticleProperties(
            1, 3, ColorUtil.ToRgba(180, 90, 140, 220),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.3f, 0.3f, -0.3f), new Vec3f(0.3f, 0.8f, 0.3f),
            0.6f, 1f, 0.08f, 0.15f);

        // From a container, splash one block above the target point.
        double surface = container != null ? Target.Y + 1 : Target.Y;
        // Spreads over a 0.6 by 0.6 square centred on the target and 0.1 high.
        splash.MinPos.Set(Target.X - 0.3, surface, Target.Z - 0.3);
        splash.AddPos.Set(0.6, 0.1, 0.6);
        entity.World.SpawnParticles(splash);
    }
}
