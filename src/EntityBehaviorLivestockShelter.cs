/*
 * Every five seconds on the server, the animal's surroundings are read into a set of condition
 * flags and a target stress, and the flags are stored in watched attributes so the client can show
 * them. At most once per in-game hour, the stored stress moves toward that target over the elapsed
 * time. Above set thresholds it blocks breeding, stops regeneration and deals damage. The same
 * flags drive the seek-food veto, the heat lie-down and the status text. Petting lowers the stored
 * stress directly, with its own cooldown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace livestockwelfare;

/// <summary>
/// Weather effects on kept livestock: cold, heat, rain, snow. Cover matters - a roof
/// against the precipitation, an enclosed room against the cold.
/// Also gives the animal a task to seek out shelter itself (AiTaskLivestockSeekShelter).
/// </summary>
public class EntityBehaviorLivestockShelter : EntityBehavior
{
    public const string Code = "livestockwelfare.shelter";

    private const string StressAttr = "lwWeatherStress";
    private const string ConditionsAttr = "lwWeatherConditions"; //So the client can show what's happening
    private const string LastUpdateAttr = "lwWeatherLastHours";

    /// <summary>
    /// Measured in accumulated tick time, so conditions and the heat lie-down roll are checked at
    /// most once per five seconds.
    /// </summary>
    private const float CheckIntervalSeconds = 5f;
    /// <summary>
    /// Also serves as the hours in a day when HarmPerDay is scaled to the elapsed hours in
    /// ApplyEffects.
    /// </summary>
    private const double MaxCatchUpHours = 24d;

    private const float MinPrecipitation = 0.05f;
    private const float StrongSunlight = 0.7f;
    private const float NightDaylight = 0.3f;

    private float accum;
    /// <summary>
    /// Not saved: CheckConditions rebuilds it on every check, before UpdateStress reads it.
    /// </summary>
    private double targetStress;

    private bool baby;
    private float walkSpeed;

    private const float SeekShelterPriority = 1.29f;

    //How long an animal lies down after getting heat stressed.
    private const float HeatRestMinSeconds = 20f;
    private const float HeatRestMaxSeconds = 60f;

    private const string LastPettedAttr = "lwLastPettedHours";
    private const float PetRestSeconds = 5f;

    private string species = "";

    public EntityBehaviorLivestockShelter(Entity entity) : base(entity) { }

    public override string PropertyName() => Code;

    #region Setup

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        species = attributes["species"].AsString("");
        walkSpeed = attributes["walkSpeed"].AsFloat(0.006f);
        baby = attributes["baby"].AsBool(false);
    }

    public override void AfterInitialized(bool onFirstSpawn)
    {
        base.AfterInitialized(onFirstSpawn);
        if (entity.World.Side != EnumAppSide.Server || entity is not EntityAgent agent) return;

        var ai = entity.GetBehavior<EntityBehaviorTaskAI>();
        //Loss of appetite in the heat: returning false blocks the archetype's own
        //seek-food task for as long as it lasts.
        if (ai != null)
        {
            // Runs for every task the AI considers; any task other than seek-food passes, and
            // seek-food is refused only while the NoAppetite flag is set.
            ai.TaskManager.OnShouldExecuteTask += task =>
                task is not AiTaskSeekFoodAndEat || !NoAppetite;
        }

        var weather = livestockwelfareModSystem.Config?.Weather;
        // Even with the feature off, the appetite hook stays registered, but it has no effect
        // because nothing sets NoAppetite.
        if (weather == null || !weather.Enabled || !weather.SeekShelter || Settings == null) return;

        LivestockUtil.AddAiTask(agent, "livestockwelfare-seekshelter", SeekShelterPriority,
            walkSpeed, 0.05, 0.1,
            (taskConfig, aiConfig) => new AiTaskLivestockSeekShelter(agent, taskConfig, aiConfig));
    }

    #endregion

    #region State

    public float Stress => entity.WatchedAttributes.GetFloat(StressAttr);

    /// <summary>
    /// Stored as an int in the watched attributes, so the flag values below must keep their
    /// numbers.
    /// </summary>
    private Conditions Current => (Conditions)entity.WatchedAttributes.GetInt(ConditionsAttr);
    public bool InHotSun => (Current & Conditions.Hot) != 0;
    public bool BadWeather => (Current & Conditions.BadWeather) != 0;
    public bool Roofed => (Current & Conditions.Roofed) != 0;
    public bool Night => (Current & Conditions.Night) != 0;
    public bool NoAppetite => (Current & Conditions.NoAppetite) != 0;

    /// <summary>
    /// Null means disabled: either the weather feature is off, or this is a baby and the baby
    /// settings are not loaded yet.
    /// </summary>
    private WeatherSettings Settings
    {
        get
        {
            var settings = livestockwelfareModSystem.Config?.Weather;
            if (settings == null || !settings.Enabled) return null;
            //Babies need the baby settings to be loaded.
            if (baby && LivestockUtil.BabySettings == null) return null;
            return settings;
        }
    }

    #endregion

    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;

        accum += deltaTime;
        if (accum < CheckIntervalSeconds) return;
        accum = 0f;

        var settings = Settings;
        if (settings == null)
        {
            //Feature off: clear leftover state.
            if (Stress > 0f) entity.WatchedAttributes.SetFloat(StressAttr, 0f);
            if (Current != Conditions.None) entity.WatchedAttributes.SetInt(ConditionsAttr, 0);
            LivestockUtil.SetRegenBlocked(entity, "weather", false);
            return;
        }

        CheckConditions(settings);
        UpdateListless(settings);

        var tree = entity.WatchedAttributes;
        var now = entity.World.Calendar.TotalHours;
        // The first run only records a baseline time, so an animal gains no stress for time before
        // it was tracked.
        if (!tree.HasAttribute(LastUpdateAttr))
        {
            tree.SetDouble(LastUpdateAttr, now);
            return;
        }

        // For example, after 30 hours away this gives 24. Under one hour, nothing happens and the
        // old timestamp stays, so short gaps add up until a full hour has passed.
        var hours = Math.Min(now - tree.GetDouble(LastUpdateAttr), MaxCatchUpHours);
        if (hours < 1d) return;
        tree.SetDouble(LastUpdateAttr, now);

        //Conditions always update (for display), stress and its consequences
        //only where the animal is simulated.
        if (!LivestockUtil.ShouldSimulate(entity)) return;

        UpdateStress(settings, hours);
        ApplyEffects(settings, hours);
    }

    private void CheckConditions(WeatherSettings settings)
    {
        var world = entity.World;
        var ba = world.BlockAccessor;
        var pos = entity.Pos.AsBlockPos;

        var climate = ba.GetClimateAt(pos, EnumGetClimateMode.NowValues);
        if (climate == null) return;

        var conditions = Conditions.None;

        // Roofed means some block above the animal stops rain, going by the rain map height being
        // above its block.
        bool roofed = ba.GetRainMapHeightAt(pos) > pos.Y;
        var room = world.Api.ModLoader.GetModSystem<RoomRegistry>(true)?.GetRoomForPosition(pos);
        // Enclosed counts only for a room with no exits, or one with fewer skylight than
        // non-skylight blocks.
        bool enclosed = room != null && (room.ExitCount == 0 || room.SkylightCount < room.NonSkylightCount);
        if (roofed) conditions |= Conditions.Roofed;
        if (enclosed) conditions |= Conditions.Enclosed;

        double stress = 0;
        float temperature = climate.Temperature;

        //Babies are more sensitive to cold and heat.
        var tolerance = settings.ToleranceFor(species);
        if (baby)
        {
            var babySettings = LivestockUtil.BabySettings;
            if (babySettings != null)
            {
                // The cold threshold rises and the heat threshold falls. For example, ColdBelowC 0
                // with ColdSensitivityC 5 makes a baby feel cold below 5 °C.
                tolerance = new WeatherTolerance
                {
                    ColdBelowC = tolerance.ColdBelowC + babySettings.ColdSensitivityC,
                    HotAboveC = tolerance.HotAboveC - babySettings.HeatSensitivityC
                };
            }
        }

        //Precipitation only counts without a roof overhead.
        if (!roofed && climate.Rainfall > MinPrecipitation)
        {
            // Rainfall 0.3 gives intensity 0.6, and any rainfall of 0.5 or more counts as full
            // intensity.
            double intensity = Math.Min(1f, climate.Rainfall * 2f);
            // Below -1 °C the precipitation counts as snow and uses SnowStress instead of
            // RainStress, never both.
            if (temperature < -1f)
            {
                conditions |= Conditions.Snowed;
                stress += settings.SnowStress * intensity;
            }
            else
            {
                conditions |= Conditions.Wet;
                stress += settings.RainStress * intensity;
            }
        }

        //Cold. A roof doesn't warm the air, it only lessens the cold stress.
        if (temperature < tolerance.ColdBelowC && !enclosed)
        {
            conditions |= Conditions.Cold;
            // Grows with each degree below the threshold. For example, threshold 0, temperature
            // -10 and 0.05 per degree give 0.5, multiplied by RoofColdFactor when roofed.
            double cold = (tolerance.ColdBelowC - temperature) * settings.ColdStressPerDegree;
            stress += roofed ? cold * settings.RoofColdFactor : cold;
        }

        //Heat: needs direct sunlight too, so standing under cover or at night doesn't count.
        bool strongSun = climate.Rainfall <= MinPrecipitation
                         && world.Calendar.GetDayLightStrength(pos) > StrongSunlight;
        if (!roofed && temperature > tolerance.HotAboveC && strongSun)
        {
            conditions |= Conditions.Hot;
            if (settings.HeatLossOfAppetite) conditions |= Conditions.NoAppetite;
            stress += (temperature - tolerance.HotAboveC) * settings.HeatStressPerDegree;
        }

        // Unlike the stress terms, BadWeather ignores roof and enclosure: it describes the weather
        // itself, not what the animal feels under cover.
        if (climate.Rainfall > MinPrecipitation || temperature < tolerance.ColdBelowC
            || (temperature > tolerance.HotAboveC && strongSun))
        {
            conditions |= Conditions.BadWeather;
        }

        //Night: the daylight is low or it's late in the day.
        double hour = world.Calendar.HourOfDay;
        // Either test is enough, so dark days count as night, and so does 22:00 to 05:00 even if
        // some light remains.
        if (world.Calendar.GetDayLightStrength(pos) < NightDaylight || hour >= 22f || hour < 5f)
        {
            conditions |= Conditions.Night;
        }

        //Sleeping out in the open: only for kept animals.
        if ((conditions & Conditions.Night) != 0 && !roofed && settings.SleepOutsideStress > 0
            && LivestockUtil.IsKept(entity))
        {
            conditions |= Conditions.SleepingOutside;
            stress += settings.SleepOutsideStress;
        }

        // Several causes can add up past 1, so the sum is capped at 1, the same ceiling
        // UpdateStress clamps to.
        targetStress = Math.Min(1, stress);

        // Written only when the flags change, so an unchanged state is not set again on every
        // check.
        if (conditions != Current) entity.WatchedAttributes.SetInt(ConditionsAttr, (int)conditions);
    }

    /// <summary>
    /// Runs on every five-second check, so HeatLieDownChance is a per-check chance. A lie-down
    /// lasts a random 20 to 60 seconds.
    /// </summary>
    private void UpdateListless(WeatherSettings settings)
    {
        if (!InHotSun || Stress < settings.HeatListlessAboveStress) return;

        var hygiene = entity.GetBehavior<EntityBehaviorLivestockHygiene>();
        // Skipped while the hygiene behavior has the animal collapsed or already held still, so
        // rests never overlap.
        if (hygiene == null || hygiene.IsCollapsed || hygiene.IsHeldStill) return;
        if (entity.World.Rand.NextDouble() >= settings.HeatLieDownChance) return;

        hygiene.HoldStill(HeatRestMinSeconds + (float)(entity.World.Rand.NextDouble()
            * (HeatRestMaxSeconds - HeatRestMinSeconds)));
    }

    /// <summary>
    /// Exponential approach: the result does not depend on how the hours are split. For example,
    /// stress 0, target 1, 2 hours and StressAdaptHours 4 give 1 - e^-0.5 ≈ 0.39.
    /// </summary>
    private void UpdateStress(WeatherSettings settings, double hours)
    {
        double stress = Stress;
        stress += (targetStress - stress) * (1d - Math.Exp(-hours / settings.StressAdaptHours));

        entity.WatchedAttributes.SetFloat(StressAttr, (float)Math.Clamp(stress, 0d, 1d));
    }

    private void ApplyEffects(WeatherSettings settings, double hours)
    {
        float stress = Stress;
        // Breeding is only blocked while at or above the threshold; nothing here lifts the block.
        if (stress >= settings.NoBreedingAboveStress) LivestockUtil.BlockBreeding(entity);

        bool exposed = stress >= settings.HarmAboveStress && LivestockUtil.IsKept(entity);
        // Always called with the current state, so regeneration under the "weather" key is
        // unblocked again as soon as stress falls below the harm threshold.
        LivestockUtil.SetRegenBlocked(entity, "weather", exposed);

        if (!exposed) return;
        var health = entity.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;

        // Damage is HarmPerDay times hours over 24. For example, HarmPerDay 2 over 3 hours deals
        // 0.25.
        LivestockUtil.Harm(entity, health, settings.HarmPerDay * hours / MaxCatchUpHours,
            LivestockUtil.ExposureDeathCause, $"exposure (stress {stress:0.00})");
    }

    #region Petting

    //Petting with an empty hand lowers the weather stress, with a cooldown.
    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition,
        EnumInteractMode mode, ref EnumHandling handled)
    {
        // Only a plain interaction counts: no sneaking, and the active hand slot must be empty.
        if (mode != EnumInteractMode.Interact || byEntity.Controls.ShiftKey || !itemslot.Empty) return;
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;

        var settings = Settings;
        if (settings == null) return;

        var tree = entity.WatchedAttributes;
        double now = entity.World.Calendar.TotalHours;
        // Without a stored time, the first petting always works. After that, another must wait
        // PetCooldownHours of game time.
        if (tree.HasAttribute(LastPettedAttr)
            && now - tree.GetDouble(LastPettedAttr) < settings.PetCooldownHours) return;

        tree.SetDouble(LastPettedAttr, now);
        // The reduction can't push stress below 0. Because the stress is written directly, the
        // hourly easing then continues from this lower value.
        tree.SetFloat(StressAttr, (float)Math.Max(0, Stress - settings.PetStressReduction));
        SpawnHearts();

        //The animal sits still a few seconds while being petted.
        entity.GetBehavior<EntityBehaviorLivestockHygiene>()?.HoldStill(PetRestSeconds, "sit");
    }

    /// <summary>
    /// Static, so all animals share one particle template. SpawnHearts only moves its position
    /// before each spawn.
    /// </summary>
    private static SimpleParticleProperties hearts;

    private void SpawnHearts()
    {
        hearts ??= new SimpleParticleProperties(4, 6, ColorUtil.ToRgba(230, 240, 120, 170),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.15f, 0.25f, -0.15f), new Vec3f(0.15f, 0.5f, 0.15f),
            1.2f, -0.05f, 0.15f, 0.25f);

        var box = entity.SelectionBox;
        var pos = entity.Pos;
        //Top of the animal's body, spread across its width.
        hearts.MinPos.Set(pos.X + box.X1, pos.Y + box.Y2, pos.Z + box.Z1);
        hearts.AddPos.Set(box.Width, 0.2, box.Length);

        entity.World.SpawnParticles(hearts, null);
    }

    #endregion

    #region UI

    /// <summary>
    /// Combined bitwise into the watched int attribute. Each value is a distinct power of two, so
    /// flags never overlap.
    /// </summary>
    [Flags]
    private enum Conditions
    {
        None = 0,
        Wet = 1,
        Snowed = 2,
        Cold = 4,
        Hot = 8,
        Roofed = 16,
        Enclosed = 32,
        BadWeather = 64,
        Night = 128,
        NoAppetite = 256,
        SleepingOutside = 512
    }

    /// <summary>
    /// When any problem is flagged, lists the problems with the stress. Otherwise shows the best
    /// shelter level, enclosed before roofed. Stress is shown in percent, so 0.374 reads as 37.
    /// </summary>
    public string StatusText(string langCode = null)
    {
        var conditions = Current;
        int stress = (int)Math.Round(Stress * 100f);

        List<string> problems = [];
        if ((conditions & Conditions.Wet) != 0) problems.Add("livestockwelfare:weather-wet");
        if ((conditions & Conditions.Snowed) != 0) problems.Add("livestockwelfare:weather-snow");
        if ((conditions & Conditions.Cold) != 0) problems.Add("livestockwelfare:weather-cold");
        if ((conditions & Conditions.Hot) != 0) problems.Add("livestockwelfare:weather-hot");
        if ((conditions & Conditions.NoAppetite) != 0) problems.Add("livestockwelfare:weather-noappetite");
        if ((conditions & Conditions.SleepingOutside) != 0) problems.Add("livestockwelfare:weather-sleepoutside");

        var text = new StringBuilder();
        if (problems.Count > 0)
        {
            for (int i = 0; i < problems.Count; i++)
            {
                if (i > 0) text.Append(", ");
                text.Append(LivestockUtil.Translate(langCode, problems[i]));
            }
            text.Append(" (").Append(LivestockUtil.Translate(langCode, "livestockwelfare:weather-stress", stress)).Append(')');
            return text.ToString();
        }

        string condition = (conditions & Conditions.Enclosed) != 0 ? "livestockwelfare:weather-enclosed"
            : (conditions & Conditions.Roofed) != 0 ? "livestockwelfare:weather-roofed"
            : "livestockwelfare:weather-open";
        text.Append(LivestockUtil.Translate(langCode, condition));
        // With no problem flagged, the stress part is left out when it rounds to 0.
        if (stress > 0) text.Append(" (").Append(LivestockUtil.Translate(langCode, "livestockwelfare:weather-stress", stress)).Append(')');
        return text.ToString();
    }

    /// <summary>
    /// Reads only watched attributes, so the same text works wherever those attributes are synced.
    /// </summary>
    public override void GetInfoText(StringBuilder infotext)
    {
        if (!entity.Alive) return;
        infotext.AppendLine(StatusText());
    }

    #endregion
}
