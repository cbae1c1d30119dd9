/*
 * Holds the shared rules that the welfare behaviors apply to an animal. Cause constants go through
 * CanKill into Harm, which stops a hit short of zero when that cause may not kill, and otherwise
 * calls Kill to record the cause and end the entity. Roll turns a per-day chance into a per-tick
 * chance, and ShouldSimulate gates updates by player distance. Regeneration is blocked per cause:
 * each cause keeps its own watched flag, and the flags are OR'd into the vanilla regenSpeed
 * attribute. Config is read live through livestockwelfareModSystem.Config, and every reader
 * handles a null config.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace livestockwelfare;

/// <summary>
/// Helpers shared across the livestock welfare systems. Domain is the modid the cause strings are
/// registered under.
/// </summary>
public static class LivestockUtil
{
    public const string Domain = "livestockwelfare";

    /// <summary>
    /// Entity attribute naming the cause of death, written before the animal is killed.
    /// </summary>
    public const string DeathByEntityAttr = "deathByEntity";

    /// <summary>
    /// CanKill matches on these strings, and Kill stores them. CanKill lets any other string kill
    /// unless AnimalsCanDie is off.
    /// </summary>
    public const string OldAgeDeathCause = Domain + ":deathcause-oldage";
    public const string DiseaseDeathCause = Domain + ":deathcause-disease";
    public const string ExposureDeathCause = Domain + ":deathcause-exposure";
    public const string ThirstDeathCause = Domain + ":deathcause-thirst";
    public const string MalnutritionDeathCause = Domain + ":deathcause-malnutrition";

    /// <summary>
    /// Blocks vanilla breeding for a day by pushing the multiply cooldown forward. A pregnant animal
    /// is left alone.
    /// </summary>
    public static void BlockBreeding(Entity entity)
    {
        // An entity with no multiply tree is left alone.
        var multiply = entity.WatchedAttributes.GetTreeAttribute("multiply");
        if (multiply == null) return;
        if (multiply.GetBool("isPregnant", false)) return;

        // The cooldown is only ever pushed later. With the day at 100.2, a cooldown ending at 99
        // becomes 101.2, while one ending at 103 is kept.
        var until = entity.World.Calendar.TotalDays + 1;
        double current = multiply.GetDouble("totalDaysCooldownUntil", 0);
        if (current >= until) return;

        multiply.SetDouble("totalDaysCooldownUntil", until);
        // The tree was changed in place, so its path has to be marked dirty for the watched
        // attribute change to sync.
        entity.WatchedAttributes.MarkPathDirty("multiply");
    }

    /// <summary>
    /// Whether the config allows an animal to die of this cause. A cause the config disallows is
    /// stopped short of zero, so the animal becomes weak and vulnerable instead of dying.
    /// </summary>
    public static bool CanKill(string cause)
    {
        // With no config loaded, every cause may kill.
        var safety = livestockwelfareModSystem.Config?.Safety;
        if (safety == null) return true;
        if (!safety.AnimalsCanDie) return false;
        return cause switch
        {
            OldAgeDeathCause => safety.OldAgeCanKill,
            DiseaseDeathCause => safety.DiseaseCanKill,
            ExposureDeathCause => safety.ExposureCanKill,
            ThirstDeathCause => safety.ThirstCanKill,
            MalnutritionDeathCause => safety.MalnutritionCanKill,
            _ => true,
        };
    }

    /// <summary>
    /// Bred stock — of a generation at or above the configured floor, or placed by a player.
    /// </summary>
    public static bool IsKept(Entity entity)
    {
        // The floor falls back to 1 without config, so generation-0 animals count only when their
        // origin is playerplaced.
        int floor = livestockwelfareModSystem.Config?.Hygiene.MuckMinGeneration ?? 1;
        return entity.WatchedAttributes.GetInt("generation", 0) >= floor
            || entity.Attributes.GetString("origin") == "playerplaced";
    }

    /// <summary>
    /// A welfare hit damages through the entity's own EntityBehaviorHealth. When the cause is switched
    /// off, the hit is held back one point short at most — the animal becomes weak and vulnerable
    /// instead. At zero health the animal is killed with the given cause.
    /// </summary>
    public static void Harm(Entity entity, EntityBehaviorHealth health, double amount, string cause, string logReason)
    {
        // When the cause is disallowed, the floor is the lower of 1 and current health. At health
        // 5 a hit of 10 leaves 1 rather than 0, and at health 0.4 health stays at 0.4.
        float floor = CanKill(cause) ? 0 : Math.Min(1, health.Health);
        health.Health = Math.Max(floor, health.Health - (float) amount);
        if (health.Health > 0) return;

        // This is reached only once health is exactly 0, which means the cause was allowed or
        // health was already 0.
        entity.World.Logger.Notification("[livestockwelfare] {0} #{1} died of {2}",
            entity.Code, entity.EntityId, logReason);
        Kill(entity, cause);
    }

    /// <summary>
    /// Whether the animal should be updated right now. With pausing enabled, only animals within the
    /// configured radius of a player are simulated.
    /// </summary>
    public static bool ShouldSimulate(Entity entity)
    {
        var safety = livestockwelfareModSystem.Config?.Safety;
        if (safety == null || !safety.PauseWhenNoPlayerNearby) return true;

        var pos = entity.Pos;
        var nearest = entity.World.NearestPlayer(pos.X, pos.Y, pos.Z);
        // With pausing on and no player found, the animal is not simulated.
        if (nearest?.Entity == null) return false;
        // Squared distances are compared, so no square root is needed. A radius of 64 accepts
        // anything within 4096.
        return nearest.Entity.Pos.SquareDistanceTo(pos) <= (double) safety.PlayerRadius * safety.PlayerRadius;
    }

    /// <summary>
    /// Adds a task at runtime, with a walk animation, so movement-driven tasks work on any species
    /// without being mirrored into every entity JSON override.
    /// </summary>
    public static void AddAiTask(EntityAgent agent, string code, float priority, float moveSpeed,
        double minCooldownHours, double maxCooldownHours, Func<JsonObject, JsonObject, IAiTask> create)
    {
        var taskAi = agent.GetBehavior<EntityBehaviorTaskAI>();
        // Entities without task AI get nothing.
        if (taskAi?.TaskManager == null) return;

        // Invariant culture keeps decimals such as 0.02 as valid JSON numbers. The doubled braces
        // are literal braces in string.Format.
        var runtime = JsonObject.FromJson(string.Format(CultureInfo.InvariantCulture,
            "{{ \"code\": \"{0}\", \"animation\": \"walk\", \"movespeed\": {1}, \"priority\": {2}, \"mincooldownHours\": {3}, \"maxcooldownHours\": {4} }}",
            code, moveSpeed, priority, minCooldownHours, maxCooldownHours));
        // The factory gets the generated task JSON plus an empty JSON object. AfterInitialize runs
        // only after the task is registered with the manager.
        var task = create(runtime, JsonObject.FromJson("{}"));
        taskAi.TaskManager.AddTask(task);
        task.AfterInitialize();
    }

    /// <summary>
    /// This is null when config is missing or babies are disabled, so callers treat null as the
    /// feature being off.
    /// </summary>
    public static BabySettings BabySettings =>
        livestockwelfareModSystem.Config is { Babies.Enabled: true } config ? config.Babies : null;

    /// <summary>
    /// Chance of an event during this tick, so the same rate applies however often the game updates
    /// the animal. hours is the simulated time the tick covers.
    /// </summary>
    public static bool Roll(Entity entity, double chancePerDay, double hours)
    {
        if (chancePerDay <= 0) return false;
        // The daily chance is spread over the tick's share of a day, capped at 1. At 0.5 per day
        // and a 12-hour tick, p = 1 − 0.5^0.5 ≈ 0.293, and two such ticks combine to 0.5. A tick
        // of 0 hours never fires.
        double pTick = 1 - Math.Pow(1 - Math.Min(chancePerDay, 1), hours / 24);
        return entity.World.Rand.NextDouble() < pTick;
    }

    /// <summary>
    /// Records the cause, then kills the entity.
    /// </summary>
    public static void Kill(Entity entity, string cause)
    {
        // The cause is written before Die, so it is already set while the death is processed.
        entity.WatchedAttributes.SetString(DeathByEntityAttr, cause);
        entity.Die(EnumDespawnReason.Death, new DamageSource
        {
            Source = EnumDamageSource.Internal,
            Type = EnumDamageType.Injury,
        });
    }

    /// <summary>
    /// Several causes can freeze the same animal's regeneration. Each cause keeps its own flag and
    /// their combination is written to the vanilla regenSpeed attribute.
    /// </summary>
    private const string RegenBlockedAttr = "lwRegenSuppressed";
    private const string RegenReasonPrefix = "lwRegenBlocked-";
    private const string VanillaRegenSpeedAttr = "regenSpeed";

    /// <summary>
    /// Sets this cause's own flag, then recomputes the combined block from all known causes.
    /// </summary>
    public static void SetRegenBlocked(Entity entity, string reason, bool blocked)
    {
        entity.WatchedAttributes.SetBool(RegenReasonPrefix + reason, blocked);
        ApplyRegen(entity);
    }

    public static void ApplyRegen(Entity entity)
    {
        bool blocked = false;
        // Only the reasons in RegenReasons are OR'd together. A flag stored under any other reason
        // is ignored here.
        foreach (var reason in RegenReasons)
            blocked |= entity.WatchedAttributes.GetBool(RegenReasonPrefix + reason, false);

        SetRegen(entity, blocked);
    }

    /// <summary>
    /// Gives back the regeneration regardless of the per-cause flags.
    /// </summary>
    public static void ReleaseRegen(Entity entity) => SetRegen(entity, false);

    /// <summary>
    /// ReleaseRegen also ends up here. It leaves the per-cause flags in place, so a later
    /// ApplyRegen reinstates any block that is still flagged.
    /// </summary>
    private static void SetRegen(Entity entity, bool blocked)
    {
        var attributes = entity.WatchedAttributes;
        // lwRegenSuppressed records the last state written. When it already matches, regenSpeed is
        // not written again.
        if (attributes.GetBool(RegenBlockedAttr, false) == blocked) return;

        // Regeneration is either fully stopped (0) or set back to 1. It is never partly reduced.
        attributes.SetFloat(VanillaRegenSpeedAttr, blocked ? 0 : 1);
        attributes.SetBool(RegenBlockedAttr, blocked);
    }

    private static readonly string[] RegenReasons = { "sick", "weather", "thirst", "nursing" };

    /// <summary>
    /// Translates into the given language, or into the default language when none is given.
    /// </summary>
    public static string Translate(string langCode, string key, params object[] args) =>
        langCode != null ? Lang.GetL(langCode, key, args) : Lang.Get(key, args);
}
