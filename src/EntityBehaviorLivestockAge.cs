/*
 * Gives each animal a birth day and a lifespan in its watched attributes, set on the server when
 * the animal spawns or loads. Babies get only a birth day and are skipped by the tick. For grown
 * animals, a check every five seconds optionally pauses aging when no player is near, then either
 * kills the animal at the end of its lifespan or updates its old flag and infertility. Age is
 * shown in the info text and, together with the other welfare behaviors' statuses, in a chat
 * message sent on an empty-handed sneak interact.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace livestockwelfare;

/// Per-animal age: a fixed birth point on the calendar, with a per-individual
/// lifespan from the species config. Babies get the birth point at spawning;
/// grown-up animals take it from vanilla's adulthood record or, failing that,
/// from an assumed age. Old animals are flagged, may be made infertile and may
/// die of old age.
public class EntityBehaviorLivestockAge : EntityBehavior
{
    public const string Code = "livestockwelfare.age";

    /// <summary>
    /// These values are kept in watched attributes, so they are saved with the entity and synced to
    /// clients, where GetInfoText reads them.
    /// </summary>
    const string BirthAttr = "lwBirthTotalDays";
    const string LifespanAttr = "lwLifespanYears";
    const string OldAttr = "lwOld";

    /// Vanilla's record of a fed animal reaching adulthood.
    const string VanillaAdultSinceAttr = "birthTotalDays";
    /// <summary>
    /// This marker is looked up in entity.Attributes, not in the watched attributes.
    /// </summary>
    const string VanillaGrownUpMarker = "wasFedToAdulthood";

    const float CheckIntervalSeconds = 5f;

    const string LastAgingTickAttr = "lwAgingLastDays";
    /// <summary>
    /// The most days of one gap that still count as aging while the animal is simulated.
    /// </summary>
    const double MaxCountedGapDays = 1d;

    /// <summary>
    /// This is the key into the config's Species map; when it is empty or missing, Aging is null.
    /// </summary>
    string species = "";
    bool baby;
    /// <summary>
    /// Seconds gathered since the last check.
    /// </summary>
    float accum;

    public EntityBehaviorLivestockAge(Entity entity) : base(entity) { }

    public override string PropertyName() => Code;

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        species = attributes["species"].AsString("");
        baby = attributes["baby"].AsBool();
    }

    public override void OnEntitySpawn()
    {
        base.OnEntitySpawn();
        InitAgeData();
    }

    /// Also tags animals that existed before they carried an age.
    public override void OnEntityLoaded()
    {
        base.OnEntityLoaded();
        InitAgeData();
    }

    SpeciesAging Aging
    {
        get
        {
            // Null when the config isn't loaded or the species isn't listed; then no lifespan is
            // rolled and the tick stops at lifespan <= 0.
            return livestockwelfareModSystem.Config?.Species.TryGetValue(species, out SpeciesAging aging) == true ? aging : null;
        }
    }

    int DaysPerYear => entity.World.Calendar.DaysPerYear;

    void InitAgeData()
    {
        // Only the server writes these values; clients receive them through syncing.
        if (entity.World.Side != EnumAppSide.Server) return;

        SyncedTreeAttribute tree = entity.WatchedAttributes;
        Random rand = entity.World.Rand;

        if (baby)
        {
            // Set only once, so reloading a baby keeps its real birth day; babies get no lifespan.
            if (!tree.HasAttribute(BirthAttr)) tree.SetDouble(BirthAttr, entity.World.Calendar.TotalDays);
            return;
        }

        // Rolled once and uniformly: with a minimum of 8 and a maximum of 12 years, a NextDouble
        // of 0.25 gives 9 years.
        if (!tree.HasAttribute(LifespanAttr) && Aging is { } aging)
        {
            double lifespan = aging.LifespanYearsMin + rand.NextDouble() * (aging.LifespanYearsMax - aging.LifespanYearsMin);
            tree.SetDouble(LifespanAttr, lifespan);
        }

        // An animal that already has a birth day keeps it, so loading never resets an animal's
        // age.
        if (tree.HasAttribute(BirthAttr)) return;

        string how;
        // Both the watched adulthood day and the marker in plain Attributes must be present.
        if (tree.HasAttribute(VanillaAdultSinceAttr) && entity.Attributes.HasAttribute(VanillaGrownUpMarker))
        {
            // An animal that was fed to adulthood: vanilla recorded the
            // adulthood moment, which is taken as the birth point.
            tree.SetDouble(BirthAttr, tree.GetDouble(VanillaAdultSinceAttr, 0));
            how = "grown up";
        }
        else
        {
            // Untagged grown-up: assume a plausible age between 1 year and
            // half the lifespan.
            double lifespan = tree.GetDouble(LifespanAttr, 2);
            // A lifespan of 10 gives 1 to 5 years. The default of 2, used when no lifespan was
            // rolled, gives exactly 1 year, because Math.Max stops the range from going negative.
            double assumedYears = 1 + rand.NextDouble() * Math.Max(0, lifespan / 2 - 1);
            // The birth day is moved back by years times DaysPerYear and can fall before day zero.
            tree.SetDouble(BirthAttr, entity.World.Calendar.TotalDays - assumedYears * DaysPerYear);
            how = "assumed";
        }

        entity.World.Logger.Debug("[livestockwelfare] {0} #{1}: birth set ({2}) — {3}", entity.Code, entity.EntityId, how, DebugState());
    }

    /// Age in Calendar.TotalDays; null when not yet tagged.
    public double? AgeDays => entity.WatchedAttributes.HasAttribute(BirthAttr)
        ? Math.Max(0, entity.World.Calendar.TotalDays - entity.WatchedAttributes.GetDouble(BirthAttr, 0)) : null;

    /// <summary>
    /// Only OnGameTick writes this flag.
    /// </summary>
    public bool IsOld => entity.WatchedAttributes.GetBool(OldAttr, false);
    public string Species => species;
    public bool IsBaby => baby;

    public override void OnGameTick(float deltaTime)
    {
        // Babies never age out here; the tick only runs for grown animals on the server.
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive || baby) return;

        accum += deltaTime;
        if (accum < CheckIntervalSeconds) return;
        accum = 0;

        LivestockWelfareConfig config = livestockwelfareModSystem.Config;
        // This runs before the age is read, so a shifted birth day already counts in this check.
        if (config?.Safety.PauseWhenNoPlayerNearby == true) PauseAgingWhileAlone();

        double? age = AgeDays;
        double lifespan = entity.WatchedAttributes.GetDouble(LifespanAttr, 0);
        // Without a config, a tagged age or a lifespan, nothing further happens.
        if (config is null || age is null || lifespan <= 0) return;

        double ageYears = age.Value / DaysPerYear;
        // With 12 days per year, an age of 120 days is 10 years, so an animal with a 10-year
        // lifespan dies here, provided CanKill allows that death cause.
        if (config.DieOfOldAge && ageYears >= lifespan && LivestockUtil.CanKill(LivestockUtil.OldAgeDeathCause))
        {
            entity.World.Logger.Notification("[livestockwelfare] {0} #{1} died of old age — {2}", entity.Code, entity.EntityId, DebugState());
            LivestockUtil.Kill(entity, LivestockUtil.OldAgeDeathCause);
            return;
        }

        // A lifespan of 10 years and an OldAgeFraction of 0.8 make the animal old from 8 years on.
        bool old = ageYears >= lifespan * config.OldAgeFraction;
        // The flag is written only when it changes, so the synced attribute isn't set on every
        // check.
        if (old != IsOld) entity.WatchedAttributes.SetBool(OldAttr, old);
        // Breeding is blocked again on every check while the animal is old; nothing here lifts the
        // block.
        if (old && config.OldAnimalsInfertile) LivestockUtil.BlockBreeding(entity);
    }

    /// Moves the birth point forward by the time that passed since the last
    /// check, so the animal does not age while nobody is around. While the
    /// animal is simulated, only the part of a gap beyond a day is held back.
    void PauseAgingWhileAlone()
    {
        SyncedTreeAttribute tree = entity.WatchedAttributes;
        double now = entity.World.Calendar.TotalDays;
        // On the first call, last defaults to now, so the gap is zero and only the timestamp is
        // recorded.
        double last = tree.GetDouble(LastAgingTickAttr, now);
        tree.SetDouble(LastAgingTickAttr, now);

        double gap = now - last;
        if (gap <= 0 || !tree.HasAttribute(BirthAttr)) return;

        // A 3-day gap defers 2 days while the animal is simulated, and all 3 days when it isn't.
        double deferred = LivestockUtil.ShouldSimulate(entity) ? Math.Max(0, gap - MaxCountedGapDays) : gap;
        if (deferred <= 0) return;

        // Moving the birth day forward lowers AgeDays by exactly the deferred time.
        tree.SetDouble(BirthAttr, tree.GetDouble(BirthAttr, 0) + deferred);
    }

    /// Server state as one line, for the log.
    string DebugState()
    {
        return string.Format(
            "age {0:0.00} y, lifespan {1:0.00} y, birth day {2:0.0}, now day {3:0.0}, {4} days/year",
            (AgeDays ?? -1) / DaysPerYear, entity.WatchedAttributes.GetDouble(LifespanAttr, 0),
            entity.WatchedAttributes.GetDouble(BirthAttr, 0), entity.World.Calendar.TotalDays, DaysPerYear);
    }

    /// Age formatted "N years, M days" for display; tagging lives in InitAgeData.
    public string FormatAge(string langCode = null)
    {
        if (AgeDays is null) return LivestockUtil.Translate(langCode, "livestockwelfare:age-unknown");
        int years = (int)(AgeDays.Value / DaysPerYear);
        // With 12 days per year, an age of 30.5 days gives 2 years and 6 days, because both parts
        // are truncated.
        int days = (int)(AgeDays.Value % DaysPerYear);
        return LivestockUtil.Translate(langCode, "livestockwelfare:age-value", years, days);
    }

    public override void GetInfoText(StringBuilder infotext)
    {
        // Dead animals show no age.
        if (!entity.Alive) return;
        infotext.AppendLine(Lang.Get("livestockwelfare:age-info", FormatAge()));
        if (IsOld) infotext.AppendLine(Lang.Get("livestockwelfare:old"));
    }

    /// Sneak + right-click with an empty hand posts the animal's age and
    /// welfare status to the player's chat. Repeats within a second are ignored.
    long lastStatusInteractMs = -StatusRepeatMs;
    const long StatusRepeatMs = 1000;

    public override void OnInteract(
        EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
    {
        // Only an empty-handed sneak interact reaches this point; every other interaction passes
        // through untouched.
        if (mode != EnumInteractMode.Interact || !byEntity.Controls.ShiftKey || !itemslot.Empty) return;
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
        // Only server players get the message, since it is sent through IServerPlayer.
        if (byEntity is not EntityPlayer { Player: IServerPlayer player }) return;
        long now = entity.World.ElapsedMilliseconds;
        // The field starts at -StatusRepeatMs, so a first click at time zero isn't taken for a
        // repeat. The time is updated even on a repeat, so steady clicking stays silenced until a
        // full second passes without a click.
        bool repeat = now - lastStatusInteractMs < StatusRepeatMs;
        lastStatusInteractMs = now;
        if (repeat) return;

        // Each part is translated into the player's language, not the server's.
        string lang = player.LanguageCode;
        string text = LivestockUtil.Translate(lang, "livestockwelfare:age-chat", entity.GetName(), FormatAge(lang));
        if (IsOld) text += " — " + LivestockUtil.Translate(lang, "livestockwelfare:old");
        // The hygiene part is added only when it is non-empty, while nursing and shelter are
        // always appended when those behaviors exist.
        if (entity.GetBehavior<EntityBehaviorLivestockHygiene>() is { } hygiene
            && hygiene.StatusText(lang) is { Length: > 0 } hygieneStatus)
            text += " — " + hygieneStatus;
        if (entity.GetBehavior<EntityBehaviorLivestockNursing>() is { } nursing)
            text += " — " + nursing.StatusText(lang);
        if (entity.GetBehavior<EntityBehaviorLivestockShelter>() is { } shelter)
            text += " — " + shelter.StatusText(lang);
        if (entity.GetBehavior<EntityBehaviorLivestockThirst>() is { } thirst)
        {
            text += " — " + thirst.StatusText(lang);
            if (thirst.WaterSourceText(lang) is { Length: > 0 } where) text += " — " + where;
        }
        player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);
    }
}
