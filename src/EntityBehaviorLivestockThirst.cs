/*
 * Tracks a per-animal thirst value from 0 to 1 on the server and keeps it in synced watched
 * attributes. Once the configured feature is on, each check that finds at least a whole game hour
 * passed adds thirst scaled by heat and sun, drinks when past a threshold, and then applies
 * breeding and health effects. Drinking empties thirst fully at natural water, or takes water
 * portions out of a nearby liquid container in proportion to thirst. An AI task added at spawn
 * uses FindDrinkTarget and DrinkFrom to walk animals to water. WaterSourceText and StatusText turn
 * the same search and value into player-facing text.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

// Thirst: livestock grow thirsty over time and drink from nearby natural water or a water container.
namespace livestockwelfare
{
    /// <summary>
    /// Entity behavior that does all thirst work on the server tick, with FindDrinkTarget and
    /// DrinkFrom exposed for the seek-water AI task.
    /// </summary>
    public class EntityBehaviorLivestockThirst : EntityBehavior
    {
        public EntityBehaviorLivestockThirst(Entity entity) : base(entity) { }

        /// <summary>
        /// Returned by PropertyName, so this is the code the behavior is known by.
        /// </summary>
        public const string Code = "livestockwelfare.thirst";

        /// <summary>
        /// Stored in WatchedAttributes so the client sees it for info text.
        /// </summary>
        const string ThirstAttr = "lwThirst";
        /// <summary>
        /// Game-calendar total hours at the last applied update; thirst grows by the hours elapsed
        /// since then.
        /// </summary>
        const string LastUpdateAttr = "lwThirstLastHours";
        /// <summary>
        /// Real seconds between checks; the hour test below decides whether anything is applied.
        /// </summary>
        const float CheckIntervalSeconds = 5f;
        /// <summary>
        /// Caps one update at a day of game time and is also the divisor that turns HarmPerDay into
        /// damage per update.
        /// </summary>
        const double MaxCatchUpHours = 24;
        const double CatchUpDrinkHours = 3; // a catch-up at least this long drinks from the nearest target
        static readonly AssetLocation WaterPortion = new AssetLocation("game", "waterportion");

        // Liquids an animal won't drink.
        static readonly string[] UndrinkableLiquids = { "boilingwater", "saltwater" };

        float accum;
        /// <summary>
        /// Passed to the seek-water AI task; defaults to 0.006 when the attributes omit it.
        /// </summary>
        float walkSpeed;

        const float SeekWaterPriority = 1.36f;
        const string HydrateOrDiedrate = "hydrateordiedrate";
        /// <summary>
        /// Used as the key for per-species litres drunk.
        /// </summary>
        string species = "";

        public override string PropertyName() => Code;

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            species = attributes["species"].AsString("");
            walkSpeed = attributes["walkSpeed"].AsFloat(0.006f);
        }

        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);
            // The AI task only exists on the server and only for agents.
            if (entity.World.Side != EnumAppSide.Server || entity is not EntityAgent agent) return;

            ThirstSettings settings = livestockwelfareModSystem.Config?.Thirst;
            // Settings are checked once here, so the walking task is added only if thirst and
            // walking were on when the entity initialized.
            if (settings == null || !settings.Enabled || !settings.WalkToWater) return;

            LivestockUtil.AddAiTask(agent, "livestockwelfare-seekwater", SeekWaterPriority, walkSpeed, 0.25, 0.5,
                (taskConfig, aiConfig) => new AiTaskLivestockSeekWater(agent, taskConfig, aiConfig));
        }

        /// <summary>0..1, synced so the client's infotext shows it too.</summary>
        public float Thirst => entity.WatchedAttributes.GetFloat(ThirstAttr);

        /// <summary>
        /// Null when the config is missing or thirst is disabled; every public entry point returns
        /// early on null.
        /// </summary>
        static ThirstSettings Settings
        {
            get
            {
                var settings = livestockwelfareModSystem.Config?.Thirst;
                return settings != null && settings.Enabled ? settings : null;
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            accum += deltaTime;
            if (accum < CheckIntervalSeconds) return;
            // Reset rather than subtracted, so a long frame does not cause extra checks.
            accum = 0;

            ThirstSettings settings = Settings;
            if (settings == null)
            {
                // With thirst off, stored thirst is cleared and the regen block it may have set is
                // lifted.
                if (Thirst > 0) entity.WatchedAttributes.SetFloat(ThirstAttr, 0);
                LivestockUtil.SetRegenBlocked(entity, "thirst", false);
                return;
            }

            var tree = entity.WatchedAttributes;
            double totalHours = entity.World.Calendar.TotalHours;
            // The first check only records a baseline, so a new or freshly loaded animal is not
            // charged for time it never lived through.
            if (!tree.HasAttribute(LastUpdateAttr))
            {
                tree.SetDouble(LastUpdateAttr, totalHours);
                return;
            }
            // Under one hour the stamp is left as is, so time keeps adding up until a whole hour
            // has passed. Example: 30 hours away gives hours = 24 and the extra 6 are dropped.
            double hours = Math.Min(totalHours - tree.GetDouble(LastUpdateAttr), MaxCatchUpHours);
            if (hours < 1) return;
            tree.SetDouble(LastUpdateAttr, totalHours);

            // The stamp was already advanced, so hours skipped here are never charged later.
            if (!LivestockUtil.ShouldSimulate(entity)) return;

            GetThirsty(settings, hours);

            // A long catch-up drinks from the nearest target as if the animal had walked there.
            if (settings.WalkToWater && hours >= CatchUpDrinkHours && Thirst > settings.DrinkAboveThirst)
            {
                // The predicate rejects nothing; a null Container means natural water, which
                // DrinkFrom quenches fully.
                if (FindDrinkTarget(settings.SeekWaterRadius, _ => false) is { } found)
                {
                    DrinkFrom(found.Container);
                }
            }

            // Animals that walk to water only drink in place above the higher of the two thresholds.
            double drinkAbove = settings.WalkToWater
                ? Math.Max(settings.DrinkAboveThirst, settings.RemoteDrinkAboveThirst)
                : settings.DrinkAboveThirst;
            // Example: DrinkAboveThirst 0.3 and RemoteDrinkAboveThirst 0.5 with walking on mean
            // in-place drinking starts only above 0.5.
            if (Thirst > drinkAbove) TryDrink(settings);
            // Effects read thirst after any drinking above.
            ApplyEffects(settings, hours);
        }

        /// <summary>
        /// Example: ThirstPerDay 0.5, WarmAboveC 25, 30 °C gives 0.5 × 1.5 = 0.75 per day; over 24
        /// hours thirst rises by 0.75, times HotSunMultiplier in hot sun, then clamped.
        /// </summary>
        void GetThirsty(ThirstSettings settings, double hours)
        {
            double perDay = settings.ThirstPerDay;

            // Warm air and hot sun both speed up thirst.
            var climate = entity.World.BlockAccessor.GetClimateAt(entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues);
            if (climate != null && climate.Temperature > settings.WarmAboveC)
            {
                perDay *= 1 + (climate.Temperature - settings.WarmAboveC) * 0.1;
            }
            if (entity.GetBehavior<EntityBehaviorLivestockShelter>()?.InHotSun == true)
            {
                perDay *= settings.HotSunMultiplier;
            }

            SetThirst(Thirst + perDay * hours / 24);
        }

        void SetThirst(double thirst)
        {
            // All writes go through here, keeping the value in 0..1.
            entity.WatchedAttributes.SetFloat(ThirstAttr, (float)Math.Clamp(thirst, 0, 1));
        }

        void TryDrink(ThirstSettings settings)
        {
            WaterSearch search = FindWater(settings);
            // Natural water wins over any container in range.
            if (search.Natural) SetThirst(0);                              // Pond/river/lake/sea: quench fully.
            else if (search.Container != null) DrinkFrom(search.Container); // Otherwise the closest water container.
        }

        /// <summary>Drinks from a water container, thirst drawn down by its water content.</summary>
        public void DrinkFrom(BlockEntityLiquidContainer container)
        {
            var settings = Settings;
            if (settings == null) return;

            // A null container means natural water, which costs nothing.
            if (container == null) { SetThirst(0); return; } // Natural water: quench fully (for free).
            ItemSlot slot = WaterSlot(container);
            if (slot == null) return;

            // Falls back to 100 items per litre when the portion has no containable props or a
            // non-positive value.
            int itemsPerLitre = BlockLiquidContainerBase.GetContainableProps(slot.Itemstack)?.ItemsPerLitre is > 0 and var r ? (int)r : 100;
            double thirst = Thirst;
            // Example: thirst 0.8, 10 litres for the species, 100 per litre gives drink 800; a
            // slot of 300 gives taken 300 and thirst 0.8 × (1 − 300/800) = 0.5.
            int drink = (int)Math.Ceiling(thirst * settings.LitresFor(species) * itemsPerLitre);
            int taken = Math.Min(drink, slot.StackSize);
            // At zero thirst drink is 0, so this also keeps the division below from running with
            // zero.
            if (taken <= 0) return;

            // Marking both the slot and the block entity dirty keeps the taken water saved and the
            // block updated.
            slot.TakeOut(taken);
            slot.MarkDirty();
            container.MarkDirty(true);
            SetThirst(thirst * (1 - (double)taken / drink));
        }

        /// <summary>
        /// Scans a box DrinkRadius wide each way horizontally, from 2 below to 1 above the animal.
        /// </summary>
        WaterSearch FindWater(ThirstSettings settings)
        {
            int r = settings.DrinkRadius;
            var pos = entity.Pos.AsBlockPos;
            IBlockAccessor accessor = entity.World.BlockAccessor;
            BlockPos tmpPos = pos.Copy();

            bool natural = false;
            bool sawUndrinkable = false;
            string naturalBlock = null;
            Vec3i naturalOffset = null;
            BlockEntityLiquidContainer closest = null;
            double closestDistance = double.MaxValue;

            accessor.WalkBlocks(pos.AddCopy(-r, -2, -r), pos.AddCopy(r, 1, r), (block, x, y, z) =>
            {
                if (block.IsLiquid())
                {
                    if (IsDrinkableWaterBlock(block) && settings.DrinkFromNaturalWater)
                    {
                        if (!natural)
                        {
                            // Only the first natural block visited is recorded for the info text,
                            // in walk order rather than by distance.
                            naturalBlock = block.Code?.ToShortString();
                            naturalOffset = new Vec3i(x - pos.X, y - pos.Y, z - pos.Z);
                        }
                        natural = true;
                    }
                    else if (Array.IndexOf(UndrinkableLiquids, block.LiquidCode) >= 0 ||
                             (block.LiquidCode == "water" && !IsDrinkableWaterBlock(block)))
                    {
                        sawUndrinkable = true;
                    }
                    return;
                }
                // Blocks with no entity class cannot hold a container, so the block entity lookup
                // is skipped.
                if (block.EntityClass == null) return;

                // tmpPos is reused for every block to avoid allocating positions.
                if (accessor.GetBlockEntity(tmpPos.Set(x, y, z)) is not BlockEntityLiquidContainer container) return;
                if (container is BlockEntityBarrel { Sealed: true }) return; // Sealed barrels don't dispense.

                // Empty or non-water containers are skipped but can still explain why nothing was
                // found.
                if (WaterSlot(container) == null) { sawUndrinkable |= HoldsUndrinkable(container); return; }

                // Squared distance is enough for picking the nearest.
                double distance = tmpPos.DistanceSqTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = container;
                }
            }, false);

            return new WaterSearch(natural, closest, sawUndrinkable, naturalBlock, naturalOffset);
        }

        /// <summary>The drinking target the AI task walks toward: natural water first, a water
        /// container otherwise, nearest each, skipping any that <paramref name="isFailed"/>, a
        /// task that's been trying and failing, rejects. Null if there's nothing to drink.</summary>
        public (BlockPos Pos, BlockEntityLiquidContainer Container)? FindDrinkTarget(int radius, Func<BlockPos, bool> isFailed)
        {
            var settings = Settings;
            if (settings == null) return null;

            var pos = entity.Pos.AsBlockPos;
            IBlockAccessor accessor = entity.World.BlockAccessor;
            BlockPos tmpPos = pos.Copy();

            BlockPos bestPos = null;
            BlockEntityLiquidContainer bestContainer = null;
            double bestDistance = double.MaxValue;

            // Searches deeper and higher than FindWater: from 3 below to 2 above.
            accessor.WalkBlocks(pos.AddCopy(-radius, -3, -radius), pos.AddCopy(radius, 2, radius), (block, x, y, z) =>
            {
                tmpPos.Set(x, y, z);
                BlockEntityLiquidContainer container = null;
                if (block.IsLiquid())
                {
                    // Drink only from a clean, air-topped natural water body.
                    if (!settings.DrinkFromNaturalWater || !IsDrinkableWaterBlock(block)) return;
                    // Natural water counts only if the block above is air (Id 0), so the animal
                    // can reach its surface.
                    if (accessor.GetBlock(tmpPos.UpCopy()).Id != 0) return;
                }
                else
                {
                    if (block.EntityClass == null) return;
                    if (accessor.GetBlockEntity(tmpPos) is not BlockEntityLiquidContainer be) return;
                    if (be is BlockEntityBarrel { Sealed: true }) return;
                    if (WaterSlot(be) == null) return;
                    container = be;
                }

                double distance = tmpPos.DistanceSqTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
                // Natural water and containers compete on distance alone; the failure check runs
                // only for blocks nearer than the current best.
                if (distance >= bestDistance || isFailed(tmpPos)) return;
                bestDistance = distance;
                // Copied because tmpPos keeps changing during the walk.
                bestPos = tmpPos.Copy();
                bestContainer = container;
            }, false);

            // A null Container in the result means natural water.
            return bestPos != null ? (bestPos, bestContainer) : null;
        }

        /// <summary>Drinkable empty-bucket content. Hydrate-or-Diedrate splits water into
        /// fresh/boiled/salt portions and only the fresh ones are drinkable; other mods just
        /// leave "waterportion".</summary>
        static bool IsDrinkableWaterPortion(AssetLocation code) =>
            code.Equals(WaterPortion) ||
            (code.Domain == HydrateOrDiedrate &&
             (code.Path.StartsWith("waterportion-fresh-") || code.Path.StartsWith("waterportion-boiled-")) &&
             code.Path.EndsWith("-clean"));

        /// <summary>Water that's safe to drink: anything except boiled or salt water.</summary>
        static bool IsDrinkableWaterBlock(Block block)
        {
            if (block.LiquidCode != "water") return false;
            // Water from other domains is always drinkable; hydrateordiedrate water only on its
            // fresh, clean well-water blocks.
            return block.Code?.Domain != HydrateOrDiedrate || block.Code.Path.StartsWith("wellwater-fresh-clean-");
        }

        static ItemSlot WaterSlot(BlockEntityLiquidContainer container)
        {
            foreach (ItemSlot slot in container.Inventory)
            {
                AssetLocation code = slot.Itemstack?.Collectible?.Code;
                // Returns the first slot holding a non-empty drinkable portion.
                if (code != null && IsDrinkableWaterPortion(code) && slot.StackSize > 0) return slot;
            }
            return null;
        }

        /// <summary>Holds some water, just not one an animal will drink.</summary>
        static bool HoldsUndrinkable(BlockEntityLiquidContainer container)
        {
            foreach (ItemSlot slot in container.Inventory)
            {
                AssetLocation code = slot.Itemstack?.Collectible?.Code;
                if (code == null) continue;
                // Boiling and salt portions count as undrinkable in any domain.
                if (code.Path is "boilingwaterportion" or "saltwaterportion") return true;
                if (code.Domain == HydrateOrDiedrate && code.Path.StartsWith("waterportion-") &&
                    !IsDrinkableWaterPortion(code)) return true;
            }
            return false;
        }

        record WaterSearch(bool Natural, BlockEntityLiquidContainer Container, bool SawUndrinkable,
            string NaturalBlock = null, Vec3i NaturalOffset = null);

        /// <summary>What the biome map's right-click info shows: where the nearest water is
        /// (natural water's code and offset, or how much a container holds), or why there isn't any.</summary>
        public string WaterSourceText(string langCode)
        {
            var settings = Settings;
            if (settings == null) return "";

            // Runs a fresh search on every call with DrinkRadius.
            WaterSearch search = FindWater(settings);
            if (search.Natural)
            {
                return LivestockUtil.Translate(
                    langCode, "livestockwelfare:water-natural",
                    search.NaturalBlock ?? "?", search.NaturalOffset?.X ?? 0, search.NaturalOffset?.Y ?? 0, search.NaturalOffset?.Z ?? 0);
            }
            if (search.Container != null)
            {
                ItemSlot slot = WaterSlot(search.Container);
                int itemsPerLitre = BlockLiquidContainerBase.GetContainableProps(slot.Itemstack)?.ItemsPerLitre is > 0 and var r ? (int)r : 100;
                // Example: 250 items at 100 per litre shows 2.5 litres.
                double litres = Math.Round((double)slot.StackSize / itemsPerLitre, 1);
                return LivestockUtil.Translate(langCode, "livestockwelfare:water-container", litres);
            }
            // Tells undrinkable water apart from no water at all.
            return LivestockUtil.Translate(
                langCode, search.SawUndrinkable ? "livestockwelfare:water-undrinkable" : "livestockwelfare:water-none", settings.DrinkRadius);
        }

        void ApplyEffects(ThirstSettings settings, double hours)
        {
            float thirst = Thirst;
            // Breeding is blocked at or above the threshold; nothing here lifts it again.
            if (thirst >= settings.NoBreedingAboveThirst) LivestockUtil.BlockBreeding(entity);

            // Only kept animals are harmed, and the regen block is set or cleared on every update
            // so it follows thirst.
            bool harmed = thirst >= settings.HarmAboveThirst && LivestockUtil.IsKept(entity);
            LivestockUtil.SetRegenBlocked(entity, "thirst", harmed);
            if (!harmed) return;

            var health = entity.GetBehavior<EntityBehaviorHealth>();
            if (health == null) return;
            // Example: HarmPerDay 4 over 24 hours deals 4; over 6 hours deals 1.
            double damage = settings.HarmPerDay * hours / MaxCatchUpHours;
            LivestockUtil.Harm(entity, health, damage, LivestockUtil.ThirstDeathCause, "thirst");
        }

        public string StatusText(string langCode = null)
        {
            float thirst = Thirst;
            // Example: thirst 0.634 shows 63 percent with the "very" label.
            string status = LivestockUtil.Translate(langCode, "livestockwelfare:thirst-percent", (int)Math.Round(thirst * 100));
            // Labels start at 0.95, 0.6 and 0.25 thirst; below 0.25 only the percentage shows.
            string state = thirst >= 0.95f ? "livestockwelfare:thirst-parched" :
                thirst >= 0.6f ? "livestockwelfare:thirst-very" : thirst >= 0.25f ? "livestockwelfare:thirst-some" : null;
            return state == null ? status : $"{status} ({LivestockUtil.Translate(langCode, state)})";
        }

        public override void GetInfoText(StringBuilder infotext)
        {
            // Reads the synced attribute, so this works on the client and uses the default
            // language.
            if (entity.Alive) infotext.AppendLine(StatusText());
        }

    }
}
