/*
 * Simulates one animal's hygiene on the server and shows its results on the client. Every five
 * seconds of ticks, the server turns the in-game hours since the last step into several changes:
 * filth drifting toward the surrounding dirt, muck placed near kept animals, falling sick,
 * recovering, contagion, disease damage and collapse. All of this state lives in watched
 * attributes, so it is saved and synced. The client reads filth to pick a dirt stage, swaps in
 * dirty textures and spawns flies. Collapse and holding still both stop AI tasks through a hook
 * added in AfterInitialized, and collapse also blocks animations through OnStartAnimation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace livestockwelfare
{
    /// <summary>
    /// Filth, sickness and collapse of a livestock animal. Simulated on the server; the client
    /// shows dirt textures and fly particles.
    /// </summary>
    public class EntityBehaviorLivestockHygiene : EntityBehavior
    {
        public const string Code = "livestockwelfare.hygiene";

        /// <summary>
        /// Watched attribute keys; the client listener in Initialize watches FilthAttr, and the
        /// orphan key read by KeptClean is written by the nursing behavior.
        /// </summary>
        private const string FilthAttr = "lwFilth";
        private const string SickAttr = "lwSick";
        private const string ImmuneUntilAttr = "lwImmuneUntilDays";
        /// <summary>
        /// Holds the calendar's TotalHours at the last simulation step; the difference to now is
        /// the span every rate and roll is scaled by.
        /// </summary>
        private const string LastUpdateAttr = "lwHygieneLastHours";
        private const string CollapsedAttr = "lwCollapsed";

        /// <summary>
        /// Filth from which flies appear.
        /// </summary>
        private const float FliesFromFilth = 0.66f;

        /// <summary>
        /// Real seconds of ticks between server steps; a step still does nothing until at least one
        /// in-game hour has passed.
        /// </summary>
        private const float CheckIntervalSeconds = 5f;
        /// <summary>
        /// Caps the catch-up span so a long absence applies at most a day at once; UpdateSick also
        /// divides by it to turn a per-day damage into per-hour, so changing it changes disease
        /// damage.
        /// </summary>
        private const double MaxCatchUpHours = 24;

        /// <summary>Dirt stage bounds for textures: 0 clean, 1 dirty, 2 filthy, 3 caked.</summary>
        private static readonly float[] DirtStageThresholds = { 0.33f, 0.66f, 0.90f };

        /// <summary>
        /// Species, baby flag and collapse animation come from the behavior's JSON attributes;
        /// species must match exactly for contagion and the self-cleaning list.
        /// </summary>
        private string species = "";
        private bool baby;
        private float accum;
        private string collapseAnimation = "sleep";

        /// <summary>
        /// Fly particles, shared across entities. Used on the client only.
        /// </summary>
        private static SimpleParticleProperties flies;
        /// <summary>
        /// Per-entity throttle for fly spawning, reset every 0.3 seconds.
        /// </summary>
        private float fliesAccum;

        /// <summary>
        /// Dirt stage the client last rebuilt the shape for, so a filth change that stays within
        /// one stage costs nothing.
        /// </summary>
        private int shownDirtStage;

        /// <summary>
        /// Set for a species listed as self-cleaning in the config: its filth falls at its own rate.
        /// </summary>
        private const string SelfCleaningAttr = "lwSelfCleaning";

        /// <summary>
        /// Muck block code; the variant after it is the level.
        /// </summary>
        private const string MuckCode = "muck";

        /// <summary>Highest muck level.</summary>
        private const int MaxMuckLevel = 4;

        /// <summary>
        /// The rest chance applies per five-second check, not per hour; a rest lasts between the
        /// min and max seconds.
        /// </summary>
        private const double SickRestChance = 0.07;
        private const float SickRestMinSeconds = 20f;
        private const float SickRestMaxSeconds = 60f;

        /// <summary>Horizontal push of a shovel hit.</summary>
        private const double ShovePower = 0.25;

        /// <summary>Until this time the animal is held still.</summary>
        private long holdStillUntilMs;

        /// <summary>Animation running while held still, so it can be stopped once the hold ends.</summary>
        private string holdStillAnimation;

        public const string RestAnimation = "sit";

        public EntityBehaviorLivestockHygiene(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => Code;

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            species = attributes["species"].AsString("");
            baby = attributes["baby"].AsBool(false);
            collapseAnimation = attributes["collapseAnimation"].AsString("sleep");

            // Registered on both sides, so a collapsed animal refuses other animations wherever it
            // is animated.
            entity.AnimManager.OnStartAnimation += OnStartAnimation;

            if (entity.World.Side == EnumAppSide.Client)
            {
                // Seeded before the listener is added, so the first synced filth value only
                // redraws if it changes the stage.
                shownDirtStage = DirtStage;
                entity.WatchedAttributes.RegisterModifiedListener(FilthAttr, () =>
                {
                    if (DirtStage == shownDirtStage) return;
                    shownDirtStage = DirtStage;
                    // Asks for the shape to be rebuilt so GetTextureSource is asked again with the
                    // new stage.
                    entity.MarkShapeModified();
                });
            }
        }

        /// <summary>
        /// Spawns flies around the entity if it is filthy enough, at a fixed interval.
        /// </summary>
        private void SpawnFlies(float deltaTime)
        {
            fliesAccum += deltaTime;
            if (fliesAccum < 0.3f) return;
            fliesAccum = 0f;

            // Below 0.66 filth, which is dirt stage 2, no flies appear.
            if (Filth < FliesFromFilth) return;

            // Created on first use and shared by all entities, which is why MinPos and AddPos are
            // set anew right before each spawn.
            flies ??= new SimpleParticleProperties(1, 2, ColorUtil.ToRgba(255, 20, 20, 15), new Vec3d(), new Vec3d(), new Vec3f(-0.6f, -0.2f, -0.6f), new Vec3f(0.6f, 0.4f, 0.6f), 0.9f, 0f, 0.08f, 0.12f, EnumParticleModel.Cube)
            {
                RandomVelocityChange = true,
                WithTerrainCollision = false,
            };

            Cuboidf box = entity.SelectionBox;
            EntityPos pos = entity.Pos;
            // The cloud spans the selection box widened by 0.3 on each horizontal side, starting
            // at half the box height; a box 1 wide gives a spread 1.6 wide.
            flies.MinPos.Set(pos.X + box.X1 - 0.3, pos.Y + box.Y2 * 0.5, pos.Z + box.Z1 - 0.3);
            flies.AddPos.Set(box.Width + 0.6, box.Height * 0.8, box.Length + 0.6);

            entity.World.SpawnParticles(flies, null);
        }

        /// <summary>
        /// How dirty this entity looks: 0 clean, 1 dirty, 2 filthy, 3 caked.
        /// </summary>
        private int DirtStage
        {
            get
            {
                float f = Filth;
                int stage = 0;
                while (stage < DirtStageThresholds.Length && f >= DirtStageThresholds[stage]) stage++;
                return stage;
            }
        }

        /// <summary>Replaces the entity's textures with dirty variants for the current dirt stage,
        /// see <see cref="DirtTextures.GetSubId"/>. A clean entity keeps its default textures.</summary>
        public override ITexPositionSource GetTextureSource(ref EnumHandling handling)
        {
            int stage = DirtStage;
            // Returning null without touching handling leaves the default textures in place for a
            // clean entity and on the server.
            if (stage == 0 || entity.Api is not ICoreClientAPI api) return null;

            IDictionary<string, CompositeTexture> textures = entity.Properties.Client?.Textures;
            if (textures == null || textures.Count == 0) return null;

            // A texture may have several baked variants: pick the one matching the entity's
            // textureIndex.
            int variant = entity.WatchedAttributes.GetInt("textureIndex");
            Dictionary<string, int> textureSubIds = new Dictionary<string, int>();
            foreach ((string key, CompositeTexture compositeTexture) in textures)
            {
                BakedCompositeTexture baked = compositeTexture.Baked;
                if (baked?.BakedName is null) continue;

                BakedCompositeTexture[] variants = baked.BakedVariants;
                // A single variant keeps the plain baked texture; with several, the index wraps by
                // modulo, so index 5 of 3 variants picks variant 2.
                if (variants is { Length: > 1 }) baked = variants[variant % variants.Length];

                // Maps each texture key to the dirty texture id for that baked name and stage.
                textureSubIds[key] = DirtTextures.GetSubId(api, baked.BakedName, stage);
            }

            // The default source for this entity and variant is passed along with the dirty ids,
            // and PreventSubsequent keeps later behaviors from replacing the result.
            ITexPositionSource genuine = api.Tesselator.GetTextureSource(entity, null, variant, false);
            handling = EnumHandling.PreventSubsequent;
            return new DirtyTextureSource(textureSubIds, api.EntityTextureAtlas, genuine);
        }

        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);

            if (entity.World.Side != EnumAppSide.Server) return;

            // Runs on every load, so a changed self-cleaning list in the config takes effect for
            // existing animals.
            UpdateSelfCleaning();

            // No AI task runs while the animal is collapsed or held still.
            EntityBehaviorTaskAI ai = entity.GetBehavior<EntityBehaviorTaskAI>();
            // Checked per task: any AI task may run only while the animal is neither collapsed nor
            // held still.
            ai?.TaskManager.OnShouldExecuteTask += _ => !IsCollapsed && !IsHeldStill;

            // A collapsed animal lies down again after loading.
            if (IsCollapsed) LieDown();
        }

        /// <summary>
        /// While collapsed, blocks every animation but the collapse pose and death.
        /// </summary>
        private bool OnStartAnimation(ref AnimationMetaData animationMeta, ref EnumHandling handling)
        {
            // Returning false with handling untouched lets the animation run as usual.
            if (!IsCollapsed || !entity.Alive) return false;
            // The collapse pose and death stay allowed, so a collapsed animal can still die
            // visibly.
            if (animationMeta.Code == collapseAnimation || animationMeta.Code == "die") return false;

            handling = EnumHandling.PreventDefault;
            return true;
        }

        public string Species => species;

        /// <summary>True for a baby animal.</summary>
        public bool IsBaby => baby;

        /// <summary>True for a baby that is not an orphan: it is kept clean.</summary>
        private bool KeptClean => baby && !entity.WatchedAttributes.GetBool(EntityBehaviorLivestockNursing.OrphanAttr);

        /// <summary>
        /// How dirty the animal is, from 0 clean to 1 filthy.
        /// </summary>
        public float Filth => entity.WatchedAttributes.GetFloat(FilthAttr);

        /// <summary>True for an animal of a species listed as self-cleaning.</summary>
        private bool SelfCleaning => entity.WatchedAttributes.GetBool(SelfCleaningAttr);

        /// <summary>
        /// Makes <see cref="SelfCleaning"/> match whether this species is listed in the config.
        /// </summary>
        private void UpdateSelfCleaning()
        {
            // With no config, no species counts as self-cleaning.
            string[] selfCleaningSpecies = livestockwelfareModSystem.Config?.Hygiene.SelfCleaningSpecies;
            bool self = selfCleaningSpecies is not null && Array.IndexOf(selfCleaningSpecies, species) >= 0;
            // Writes only on change, so an unchanged flag marks nothing for sync.
            if (self != SelfCleaning) entity.WatchedAttributes.SetBool(SelfCleaningAttr, self);
        }

        /// <summary>
        /// Kept clean babies and self-cleaning animals are not groomed.
        /// </summary>
        public bool CanBeGroomed => !KeptClean && !SelfCleaning;

        /// <summary>
        /// True while the animal is sick.
        /// </summary>
        public bool IsSick => entity.WatchedAttributes.GetBool(SickAttr);

        /// <summary>
        /// True while the animal lies collapsed from sickness. It stands up again on recovery.
        /// </summary>
        public bool IsCollapsed => entity.WatchedAttributes.GetBool(CollapsedAttr);

        /// <summary>
        /// Weather stress from <see cref="EntityBehaviorLivestockShelter.Stress"/>, 0 without that behavior.
        /// </summary>
        private float WeatherStress =>
            entity.GetBehavior<EntityBehaviorLivestockShelter>()?.Stress ?? 0f;

        /// <summary>
        /// True while the immunity gained on recovery lasts.
        /// </summary>
        private bool IsImmune =>
            entity.WatchedAttributes.GetDouble(ImmuneUntilAttr) > entity.World.Calendar.TotalDays;

        /// <summary>
        /// Active hygiene settings; null if the feature is off, or for a baby without baby settings.
        /// </summary>
        private HygieneSettings Settings
        {
            get
            {
                HygieneSettings settings = livestockwelfareModSystem.Config?.Hygiene;
                if (settings is not { Enabled: true })
                    return null;
                // A baby is simulated only when baby settings exist; without them it behaves as if
                // the feature were off.
                if (baby && LivestockUtil.BabySettings == null)
                    return null;
                return settings;
            }
        }

        public override void OnEntityLoaded()
        {
            base.OnEntityLoaded();

            if (entity.World.Side != EnumAppSide.Server) return;

            // Restores the regen block from the saved sick flag, under the same "sick" key that
            // FallSick and Recover set and clear.
            LivestockUtil.SetRegenBlocked(entity, "sick", IsSick);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);

            // Only a living entity hands its regen state back on despawn; a dead one is skipped.
            if (entity.World.Side == EnumAppSide.Server && entity.Alive)
                LivestockUtil.ReleaseRegen(entity);
        }

        // The simulation runs on the server at an interval; the client only spawns fly particles.

        public override void OnGameTick(float deltaTime)
        {
            if (!entity.Alive) return;

            if (entity.World.Side == EnumAppSide.Client)
            {
                SpawnFlies(deltaTime);
                return;
            }

            // Nothing else notices a hold that ran out by time, so its animation is stopped here.
            if (holdStillAnimation != null && !IsHeldStill) StopHoldingStill();

            accum += deltaTime;
            if (accum < CheckIntervalSeconds) return;
            // Any time beyond the interval is dropped, not carried over.
            accum = 0f;

            // Reasserts the collapse pose each step in case something replaced it.
            if (IsCollapsed) LieDown();

            // Runs before the settings check, so listless rests happen even while the feature is
            // off.
            UpdateListless();

            HygieneSettings settings = Settings;
            if (settings == null)
            {
                // Feature off: a sick animal recovers at once, so none stays sick forever.
                if (IsSick) Recover(0);
                return;
            }

            SyncedTreeAttribute watched = entity.WatchedAttributes;
            double now = entity.World.Calendar.TotalHours;

            // First check: start counting from now.
            if (!watched.HasAttribute(LastUpdateAttr))
            {
                watched.SetDouble(LastUpdateAttr, now);
                return;
            }

            double hours = Math.Min(now - watched.GetDouble(LastUpdateAttr), MaxCatchUpHours);
            // Under one hour the stamp is left alone, so short spans add up: checks at 10.0, 10.4
            // and 11.1 hours give one step of 1.1 hours at 11.1. A stamp 40 hours old gives 24.
            if (hours < 1) return;
            // The stamp moves on even when ShouldSimulate refuses, so that skipped time is never
            // caught up later.
            watched.SetDouble(LastUpdateAttr, now);

            if (!LivestockUtil.ShouldSimulate(entity)) return;

            // Kept clean babies neither place muck nor gain filth; their filth is forced to zero
            // instead.
            if (!KeptClean)
            {
                // Crowding counts once for both muck and filth.
                int extraAnimals = ExtraAnimalsNearby(settings);

                // Muck is placed before filth is measured, so new muck already counts in this
                // step.
                TryDepositMuck(settings, hours, extraAnimals);

                UpdateFilth(settings, hours, extraAnimals);
            }
            else if (Filth > 0f) entity.WatchedAttributes.SetFloat(FilthAttr, 0f);

            // Each step either runs the sick update or rolls for falling sick, never both.
            if (IsSick) UpdateSick(settings, hours);
            else TryFallSick(settings, hours);
        }

        /// <summary>
        /// Filth moves toward the dirt around the entity: up at the adapt rate, down at the
        /// clean rate, or the self-cleaning rate for a self-cleaning species.
        /// </summary>
        private void UpdateFilth(HygieneSettings settings, double hours, int extraAnimals)
        {
            // Crowding adds to the surrounding dirt, and the target is capped at 1.
            double surroundings = Math.Min(1, SurroundingsDirt(settings) + extraAnimals * settings.DirtPerExtraAnimal);
            double filth = Filth;
            // Rising filth uses the adapt rate; falling filth uses the self-cleaning rate for a
            // self-cleaning species, otherwise the clean rate.
            double rate = surroundings > filth ? settings.FilthAdaptHours : SelfCleaning ? settings.SelfCleaningHours : settings.FilthCleanHours;
            // Exponential approach: filth 0.2, target 0.8, 6 hours at rate 12 gives 0.2 + 0.6 × (1
            // − e^−0.5) ≈ 0.44. A rate of zero makes the exponent −∞, so filth jumps straight to
            // the target.
            filth += (surroundings - filth) * (1 - Math.Exp(-hours / rate));
            entity.WatchedAttributes.SetFloat(FilthAttr, (float)Math.Clamp(filth, 0, 1));
        }

        /// <summary>
        /// Dirt around the entity: droppings blocks matching the config codes, muck levels, and rot
        /// in ground storage or dropped as items. Droppings and muck count once per level.
        /// </summary>
        private double SurroundingsDirt(HygieneSettings settings)
        {
            int radius = settings.DroppingScanRadius;
            // A radius of zero or less turns dirt scanning off.
            if (radius <= 0) return 0;

            BlockPos center = entity.Pos.AsBlockPos;
            IBlockAccessor blocks = entity.World.BlockAccessor;
            BlockPos tmpPos = center.Copy();
            int droppings = 0, muckLevels = 0, rotItems = 0;

            // Walks a box reaching radius blocks horizontally and one block below and above the
            // entity's block.
            blocks.WalkBlocks(center.AddCopy(-radius, -1, -radius), center.AddCopy(radius, 1, radius),
                (block, x, y, z) =>
                {
                    // Air and blocks without a code add nothing.
                    if (block.Code == null || block.Id == 0) return;

                    // Muck is checked first, so it is counted by level and never also by the
                    // droppings code list.
                    if (block.Code.Domain == "livestockwelfare" && block.Code.Path.StartsWith(MuckCode))
                    {
                        // Muck counts per level.
                        muckLevels += DroppingsInBlock(block);
                        return;
                    }

                    if (block is BlockGroundStorage)
                    {
                        // Rot placed in ground storage counts per item.
                        BlockEntityGroundStorage storage = blocks.GetBlockEntity<BlockEntityGroundStorage>(tmpPos.Set(x, y, z));
                        if (storage == null) return;
                        foreach (ItemSlot slot in storage.Inventory)
                            if (IsRot(slot.Itemstack)) rotItems += slot.StackSize;
                        return;
                    }

                    // Matches the full domain-and-path code against the configured wildcards; a
                    // matching block counts its leading digit, or 1.
                    if (WildcardUtil.Match(settings.DroppingBlockCodes, block.Code.ToString()))
                        droppings += DroppingsInBlock(block);
                    
                });

            // Dropped item entities within the radius horizontally and 1.5 vertically add rot by
            // stack size.
            foreach (Entity dropped in entity.World.GetEntitiesAround(entity.Pos.XYZ, radius, 1.5f, (Entity e) => e is EntityItem))
            {
                ItemStack stack = ((EntityItem)dropped).Itemstack;
                if (IsRot(stack)) rotItems += stack.StackSize;
            }

            // A weighted sum left uncapped here; UpdateFilth caps it at 1. For example, 3 muck
            // levels and 2 rot give 3 × DirtPerMuckLevel + 2 × DirtPerRotItem.
            return droppings * settings.DirtPerDropping + muckLevels * settings.DirtPerMuckLevel + rotItems * settings.DirtPerRotItem;
        }

        /// <summary>
        /// True if the stack is the game's rot item.
        /// </summary>
        private static bool IsRot(ItemStack stack)
        {
            AssetLocation code = stack?.Collectible?.Code;
            return code != null && code.Domain == "game" && code.Path == "rot";
        }

        /// <summary>
        /// Droppings in one block: the leading digit of the last code part, otherwise one.
        /// </summary>
        private static int DroppingsInBlock(Block block)
        {
            string lastCodePart = block.LastCodePart();
            // Only the first character counts: "3" gives 3, "12" gives 1, "0" gives 0, and a
            // non-digit part gives 1.
            return lastCodePart.Length > 0 && Char.IsDigit(lastCodePart[0]) ? lastCodePart[0] - '0' : 1;
        }

        /// <summary>
        /// Other adult animals in range beyond <c>CrowdingFreeAnimals</c>.
        /// </summary>
        private int ExtraAnimalsNearby(HygieneSettings settings)
        {
            if (settings.CrowdingRadius <= 0) return 0;

            // Counts living non-baby animals of any species that carry this behavior, within 2
            // blocks vertically; 5 found with 3 free gives 2, and fewer than free gives 0.
            return Math.Max(0, entity.World.GetEntitiesAround(entity.Pos.XYZ, settings.CrowdingRadius, 2f, (Entity e) =>
                e != entity && e.Alive
                && e.GetBehavior<EntityBehaviorLivestockHygiene>() is { IsBaby: false }).Length - settings.CrowdingFreeAnimals);
        }

        /// <summary>
        /// Places or raises muck next to a kept animal, at a chance that grows with crowding.
        /// </summary>
        private void TryDepositMuck(HygieneSettings settings, double hours, int extraAnimals)
        {
            if (settings.MuckChancePerDay <= 0) return;
            if (!LivestockUtil.IsKept(entity)) return; // muck only near kept animals

            // The chance grows linearly with crowding: 0.5 per day with 2 extra animals and a 0.25
            // bonus gives 0.5 × 1.5 = 0.75.
            double chancePerDay = settings.MuckChancePerDay * (1 + extraAnimals * settings.MuckCrowdingBonus);
            if (!Roll(chancePerDay, hours)) return;

            IBlockAccessor blocks = entity.World.BlockAccessor;
            IWorldAccessor world = entity.World;
            Random rand = world.Rand;
            BlockPos start = entity.Pos.AsBlockPos;

            // Tries a few random cells around the entity.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // Offsets run from −1 to 1 on each horizontal axis, at the entity's own height.
                BlockPos pos = start.AddCopy(rand.Next(3) - 1, 0, rand.Next(3) - 1);

                // A cell takes muck if it holds muck below the top level, or if it is air or
                // replaceable plant cover with solid ground beneath.
                Block present = blocks.GetBlock(pos);
                int droppings = 0;
                if (present.Code?.Domain == "livestockwelfare" && present.Code.Path.StartsWith(MuckCode))
                {
                    droppings = DroppingsInBlock(present);
                    // Full muck is skipped and another cell is tried.
                    if (droppings >= MaxMuckLevel) continue; // already at the top level
                }
                else if (present.Id != 0 && (present.BlockMaterial != EnumBlockMaterial.Plant || present.Replaceable < 5000 || present.EntityClass != null))
                    continue;
                else if (!blocks.GetBlock(pos.DownCopy()).SideSolid[BlockFacing.UP.Index]) continue;

                // Raises muck by one level; a fresh cell gets level 1, because droppings stays 0
                // for air or plants.
                Block muck = world.GetBlock(new AssetLocation("livestockwelfare", MuckCode + "-" + (droppings + 1)));
                // If the muck block is not registered, the whole deposit is abandoned for this
                // step.
                if (muck == null) return;

                blocks.SetBlock(muck.Id, pos);
                return;
            }
        }

        /// <summary>
        /// The chance of falling sick grows with the square of filth and of weather stress;
        /// old animals are more at risk.
        /// </summary>

        private void TryFallSick(HygieneSettings settings, double hours)
        {
            // An immune animal does not roll at all.
            if (IsImmune) return;

            double filth = Filth;
            double weather = WeatherStress * (livestockwelfareModSystem.Config?.Weather.SicknessWeight ?? 0);
            // Filth 0.5 without weather stress gives 0.25 × SicknessChancePerDay; weather stress
            // adds its own weighted square, and a missing weather config weights it to zero.
            double chancePerDay = settings.SicknessChancePerDay * (filth * filth + weather * weather);
            if (entity.GetBehavior<EntityBehaviorLivestockAge>() is { IsOld: true })
                chancePerDay *= settings.OldAgeSicknessMultiplier;

            if (Roll(chancePerDay, hours))
                FallSick();
        }

        /// <summary>
        /// A sick animal may recover, less likely when filthy or stressed, and is then immune for
        /// <c>ImmunityDays</c>. Otherwise it cannot breed, spreads the disease and, if kept,
        /// takes damage until it collapses.
        /// </summary>
        private void UpdateSick(HygieneSettings settings, double hours)
        {
            // Recovery falls with filth and stress: filth 0.5 and stress 0.2 give
            // RecoveryChancePerDay × 0.4, and filth 1 stops recovery entirely.
            if (Roll(settings.RecoveryChancePerDay * (1 - Filth) * (1 - WeatherStress), hours))
            {
                Recover(settings.ImmunityDays);
                return;
            }

            // Breeding is blocked again on every step the animal stays sick.
            LivestockUtil.BlockBreeding(entity);
            SpreadDisease(settings, hours);

            if (entity.GetBehavior<EntityBehaviorHealth>() is not { } health) return;
            // Unkept sick animals and animals without a health behavior take no damage and never
            // collapse.
            if (!LivestockUtil.IsKept(entity)) return;

            // Per-day damage is scaled by hours over 24, so a 6-hour step deals a quarter of
            // SickDamagePerDay.
            LivestockUtil.Harm(entity, health, settings.SickDamagePerDay * hours / MaxCatchUpHours,
                LivestockUtil.DiseaseDeathCause, $"disease (filth {Filth:0.00})");
            // Collapse happens once health drops to the configured fraction of max health, and
            // only if the hit did not kill.
            if (entity.Alive && !IsCollapsed && health.Health <= health.MaxHealth * settings.CollapseHealthFraction)
            {
                entity.WatchedAttributes.SetBool(CollapsedAttr, true);
                LieDown();
            }
        }

        /// <summary>
        /// Living animals of the same species in range may catch the disease.
        /// </summary>
        private void SpreadDisease(HygieneSettings settings, double hours)
        {
            if (settings.ContagionRadius <= 0 || settings.ContagionChancePerDay <= 0) return;

            Entity[] nearby = entity.World.GetEntitiesAround(entity.Pos.XYZ, settings.ContagionRadius, 2f,
                (Entity e) => e != entity && e.Alive);
            foreach (Entity target in nearby)
            {
                EntityBehaviorLivestockHygiene behavior = target.GetBehavior<EntityBehaviorLivestockHygiene>();
                // Only animals with this behavior and exactly the same species string can catch
                // it, babies included.
                if (behavior == null || behavior.species != species) continue;
                // Each neighbour rolls on its own, so several can be infected in one step.
                if (Roll(settings.ContagionChancePerDay, hours)) behavior.Infect();
            }
        }

        /// <summary>
        /// True with the given chance per day, scaled to the given span of hours.
        /// </summary>
        private bool Roll(double chancePerDay, double hours) =>
            LivestockUtil.Roll(entity, chancePerDay, hours);

        /// <summary>Makes the animal sick unless the feature is off, it is already sick or it is immune.</summary>
        public void Infect()
        {
            // Also refuses when the target's feature is off, for example a baby without baby
            // settings.
            if (Settings == null || IsSick || IsImmune) return;
            FallSick();
        }

        /// <summary>
        /// A sick animal now and then rests for a while in the rest pose: lying down is the
        /// collapse.
        /// </summary>
        private void UpdateListless()
        {
            if (!IsSick || !entity.Alive || IsCollapsed || IsHeldStill) return;

            if (entity.World.Rand.NextDouble() < SickRestChance)
                HoldStill(SickRestMinSeconds + (float)entity.World.Rand.NextDouble() * (SickRestMaxSeconds - SickRestMinSeconds), RestAnimation);
        }

        private void FallSick()
        {
            entity.WatchedAttributes.SetBool(SickAttr, true);
            // Uses the same "sick" key that Recover clears and OnEntityLoaded restores.
            LivestockUtil.SetRegenBlocked(entity, "sick", true);
            LivestockUtil.BlockBreeding(entity);
        }

        /// <param name="immunityDays">Days of immunity to reinfection.</param>
        private void Recover(double immunityDays)
        {
            entity.WatchedAttributes.SetBool(SickAttr, false);
            // Immunity lasts until now plus the given days; since IsImmune compares strictly,
            // Recover(0) leaves no immunity.
            entity.WatchedAttributes.SetDouble(ImmuneUntilAttr, entity.World.Calendar.TotalDays + immunityDays);
            LivestockUtil.SetRegenBlocked(entity, "sick", false);

            // Recovery is what ends a collapse.
            if (IsCollapsed) StandUp();
        }


        /// <summary>
        /// When enabled in the config, a player's hit with a shovel does no damage but shoves
        /// the animal away from the player.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            HygieneSettings settings = Settings;
            // Healing passes through unchanged.
            if (settings is not { ShovelsHarmless: true } ||
                damageSource.Type == EnumDamageType.Heal) return;

            // Only hits whose cause is a player with a shovel in the right hand are turned into a
            // shove.
            if (damageSource.GetCauseEntity() is not EntityPlayer hitByPlayer) return;
            if (hitByPlayer.RightHandItemSlot?.Itemstack?.Collectible?.Tool != EnumTool.Shovel) return;

            damage = 0;
            damageSource.KnockbackStrength = 0; // the shove replaces the knockback

            // The shove points horizontally from the player toward the animal.
            Vec3d away = entity.Pos.XYZ.Sub(hitByPlayer.Pos.XYZ);
            away.Y = 0;
            if (away.Length() < 0.01) return; // exactly above/below
            away.Normalize();
            // Adds 0.25 per unit of horizontal direction and a small lift of 0.08 to the current
            // motion.
            entity.Pos.Motion.Add(away.X * ShovePower, 0.08, away.Z * ShovePower);
        }

        /// <summary>
        /// Lowers the filth by the given amount. False if the animal is already clean.
        /// </summary>
        public bool Groom(double amount)
        {
            float filth = Filth;
            // Already clean returns false and writes nothing.
            if (filth <= 0) return false;

            // Filth never goes below zero, so grooming 0.5 at filth 0.3 leaves 0.
            entity.WatchedAttributes.SetFloat(FilthAttr, (float)Math.Max(0, filth - amount));
            return true;
        }

        /// <summary>
        /// True while the animal is held still; no AI task runs meanwhile.
        /// </summary>
        public bool IsHeldStill => holdStillUntilMs > entity.World.ElapsedMilliseconds;

        /// <summary>Holds the animal still for the given seconds, replacing the end of any
        /// running hold.</summary>
        /// <param name="animation">Animation to play while held;
        /// <c>null</c> for the collapse animation.</param>
        public void HoldStill(float seconds, string animation = null)
        {
            animation ??= collapseAnimation;

            // A repeated hold with the same animation keeps the running pose.
            bool keepPose = IsHeldStill && holdStillAnimation == animation;

            // The new end time replaces the old one, so a shorter hold can also cut a longer one
            // short.
            holdStillUntilMs = entity.World.ElapsedMilliseconds + (long)(seconds * 1000f);
            if (keepPose) return;

            // The previous hold's animation is stopped before the new one replaces it.
            if (holdStillAnimation != null) entity.AnimManager.StopAnimation(holdStillAnimation);
            holdStillAnimation = animation;

            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager.StopTasks();
            (entity as EntityAgent)?.Controls.StopAllMovement();

            // While collapsed the collapse pose stays, and the hold animation is only remembered.
            if (!IsCollapsed) StartAnimation(animation);
        }

        /// <summary>
        /// Starts an animation by code; if the entity has no metadata for it, builds metadata
        /// from the code.
        /// </summary>
        private void StartAnimation(string code)
        {
            // When starting by code fails, metadata is built with both Code and Animation set to
            // the code.
            if (entity.AnimManager.StartAnimation(code)) return;

            entity.AnimManager.StartAnimation(new AnimationMetaData { Code = code, Animation = code }.Init());
        }

        /// <summary>Gives the animal back its freedom at once.</summary>
        public void StopHoldingStill()
        {
            holdStillUntilMs = 0;

            if (holdStillAnimation == null) return;
            // A collapsed animal keeps its collapse pose; only the record of the hold is cleared.
            if (!IsCollapsed)
            {
                entity.AnimManager.StopAnimation(holdStillAnimation);
                entity.AnimManager.StartAnimation("idle");
            }
            holdStillAnimation = null;
        }

        /// <summary>
        /// Stops tasks, movement and emotion states and plays the collapse animation.
        /// Safe to call repeatedly.
        /// </summary>
        private void LieDown()
        {
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager.StopTasks();
            (entity as EntityAgent)?.Controls.StopAllMovement();
            entity.GetBehavior<EntityBehaviorEmotionStates>()?.ClearStates();
            // Starting only when inactive lets the five-second step call this without restarting
            // the pose.
            if (!entity.AnimManager.IsAnimationActive(collapseAnimation))
                entity.AnimManager.StartAnimation(collapseAnimation);
        }

        private void StandUp()
        {
            // The flag is cleared first, because OnStartAnimation would otherwise block the idle
            // animation.
            entity.WatchedAttributes.SetBool(CollapsedAttr, false);
            entity.AnimManager.StopAnimation(collapseAnimation);
            entity.AnimManager.StartAnimation("idle");
        }

        /// <summary>
        /// Condition text: sickness, collapse and filth. A kept clean baby shows no filth.
        /// </summary>
        public string StatusText(string langCode = null)
        {
            StringBuilder sb = new StringBuilder();
            // Every status part is followed by ", ", which is trimmed only in the kept-clean
            // branch.
            if (IsSick) sb.Append(LivestockUtil.Translate(langCode, "livestockwelfare:sick")).Append(", ");
            if (IsCollapsed) sb.Append(LivestockUtil.Translate(langCode, "livestockwelfare:collapsed")).Append(", ");

            if (KeptClean)
            {
                // Drop the trailing separator.
                return sb.Length == 0 ? "" : sb.ToString(0, sb.Length - 2);
            }

            float filth = Filth;
            // Filth is shown as a rounded percentage: 0.456 shows 46.
            sb.Append(LivestockUtil.Translate(langCode, "livestockwelfare:filth-percent", (int)Math.Round(filth * 100)));
            // At 0.66 or more it adds the high warning, from 0.33 the medium one, and below that
            // no warning.
            string warningCode = filth >= FliesFromFilth ? "livestockwelfare:filth-high"
                : filth >= 0.33f ? "livestockwelfare:filth-medium" : null;
            if (warningCode != null)
                sb.Append(" (").Append(LivestockUtil.Translate(langCode, warningCode)).Append(')');

            return sb.ToString();
        }

        public override void GetInfoText(StringBuilder infotext)
        {
            // Dead animals show no hygiene text.
            if (!entity.Alive) return;

            string status = StatusText();
            if (!string.IsNullOrEmpty(status)) infotext.AppendLine(status);
        }
    }
}
