/*
 * Runs a server-side check on each baby every five seconds: it finds the mother, grades her milk
 * and records a nursing state. Once at least one in-game hour has passed, it updates nourishment,
 * trough learning, contagion, growth and harm for the elapsed hours. All progress lives in watched
 * attributes, so it persists and reaches clients, which only read it for info text and interaction
 * hints. Hand feeding skips the timer: it raises nourishment at once and counts toward trough
 * learning, which in turn lets the AI run its seek-food task.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace livestockwelfare;

/// <summary>
/// A baby creature nurses from its mother while she is alive, well and nearby.
/// Otherwise its nourishment drops; low nourishment slows growth and eventually harms it.
/// It can be fed by hand with milk or food, and learns to use feeding troughs after enough hand feedings or time with its mother.
/// </summary>
public class EntityBehaviorLivestockNursing : EntityBehavior
{
    public const string Code = "livestockwelfare.nursing";
    private const string MotherIdAttr = "lwMotherId";
    public const string OrphanAttr = "lwOrphan";
    /// <summary>
    /// Stored from 0 to 1; a missing value reads as 1, so a new baby starts fully nourished.
    /// </summary>
    private const string NourishedAttr = "lwNourished";
    private const string StateAttr = "lwNursingState";
    /// <summary>
    /// Missing until the first check; its absence triggers the baseline step instead of a catch-up.
    /// </summary>
    private const string LastUpdateAttr = "lwNursingLastHours";
    /// <summary>
    /// Saturation at the last update, used to measure food eaten since then.
    /// </summary>
    private const string LastSaturationAttr = "lwNursingLastSaturation";
    private const string KnowsTroughAttr = "lwKnowsTrough";
    private const string WithMotherHoursAttr = "lwWithMotherHours";
    private const string HandFedAttr = "lwHandFed";

    /// <summary>
    /// Attribute names and values from the base game; renaming them breaks mother detection at
    /// birth and slowed growth.
    /// </summary>
    private const string VanillaOrigin = "reproduction";
    private const string VanillaGrowTree = "grow";
    private const string VanillaGrowStart = "timeSpawned";

    private const float CheckIntervalSeconds = 5f;

    /// <summary>Hours of nursing caught up per check, also the longest look-back.</summary>
    private const double MaxCatchUpHours = 24;

    /// <summary>
    /// Milk quality below this marks the mother unwell, though the baby still nurses at that
    /// quality.
    /// </summary>
    private const double UnwellMilk = 0.75;
    /// <summary>
    /// Hand feeding is refused at or above this nourishment.
    /// </summary>
    private const float FullNourished = 0.95f;
    private const float ChewSeconds = 8f;

    private static readonly AssetLocation DrinkSound = new("game", "sounds/player/drink1");
    private static readonly AssetLocation EatSound = new("game", "sounds/creature/animal-eat-small");

    /// <summary>
    /// Stored as an int, so reordering the members remaps states already saved.
    /// </summary>
    private enum NursingState { Nursing, MotherUnwell, MotherAway, Orphan }

    /// <summary>
    /// Read from the entity's creatureDiet attribute; when it is null, only milk is accepted by
    /// hand.
    /// </summary>
    private CreatureDiet? diet;
    /// <summary>
    /// Seconds since the last check; not saved, so a reload restarts the count.
    /// </summary>
    private float accum;
    private string species = "";

    /// <summary>
    /// Half of long.MinValue keeps now - lastHandFedMs from overflowing and lets the first feeding
    /// through.
    /// </summary>
    private long lastHandFedMs = long.MinValue / 2;

    public EntityBehaviorLivestockNursing(Entity entity) : base(entity)
    {
    }

    public override string PropertyName() => Code;

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // Compared with a female's age species when a mother is looked for; an empty value matches
        // only an empty species.
        species = attributes["species"].AsString("");
        diet = properties.Attributes?["creatureDiet"].AsObject<CreatureDiet>();
    }

    public override void AfterInitialized(bool onFirstSpawn)
    {
        base.AfterInitialized(onFirstSpawn);
        if (entity.World.Side != EnumAppSide.Server) return;

        // a baby that hasn't learned about troughs doesn't go looking for food there
        EntityBehaviorTaskAI? ai = entity.GetBehavior<EntityBehaviorTaskAI>();
        if (ai?.TaskManager != null)
        {
            // Other tasks are unaffected; because KnowsTrough is read on each call, learning later
            // takes effect without hooking again.
            ai.TaskManager.OnShouldExecuteTask += task => task is not AiTaskSeekFoodAndEat || KnowsTrough;
        }
    }

    /// <summary>
    /// With no baby settings the feature is off, so the trough is never withheld.
    /// </summary>
    private bool KnowsTrough => LivestockUtil.BabySettings == null || entity.WatchedAttributes.GetBool(KnowsTroughAttr);

    public float Nourished => entity.WatchedAttributes.GetFloat(NourishedAttr, 1f);

    /// <summary>
    /// A missing value reads as Nursing.
    /// </summary>
    private NursingState State => (NursingState)entity.WatchedAttributes.GetInt(StateAttr, (int)NursingState.Nursing);

    public override void OnEntitySpawn()
    {
        base.OnEntitySpawn();
        if (entity.World.Side != EnumAppSide.Server) return;

        // A baby born through reproduction records a grown female within one block as its mother;
        // otherwise FindMother adopts one later.
        if (entity.Attributes.GetString("origin") == VanillaOrigin)
        {
            Entity? mother = FindFemale(1f);
            if (mother != null) entity.WatchedAttributes.SetLong(MotherIdAttr, mother.EntityId);
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        base.OnEntityDespawn(despawn);
        // Only a baby still alive releases its regen block.
        if (entity.World.Side == EnumAppSide.Server && entity.Alive) LivestockUtil.ReleaseRegen(entity);
    }

    private Entity? FindFemale(float range)
    {
        // The search covers the given horizontal range and 2 blocks vertically, and accepts
        // another live, grown "-female" entity whose age behavior reports the same species.
        return entity.World.GetNearestEntity(entity.Pos.XYZ, range, 2f, (Entity e) => e != entity && e.Alive
            && e.Code.Path.EndsWith("-female")
            && e.GetBehavior<EntityBehaviorLivestockAge>() is EntityBehaviorLivestockAge age && !age.IsBaby
            && age.Species == species);
    }

    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;

        accum += deltaTime;
        // The accumulator resets to zero, so time beyond the interval is dropped.
        if (accum < CheckIntervalSeconds) return;
        accum = 0f;

        BabySettings? settings = LivestockUtil.BabySettings;
        // With settings absent, the nursing regen block is lifted and nothing else runs.
        if (settings == null)
        {
            LivestockUtil.SetRegenBlocked(entity, "nursing", false);
            return;
        }

        Entity? mother = FindMother(settings);
        double milk = mother == null ? 0 : MilkQuality(mother, settings);

        // No mother gives Orphan if flagged, otherwise MotherAway; a mother gives MotherUnwell
        // when milk is below 0.75, otherwise Nursing.
        NursingState desired = mother == null
            ? entity.WatchedAttributes.GetBool(OrphanAttr) ? NursingState.Orphan : NursingState.MotherAway
            : milk < UnwellMilk ? NursingState.MotherUnwell : NursingState.Nursing;
        // Written only on change, so an unchanged state isn't written again every check.
        if (desired != State) entity.WatchedAttributes.SetInt(StateAttr, (int)desired);

        ITreeAttribute watched = entity.WatchedAttributes;
        double now = entity.World.Calendar.TotalHours;

        // The first update only sets the baselines, so nothing eaten before it counts as food.
        if (!watched.HasAttribute(LastUpdateAttr))
        {
            watched.SetDouble(LastUpdateAttr, now);
            watched.SetDouble(LastSaturationAttr, Saturation);
            return;
        }

        // Capped at 24 hours: a baby away for three days catches up one day. Under an hour, the
        // stored time stays put, so hours build up until a full one has passed.
        double hours = Math.Min(now - watched.GetDouble(LastUpdateAttr), MaxCatchUpHours);
        if (hours < 1) return;
        watched.SetDouble(LastUpdateAttr, now);

        // The time is already advanced, so hours skipped here are lost, not deferred.
        if (!LivestockUtil.ShouldSimulate(entity)) return;

        if (mother != null)
        {
            // Counts only hours with the mother in nursing range; with LearnTroughWithMotherDays
            // at 3, troughs are learned after 72 hours.
            double withMother = watched.GetDouble(WithMotherHoursAttr) + hours;
            watched.SetDouble(WithMotherHoursAttr, withMother);
            if (withMother >= settings.LearnTroughWithMotherDays * 24) watched.SetBool(KnowsTroughAttr, true);
        }

        // Runs before ApplyEffects so the effects use the new nourishment.
        UpdateNourishment(settings, hours, mother, milk);

        // a sick mother may pass the sickness on
        EntityBehaviorLivestockHygiene? sickness = mother?.GetBehavior<EntityBehaviorLivestockHygiene>();
        // The roll uses a per-day chance scaled to the elapsed hours.
        if (sickness is { IsSick: true } && LivestockUtil.Roll(entity, settings.SickMotherContagionPerDay, hours)) entity.GetBehavior<EntityBehaviorLivestockHygiene>()?.Infect();

        ApplyEffects(settings, hours);
    }

    private Entity? FindMother(BabySettings settings)
    {
        SyncedTreeAttribute watched = entity.WatchedAttributes;
        // Orphan status is never cleared here, so an orphan never finds a new mother.
        if (watched.GetBool(OrphanAttr)) return null;

        if (!watched.HasAttribute(MotherIdAttr))
        {
            // no recorded mother: adopt the nearest grown female of the species
            Entity? found = FindFemale(settings.NursingDistance);
            if (found == null) return null;
            // Adoption is stored at once, so later checks follow this entity by id.
            watched.SetLong(MotherIdAttr, found.EntityId);
            return found;
        }

        Entity? mother = entity.World.GetEntityById(watched.GetLong(MotherIdAttr));
        if (mother == null) return null; // unloaded elsewhere, check again later
        if (!mother.Alive)
        {
            // A dead mother makes the baby an orphan for good.
            watched.SetBool(OrphanAttr, true);
            watched.RemoveAttribute(MotherIdAttr);
            return null;
        }

        // Compares squared distances; with NursingDistance 8, the mother must be within 64 squared
        // blocks.
        return mother.Pos.SquareDistanceTo(entity.Pos) <= settings.NursingDistance * settings.NursingDistance ? mother : null;
    }

    /// <summary>1 for a healthy, hydrated, calm mother, reduced by sickness, thirst and stress. 0 for a collapsed one.</summary>
    private static double MilkQuality(Entity mother, BabySettings settings)
    {
        EntityBehaviorLivestockHygiene? sickness = mother.GetBehavior<EntityBehaviorLivestockHygiene>();
        if (sickness?.IsCollapsed == true) return 0;

        double quality = 1;
        if (sickness is { IsSick: true }) quality *= settings.SickMotherMilk;

        // milk falls off as thirst rises from 0.25 to 0.95
        float thirst = mother.GetBehavior<EntityBehaviorLivestockThirst>()?.Thirst ?? 0;
        // Thirst 0.6 gives (0.6 - 0.25) / 0.7 = 0.5, halving milk; thirst up to 0.25 costs
        // nothing, and 0.95 or more gives none.
        quality *= 1 - Math.Clamp((thirst - 0.25) / 0.7, 0, 1);

        float stress = mother.GetBehavior<EntityBehaviorLivestockShelter>()?.Stress ?? 0;
        // Full stress with a loss of 0.5 halves milk; the clamp below catches a loss above 1.
        quality *= 1 - stress * settings.StressedMotherMilkLoss;

        return Math.Clamp(quality, 0, 1);
    }

    /// <summary>
    /// Reads 0 when there is no hunger tree.
    /// </summary>
    private float Saturation => entity.WatchedAttributes.GetTreeAttribute("hunger")?.GetFloat("saturation") ?? 0;

    private void UpdateNourishment(BabySettings settings, double hours, Entity? mother, double milk)
    {
        double n = Nourished;

        if (mother != null)
        {
            // Moves exponentially toward the milk quality, up or down; for n 0.2, milk 1, 2 hours
            // and an adapt time of 4, the factor is 1 - e^-0.5 ≈ 0.39, giving about 0.51.
            n += (milk - n) * (1 - Math.Exp(-hours / settings.NourishAdaptHours));
        }
        else
        {
            // Falls linearly without a mother in range; HungerPerDay 0.5 over 12 hours removes
            // 0.25.
            n -= settings.HungerPerDay * hours / 24;
        }

        // eaten in addition
        float saturation = Saturation;
        // With no stored value the difference is zero; drops in saturation are ignored.
        double eaten = saturation - entity.WatchedAttributes.GetDouble(LastSaturationAttr, saturation);
        if (eaten > 0) n += eaten * settings.NourishmentPerPortion;
        entity.WatchedAttributes.SetDouble(LastSaturationAttr, saturation);

        entity.WatchedAttributes.SetFloat(NourishedAttr, (float)Math.Clamp(n, 0, 1));
    }

    /// <summary>Alive, not nursing and not full.</summary>
    public bool WantsHandFeeding => entity.Alive && State != NursingState.Nursing && Nourished < FullNourished;

    /// <summary>Why hand feeding is not possible right now, null otherwise.</summary>
    public string? HandFeedRefusal
    {
        get
        {
            // A dead baby gives no refusal reason, though WantsHandFeeding is also false then.
            if (!entity.Alive) return null;
            if (State == NursingState.Nursing) return "livestockwelfare:handfeed-suckling";
            if (Nourished >= FullNourished) return "livestockwelfare:handfeed-full";
            return null;
        }
    }

    private static bool IsMilk(ItemStack? stack)
    {
        return stack?.Collectible is BlockLiquidContainerBase container && container.GetContent(stack) is { Collectible.Code: { Path: "milkportion", Domain: "game" } };
    }

    public bool CanHandFeedWith(ItemStack? stack)
    {
        if (stack == null) return false;
        if (IsMilk(stack)) return true;
        // A container holding any other liquid is rejected before the diet is checked.
        if (stack.Collectible is BlockLiquidContainerBase) return false;
        return diet?.Matches(stack, true) ?? false;
    }

    public void HandFeed(ItemSlot slot, EntityAgent byEntity)
    {
        BabySettings? settings = LivestockUtil.BabySettings;
        // All conditions are checked again here, whatever the caller checked before.
        if (settings == null || !WantsHandFeeding || !CanHandFeedWith(slot.Itemstack)) return;

        // at most one feeding per second while the interaction repeats
        long now = entity.World.ElapsedMilliseconds;
        // Repeated calls within 1000 ms are dropped.
        if (now - lastHandFedMs < 1000) return;
        lastHandFedMs = now;

        // Creative players feed without using anything up.
        bool creative = byEntity is EntityPlayer { Player.WorldData.CurrentGameMode: EnumGameMode.Creative };

        double nourishment;
        if (slot.Itemstack.Collectible is BlockLiquidContainerBase container)
        {
            // A part-filled container gives proportional nourishment: 0.25 L against a 0.5 L
            // portion yields half of HandFeedMilkNourishment.
            double litres = Math.Min(container.GetCurrentLitres(slot.Itemstack), settings.HandFeedMilkLitres);
            if (litres <= 0) return;

            if (!creative)
            {
                container.SplitStackAndPerformAction(byEntity, slot, stack => container.TryTakeLiquid(stack, (float)litres)?.StackSize ?? 0);
                slot.MarkDirty();
            }

            nourishment = settings.HandFeedMilkNourishment * litres / settings.HandFeedMilkLitres;
            entity.World.PlaySoundAt(DrinkSound, entity, null);
        }
        else
        {
            // held in the mouth and chewed with the eat animation
            entity.GetBehavior<EntityBehaviorLivestockMouth>()?.Hold(slot.Itemstack, ChewSeconds);
            // Keeps the baby still and playing the eat animation for the chewing time.
            entity.GetBehavior<EntityBehaviorLivestockHygiene>()?.HoldStill(ChewSeconds, "eat");

            if (!creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }

            // Food gives a fixed amount per item, whatever the item.
            nourishment = settings.HandFeedFoodNourishment;
            entity.World.PlaySoundAt(EatSound, entity, null);
        }

        SyncedTreeAttribute watched = entity.WatchedAttributes;
        float before = Nourished;
        watched.SetFloat(NourishedAttr, (float)Math.Clamp(before + nourishment, 0, 1));

        int times = watched.GetInt(HandFedAttr) + 1;
        watched.SetInt(HandFedAttr, times);

        // Read before the count is updated, so the learned message is sent only once; a baby that
        // learned through its mother gets no count.
        bool wasKnowing = watched.GetBool(KnowsTroughAttr);
        if (times >= settings.HandFeedingsToLearnTrough) watched.SetBool(KnowsTroughAttr, true);

        if (byEntity is EntityPlayer { Player: IServerPlayer player })
        {
            string langCode = player.LanguageCode;
            // Shows before and after as percentages, for example 42 and 67.
            string message = LivestockUtil.Translate(langCode, "livestockwelfare:handfed", entity.GetName(), (int)Math.Round(before * 100), (int)Math.Round(Nourished * 100));
            if (!wasKnowing)
            {
                int remaining = settings.HandFeedingsToLearnTrough - times;
                message += " " + (remaining <= 0
                    ? LivestockUtil.Translate(langCode, "livestockwelfare:handfed-learned")
                    : LivestockUtil.Translate(langCode, "livestockwelfare:handfed-left", remaining));
            }
            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        entity.World.Logger.Debug("[livestockwelfare] {0} #{1} fed by hand ({2} times), nourished {3:0.00}", entity.Code.Path, entity.EntityId, times, Nourished);
    }

    private void ApplyEffects(BabySettings settings, double hours)
    {
        float n = Nourished;

        if (n < settings.SlowGrowthBelow)
        {
            // push the vanilla spawn time forward so growth slows
            ITreeAttribute? grow = entity.WatchedAttributes.GetTreeAttribute(VanillaGrowTree);
            if (grow != null)
            {
                // With SlowGrowthBelow 0.5 and n 0.25, the factor is 0.5, so 10 hours move the
                // spawn time forward by 5.
                double amount = hours * (1 - n / settings.SlowGrowthBelow);
                grow.SetDouble(VanillaGrowStart, grow.GetDouble(VanillaGrowStart) + amount);
                // The grow tree was changed in place, so its path is marked dirty to send the
                // change to clients.
                entity.WatchedAttributes.MarkPathDirty(VanillaGrowTree);
            }
        }

        bool harming = n < settings.HarmBelow;
        // Set on every check, so the block lifts as soon as nourishment recovers.
        LivestockUtil.SetRegenBlocked(entity, "nursing", harming);
        if (!harming) return;

        EntityBehaviorHealth? health = entity.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;

        // HarmPerDay 2 over 6 hours deals 0.5.
        LivestockUtil.Harm(entity, health, settings.HarmPerDay * hours / 24, LivestockUtil.MalnutritionDeathCause, $"malnutrition (nourished {n:0.00})");
    }

    public string StatusText(string? langCode = null)
    {
        string state = State switch
        {
            NursingState.MotherUnwell => "livestockwelfare:nursing-unwell",
            NursingState.MotherAway => "livestockwelfare:nursing-away",
            NursingState.Orphan => entity.WatchedAttributes.GetBool(KnowsTroughAttr) ? "livestockwelfare:nursing-orphan" : "livestockwelfare:nursing-orphan-handfeed",
            _ => "livestockwelfare:nursing-well",
        };
        // Produces, for example, "42% (...)" with the translated state in parentheses.
        return LivestockUtil.Translate(langCode, "livestockwelfare:nourished-percent", (int)Math.Round(Nourished * 100)) + " (" + LivestockUtil.Translate(langCode, state) + ")";
    }

    public override void GetInfoText(StringBuilder infotext)
    {
        if (!entity.Alive) return;
        infotext.AppendLine(StatusText());
    }

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled)
    {
        // On the client this reads the synced state and nourishment.
        if (!WantsHandFeeding) return base.GetInteractionHelp(world, es, player, ref handled);

        return new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "livestockwelfare:interact-handfeed",
                MouseButton = EnumMouseButton.Right,
                HotKeyCode = "shift",
            }
        };
    }
}
