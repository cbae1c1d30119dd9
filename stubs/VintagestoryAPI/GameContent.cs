// Stands in for the game's own content code (Vintagestory.GameContent): health, task AI with its
// manager and walking, the seek-food task, emotion states, diets, liquid containers, barrels,
// troughs, ground storage, rooms and schematics.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// Health in the watched tree "health" (currenthealth, maxhealth); damage lowers it, death at 0,
    /// and it regenerates per game hour times the watched float "regenSpeed" (1 when absent).
    public class EntityBehaviorHealth : EntityBehavior
    {
        float regenPerHour;
        double lastRegenHours = double.NaN;

        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";

        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");

        public float Health
        {
            get => Tree.GetFloat("currenthealth");
            set { Tree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
        }

        public float MaxHealth
        {
            get => Tree.GetFloat("maxhealth");
            set { Tree.SetFloat("maxhealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            regenPerHour = attributes["regenPerHour"].AsFloat(0.5f);
            if (!Tree.HasAttribute("maxhealth")) MaxHealth = attributes["maxhealth"].AsFloat(20);
            if (!Tree.HasAttribute("currenthealth")) Health = attributes["currenthealth"].AsFloat(MaxHealth);
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (!entity.Alive || damage <= 0) return;
            if (damageSource.Type == EnumDamageType.Heal)
            {
                Health = Math.Min(MaxHealth, Health + damage);
                return;
            }
            Health = Math.Max(0, Health - damage);
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, damageSource);
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            double now = entity.World.Calendar.TotalHours;
            if (double.IsNaN(lastRegenHours)) lastRegenHours = now;
            double hours = now - lastRegenHours;
            if (hours <= 0) return;
            lastRegenHours = now;
            float speed = entity.WatchedAttributes.HasAttribute("regenSpeed") ? entity.WatchedAttributes.GetFloat("regenSpeed") : 1;
            if (speed > 0 && Health < MaxHealth) Health = (float)Math.Min(MaxHealth, Health + regenPerHour * hours * speed);
        }
    }

    /// Breeding: the tree "multiply" holds the cooldown (totalDaysCooldownUntil) and pregnancy. Past
    /// the cooldown, with a mate of the required code nearby, the female becomes pregnant and gives
    /// birth after the pregnancy days to young of generation + 1, born from reproduction.
    public class EntityBehaviorMultiply : EntityBehavior
    {
        JsonObject config;
        float accum;

        public EntityBehaviorMultiply(Entity entity) : base(entity) { }
        public override string PropertyName() => "multiply";

        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("multiply");

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            config = attributes;
            if (entity.World.Side == EnumAppSide.Server && !Tree.HasAttribute("totalDaysCooldownUntil"))
                Tree.SetDouble("totalDaysCooldownUntil", entity.World.Calendar.TotalDays + CooldownDays());
        }

        double CooldownDays()
        {
            double min = config["multiplyCooldownDaysMin"].AsDouble(6), max = config["multiplyCooldownDaysMax"].AsDouble(min);
            return min + entity.World.Rand.NextDouble() * (max - min);
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive || (accum += deltaTime) < 3) return;
            accum = 0;
            string[] offspring = config["spawnEntityCodes"].AsObject<string[]>();
            if (offspring == null || offspring.Length == 0) return;
            double now = entity.World.Calendar.TotalDays;
            ITreeAttribute tree = Tree;
            if (!tree.GetBool("isPregnant"))
            {
                // Once the cooldown has passed, only a nearby mate is needed to start a pregnancy
                // in this stub. The game's multiply behavior also requires the animal to have
                // eaten enough food portions first.
                if (now < tree.GetDouble("totalDaysCooldownUntil")) return;
                var mate = new AssetLocation(entity.Code.Domain, config["requiresNearbyEntityCode"].AsString(""));
                float range = config["requiresNearbyEntityRange"].AsFloat(5);
                if (entity.World.GetNearestEntity(entity.Pos.XYZ, range, range, e => e.Alive && mate.Equals(e.Code)) == null) return;
                tree.SetBool("isPregnant", true);
                tree.SetDouble("totalDaysPregnancyStart", now);
            }
            else if (now - tree.GetDouble("totalDaysPregnancyStart") >= config["pregnancyDays"].AsDouble(3))
            {
                tree.SetBool("isPregnant", false);
                tree.SetDouble("totalDaysCooldownUntil", now + CooldownDays());
                var type = entity.World.GetEntityType(new AssetLocation(entity.Code.Domain, offspring[entity.World.Rand.Next(offspring.Length)]));
                Entity young = entity.World.ClassRegistry.CreateEntity(type);
                young.Pos.SetFrom(entity.Pos);
                young.Attributes.SetString("origin", "reproduction");
                young.WatchedAttributes.SetInt("generation", entity.WatchedAttributes.GetInt("generation") + 1);
                entity.World.SpawnEntity(young);
            }
            entity.WatchedAttributes.MarkPathDirty("multiply");
        }
    }

    /// Growing up: the tree "grow" holds timeSpawned in hours. After hoursToGrow the young one
    /// expires and its adult spawns in its place, marked wasFedToAdulthood, with birthTotalDays.
    public class EntityBehaviorGrow : EntityBehavior
    {
        JsonObject config;
        float accum;

        public EntityBehaviorGrow(Entity entity) : base(entity) { }
        public override string PropertyName() => "grow";

        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("grow");

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            config = attributes;
            if (entity.World.Side == EnumAppSide.Server && !Tree.HasAttribute("timeSpawned"))
                Tree.SetDouble("timeSpawned", entity.World.Calendar.TotalHours);
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive || (accum += deltaTime) < 3) return;
            accum = 0;
            if (entity.World.Calendar.TotalHours < Tree.GetDouble("timeSpawned") + config["hoursToGrow"].AsDouble(96)) return;

            string[] codes = config["adultEntityCodes"].AsObject<string[]>() ?? new[] { config["adultEntityCode"].AsString() };
            var type = entity.World.GetEntityType(new AssetLocation(entity.Code.Domain, codes[entity.World.Rand.Next(codes.Length)]));
            if (type == null) return;
            Entity adult = entity.World.ClassRegistry.CreateEntity(type);
            adult.Pos.SetFrom(entity.Pos);
            adult.Attributes.SetBool("wasFedToAdulthood", true);
            adult.Attributes.SetString("origin", entity.Attributes.GetString("origin"));
            adult.WatchedAttributes.SetDouble("birthTotalDays", entity.World.Calendar.TotalDays);
            adult.WatchedAttributes.SetInt("generation", entity.WatchedAttributes.GetInt("generation"));
            entity.Die(EnumDespawnReason.Expire);
            entity.World.SpawnEntity(adult);
        }
    }

    /// Named states that last a while, such as fleeing after a hit.
    public class EntityBehaviorEmotionStates : EntityBehavior
    {
        readonly Dictionary<string, float> states = new();

        public EntityBehaviorEmotionStates(Entity entity) : base(entity) { }
        public override string PropertyName() => "emotionstates";

        /// <summary>
        /// The caller sets the duration in this stub, and any code is accepted. Triggering a code
        /// again just replaces its remaining seconds. In the game, an emotion state's duration,
        /// trigger chance and other rules come from the states configured for the behavior, not
        /// from the caller.
        /// </summary>
        public void TryTriggerState(string code, float seconds) => states[code] = seconds;
        public bool IsInEmotionState(string code) => states.ContainsKey(code);
        public void ClearStates() => states.Clear();

        public override void OnGameTick(float deltaTime)
        {
            foreach (string code in states.Keys.ToArray())
                if ((states[code] -= deltaTime) <= 0) states.Remove(code);
        }
    }

    public class CreatureDiet
    {
        public EnumFoodCategory[] FoodCategories = Array.Empty<EnumFoodCategory>();

        /// True for food whose category is in the diet.
        public bool Matches(ItemStack stack, bool checkCategory = true)
        {
            FoodNutritionProperties nutrition = stack?.Collectible?.NutritionProps;
            return nutrition != null && (!checkCategory || FoodCategories.Contains(nutrition.FoodCategory));
        }
    }

    public static class AiTaskRegistry
    {
        public static readonly Dictionary<string, Type> TaskTypes = new();

        public static void Register<T>(string code) where T : IAiTask => TaskTypes[code] = typeof(T);
    }

    public interface IAiTask
    {
        float Priority { get; set; }
        float PriorityForCancel { get; }
        bool ShouldExecute();
        void StartExecute();
        bool CanContinueExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
        void AfterInitialize();
    }

    /// Runs one task at a time: the highest-priority task that may and wants to run starts,
    /// replacing a running one whose PriorityForCancel is lower.
    public class AiTaskManager
    {
        readonly Entity entity;
        public readonly List<IAiTask> AllTasks = new();
        public IAiTask ActiveTask { get; private set; }

        /// Asked before a task starts; every handler must agree.
        public event Func<IAiTask, bool> OnShouldExecuteTask;

        public AiTaskManager(Entity entity) { this.entity = entity; }

        public void AddTask(IAiTask task) => AllTasks.Add(task);

        public void StopTasks()
        {
            if (ActiveTask == null) return;
            IAiTask stopped = ActiveTask;
            ActiveTask = null;
            stopped.FinishExecute(true);
        }

        bool ShouldExecuteTask(IAiTask task)
        {
            if (OnShouldExecuteTask == null) return true;
            foreach (Func<IAiTask, bool> handler in OnShouldExecuteTask.GetInvocationList())
                if (!handler(task)) return false;
            return true;
        }

        public void OnGameTick(float dt)
        {
            foreach (IAiTask task in AllTasks.OrderByDescending(t => t.Priority).ToArray())
            {
                if (task == ActiveTask) break;
                if (ActiveTask != null && task.Priority <= ActiveTask.PriorityForCancel) break;
                if (!ShouldExecuteTask(task) || !task.ShouldExecute()) continue;
                StopTasks();
                ActiveTask = task;
                task.StartExecute();
                break;
            }

            if (ActiveTask == null || !ActiveTask.CanContinueExecute()) return;
            IAiTask running = ActiveTask;
            if (!running.ContinueExecute(dt) && ActiveTask == running)
            {
                ActiveTask = null;
                running.FinishExecute(false);
            }
        }
    }

    /// Walks the entity in a straight line at the move speed, one block up or down at most.
    public class PathTraverser
    {
        readonly EntityAgent entity;
        Vec3d target;
        float speed, targetDistance;
        Action onGoalReached, onStuck;
        bool pending;

        public bool Active { get; set; }
        /// False while an asynchronous path search is still open.
        public bool Ready { get; private set; } = true;

        public PathTraverser(EntityAgent entity) { this.entity = entity; }

        public bool NavigateTo(Vec3d target, float movingSpeed, float targetDistance, Action onGoalReached, Action onStuck)
        {
            this.target = target; speed = movingSpeed; this.targetDistance = targetDistance;
            this.onGoalReached = onGoalReached; this.onStuck = onStuck;
            // The straight-line check stands in for path search in this stub: a target behind a
            // wall or any drop of more than one block fails at once, unlike the game's traverser,
            // which searches a path around obstacles.
            Active = CanWalkTo(target);
            return Active;
        }

        public void NavigateTo_Async(Vec3d target, float movingSpeed, float targetDistance, Action onGoalReached, Action onStuck)
        {
            this.target = target; speed = movingSpeed; this.targetDistance = targetDistance;
            this.onGoalReached = onGoalReached; this.onStuck = onStuck;
            pending = true;
            Ready = false;
            Active = false;
        }

        public void Stop()
        {
            Active = false;
            pending = false;
            Ready = true;
            entity.Controls.WalkVector.Set(0, 0, 0);
        }

        public void OnGameTick(float dt)
        {
            if (pending)
            {
                pending = false;
                Ready = true;
                if (CanWalkTo(target)) Active = true;
                else { onStuck?.Invoke(); return; }
            }
            if (!Active) return;

            EntityPos pos = entity.Pos;
            if (pos.HorDistanceTo(target) <= targetDistance)
            {
                Active = false;
                entity.Controls.WalkVector.Set(0, 0, 0);
                onGoalReached?.Invoke();
                return;
            }

            double dx = target.X - pos.X, dz = target.Z - pos.Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            double step = Math.Min(length - targetDistance * 0.5, speed * 60 * dt);
            double nx = pos.X + dx / length * step, nz = pos.Z + dz / length * step;
            int? y = StandingY(nx, pos.Y, nz);
            if (y == null)
            {
                Active = false;
                entity.Controls.WalkVector.Set(0, 0, 0);
                onStuck?.Invoke();
                return;
            }
            entity.Controls.WalkVector.Set(dx / length * speed, 0, dz / length * speed);
            // The stub moves the entity itself by writing its position every tick. In the game a
            // path traverser only sets the walk controls, and the physics behavior moves the
            // entity, with collision.
            pos.SetPos(nx, y.Value, nz);
        }

        /// Whether the straight line to the target can be walked, block by block.
        bool CanWalkTo(Vec3d goal)
        {
            double x = entity.Pos.X, y = entity.Pos.Y, z = entity.Pos.Z;
            double dx = goal.X - x, dz = goal.Z - z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            for (double done = 0.25; done < length - targetDistance; done += 0.25)
            {
                int? next = StandingY(x + dx / length * done, y, z + dz / length * done);
                if (next == null) return false;
                y = next.Value;
            }
            return true;
        }

        /// The feet height at which the entity can stand at x, z coming from y: the same level,
        /// one up or one down; null where it cannot.
        int? StandingY(double x, double y, double z)
        {
            IBlockAccessor blocks = entity.World.BlockAccessor;
            int bx = (int)Math.Floor(x), bz = (int)Math.Floor(z), by = (int)Math.Floor(y);
            foreach (int dy in new[] { 0, 1, -1 })
            {
                var feet = new BlockPos(bx, by + dy, bz);
                if (IsSolid(blocks.GetBlock(feet)) || IsSolid(blocks.GetBlock(feet.UpCopy()))) continue;
                if (!IsSolid(blocks.GetBlock(feet.DownCopy()))) continue;
                if (dy == 1 && IsSolid(blocks.GetBlock(new BlockPos((int)Math.Floor(entity.Pos.X), by + 2, (int)Math.Floor(entity.Pos.Z))))) continue;
                return by + dy;
            }
            return null;
        }

        static bool IsSolid(Block block) => block.CollisionBoxes is { Length: > 0 };
    }

    /// Creates the entity's AI tasks from its "aitasks" list and ticks them on the server.
    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager;
        public PathTraverser PathTraverser;

        public EntityBehaviorTaskAI(Entity entity) : base(entity) { }
        public override string PropertyName() => "taskai";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            TaskManager = new AiTaskManager(entity);
            PathTraverser = new PathTraverser((EntityAgent)entity);
            foreach (JsonObject taskConfig in attributes["aitasks"].AsArray() ?? Array.Empty<JsonObject>())
            {
                string code = taskConfig["code"].AsString();
                if (!AiTaskRegistry.TaskTypes.TryGetValue(code, out Type type))
                {
                    entity.World.Logger.Error("Task with code {0} for entity {1} does not exist. Ignoring.", code, entity.Code);
                    continue;
                }
                TaskManager.AddTask((IAiTask)Activator.CreateInstance(type, (EntityAgent)entity, taskConfig, attributes));
            }
        }

        public override void AfterInitialized(bool onFirstSpawn)
        {
            foreach (IAiTask task in TaskManager.AllTasks.ToArray()) task.AfterInitialize();
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            PathTraverser.OnGameTick(deltaTime);
            TaskManager.OnGameTick(deltaTime);
        }
    }

    /// Walks to a trough holding food the entity's diet takes, eats one item there and raises the
    /// entity's "hunger" saturation.
    public class AiTaskSeekFoodAndEat : AiTaskBase
    {
        readonly float moveSpeed, seekingRange, eatSeconds;
        BlockEntityTrough target;
        float eatenFor;
        bool arrived;

        public AiTaskSeekFoodAndEat(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig["movespeed"].AsFloat(0.006f);
            seekingRange = taskConfig["seekingRange"].AsFloat(12);
            eatSeconds = taskConfig["eatTime"].AsFloat(1.5f);
        }

        CreatureDiet Diet => entity.Properties.Attributes?["creatureDiet"].AsObject<CreatureDiet>();

        public override bool ShouldExecute()
        {
            if (IsOnCooldown() || !PreconditionsSatisfied()) return false;
            target = null;
            double best = double.MaxValue;
            CreatureDiet diet = Diet;
            BlockPos here = entity.Pos.AsBlockPos;
            int range = (int)seekingRange;
            // The stub finds food only in troughs, by scanning every block within range (height
            // ±2). The game's seek-food task looks up food sources in its points-of-interest
            // registry, which also covers sources other than troughs.
            world.BlockAccessor.WalkBlocks(here.AddCopy(-range, -2, -range), here.AddCopy(range, 2, range), (block, x, y, z) =>
            {
                if (block.EntityClass == null) return;
                if (world.BlockAccessor.GetBlockEntity(new BlockPos(x, y, z)) is not BlockEntityTrough trough) return;
                if (trough.Inventory[0].Empty || diet?.Matches(trough.Inventory[0].Itemstack) == false) return;
                double distance = entity.Pos.SquareDistanceTo(x + 0.5, y, z + 0.5);
                if (distance < best) { best = distance; target = trough; }
            });
            return target != null;
        }

        public override void StartExecute()
        {
            base.StartExecute();
            arrived = false;
            eatenFor = 0;
            pathTraverser.NavigateTo_Async(target.Pos.ToVec3d().Add(0.5, 0, 0.5), moveSpeed, 1.2f, () => arrived = true, () => target = null);
        }

        public override bool ContinueExecute(float dt)
        {
            if (target == null || target.Inventory[0].Empty) return false;
            if (!arrived) return pathTraverser.Active;
            if (eatenFor == 0) entity.AnimManager.StartAnimation("eat");
            eatenFor += dt;
            if (eatenFor < eatSeconds) return true;

            // Taking one item straight from the trough slot is the stub's way of eating. In the
            // game the task asks the food source to consume a portion through its
            // animal-food-source interface.
            ItemStack eaten = target.Inventory[0].TakeOut(1);
            target.Inventory[0].MarkDirty();
            target.MarkDirty(true);
            ITreeAttribute hunger = entity.WatchedAttributes.GetOrAddTreeAttribute("hunger");
            hunger.SetFloat("saturation", hunger.GetFloat("saturation") + (eaten.Collectible.NutritionProps?.Satiety ?? 0));
            entity.WatchedAttributes.MarkPathDirty("hunger");
            return false;
        }

        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            pathTraverser.Stop();
            entity.AnimManager.StopAnimation("eat");
        }
    }

    /// A block that holds liquid in its stack's attributes ("contents"), up to its capacity in litres.
    public class BlockLiquidContainerBase : Block
    {
        protected ICoreAPI api;

        public float CapacityLitres => Attributes?["capacityLitres"].AsFloat(10) ?? 10;

        public override void OnLoaded(ICoreAPI api) => this.api = api;

        public static WaterTightContainableProps GetContainableProps(ItemStack stack) =>
            stack?.Collectible?.Attributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>();

        public ItemStack GetContent(ItemStack containerStack)
        {
            if (containerStack.Attributes.GetTreeAttribute("contents")?.GetTreeAttribute("0") is not { } tree) return null;
            ItemStack content = ItemStack.FromTreeAttributes(tree);
            return content.ResolveBlockOrItem(api.World) ? content : null;
        }

        void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null || content.StackSize <= 0) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            var tree = new TreeAttribute();
            content.ToTreeAttributes(tree);
            var contents = new TreeAttribute();
            contents["0"] = tree;
            containerStack.Attributes["contents"] = contents;
        }

        public float GetCurrentLitres(ItemStack containerStack)
        {
            ItemStack content = GetContent(containerStack);
            return content == null ? 0 : content.StackSize / (GetContainableProps(content)?.ItemsPerLitre ?? 1);
        }

        /// Moves up to the desired litres of the liquid in; returns the items moved.
        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            var props = GetContainableProps(liquidStack);
            if (props == null) return 0;
            ItemStack content = GetContent(containerStack);
            if (content != null && !content.Collectible.Code.Equals(liquidStack.Collectible.Code)) return 0;
            float freeLitres = CapacityLitres - GetCurrentLitres(containerStack);
            int moved = (int)Math.Min(Math.Min(desiredLitres, freeLitres) * props.ItemsPerLitre, liquidStack.StackSize);
            if (moved <= 0) return 0;
            content ??= new ItemStack(liquidStack.Collectible, 0);
            content.StackSize += moved;
            SetContent(containerStack, content);
            return moved;
        }

        /// Takes up to the desired litres out; null when empty.
        public ItemStack TryTakeLiquid(ItemStack containerStack, float desiredLitres)
        {
            ItemStack content = GetContent(containerStack);
            if (content == null) return null;
            float perLitre = GetContainableProps(content)?.ItemsPerLitre ?? 1;
            ItemStack taken = content.Clone();
            taken.StackSize = Math.Min(content.StackSize, (int)Math.Round(desiredLitres * perLitre));
            content.StackSize -= taken.StackSize;
            SetContent(containerStack, content);
            return taken;
        }

        /// Performs the action on one container of the slot's stack; a container split off a larger
        /// stack is dropped at the entity.
        public int SplitStackAndPerformAction(Entity byEntity, ItemSlot slot, Func<ItemStack, int> action)
        {
            if (slot.Itemstack == null) return 0;
            if (slot.Itemstack.StackSize == 1) return action(slot.Itemstack);
            ItemStack single = slot.Itemstack.Clone();
            single.StackSize = 1;
            int moved = action(single);
            if (moved <= 0) return 0;
            slot.TakeOut(1);
            byEntity.World.SpawnItemEntity(single, byEntity.Pos.XYZ);
            return moved;
        }
    }

    public class BlockEntityLiquidContainer : BlockEntity
    {
        public InventoryBase Inventory { get; protected set; }
    }

    /// Slot 0 holds an input item, slot 1 the liquid.
    public class BlockEntityBarrel : BlockEntityLiquidContainer
    {
        public bool Sealed;
        public BlockEntityBarrel() { Inventory = new InventoryGeneric(2, "barrel", null); }
    }

    public class BlockEntityTrough : BlockEntity
    {
        public InventoryBase Inventory { get; } = new InventoryGeneric(1, "trough", null);
    }

    public class BlockGroundStorage : Block { }

    public class BlockEntityGroundStorage : BlockEntity
    {
        public InventoryBase Inventory { get; } = new InventoryGeneric(4, "groundstorage", null);
    }

    public class Room
    {
        public int ExitCount;
        public int SkylightCount;
        public int NonSkylightCount;
    }

    /// Rooms found by a bounded flood fill through blocks without collision boxes: a space that
    /// reaches the bound is open, with its edge cells as exits.
    public class RoomRegistry : ModSystem
    {
        const int Bound = 7;
        ICoreAPI api;

        public override void Start(ICoreAPI api) => this.api = api;

        public Room GetRoomForPosition(BlockPos pos)
        {
            IBlockAccessor blocks = api.World.BlockAccessor;
            var room = new Room();
            var seen = new HashSet<BlockPos> { pos.Copy() };
            var open = new Queue<BlockPos>(seen);
            while (open.Count > 0)
            {
                BlockPos cell = open.Dequeue();
                if (Math.Abs(cell.X - pos.X) == Bound || Math.Abs(cell.Y - pos.Y) == Bound || Math.Abs(cell.Z - pos.Z) == Bound)
                {
                    room.ExitCount++;
                    continue;
                }
                if (blocks.GetRainMapHeightAt(cell) <= cell.Y) room.SkylightCount++;
                else room.NonSkylightCount++;
                foreach (BlockFacing facing in BlockFacing.ALLFACES)
                {
                    BlockPos next = cell.AddCopy(facing);
                    // Only collision boxes decide whether a cell is open in this stub, so any
                    // block without one lets the fill pass. The game's room registry judges cells
                    // by whether their sides are solid instead.
                    if (blocks.GetBlock(next).CollisionBoxes is { Length: > 0 } || !seen.Add(next)) continue;
                    open.Enqueue(next);
                }
            }
            if (room.ExitCount == 0) room.SkylightCount = 0;
            return room;
        }
    }

    /// A building read from the game's schematic JSON.
    public class BlockSchematic
    {
        public int SizeX, SizeY, SizeZ;
        public Dictionary<int, AssetLocation> BlockCodes = new();
        public List<uint> Indices = new();
        public List<int> BlockIds = new();

        public static BlockSchematic LoadFromFile(string path, ref string error)
        {
            try
            {
                JObject json = JObject.Parse(File.ReadAllText(path));
                var schematic = new BlockSchematic
                {
                    SizeX = (int)json["sizeX"],
                    SizeY = (int)json["sizeY"],
                    SizeZ = (int)json["sizeZ"],
                    Indices = json["indices"]?.ToObject<List<uint>>() ?? new(),
                    BlockIds = json["blockIds"]?.ToObject<List<int>>() ?? new(),
                };
                foreach (var (id, code) in json["blockCodes"]?.ToObject<Dictionary<int, string>>() ?? new())
                    schematic.BlockCodes[id] = new AssetLocation(code);
                return schematic;
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.GameContent;

    public abstract class AiTaskBase : IAiTask
    {
        protected EntityAgent entity;
        protected IWorldAccessor world;
        protected PathTraverser pathTraverser;
        protected AnimationMetaData animMeta;
        protected double cooldownUntilTotalHours;
        protected readonly JsonObject taskConfig;
        float priority, priorityForCancel;
        readonly double minCooldownHours, maxCooldownHours;

        protected AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            this.taskConfig = taskConfig;
            world = entity.World;
            pathTraverser = entity.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser ?? new PathTraverser(entity);
            priority = taskConfig["priority"].AsFloat();
            priorityForCancel = taskConfig["priorityForCancel"].AsFloat(priority);
            minCooldownHours = taskConfig["mincooldownHours"].AsDouble();
            maxCooldownHours = taskConfig["maxcooldownHours"].AsDouble(minCooldownHours);
            string animation = taskConfig["animation"].AsString();
            if (animation != null)
            {
                animMeta = entity.Properties?.Client?.Animations.FirstOrDefault(a => a.Code == animation)
                    ?? new AnimationMetaData { Code = animation, AnimationSpeed = taskConfig["animationSpeed"].AsFloat(1) }.Init();
            }
        }

        public virtual float Priority { get => priority; set => priority = value; }
        public virtual float PriorityForCancel => priorityForCancel;

        public abstract bool ShouldExecute();
        public abstract bool ContinueExecute(float dt);

        public virtual void StartExecute()
        {
            if (animMeta != null) entity.AnimManager.StartAnimation(animMeta);
        }

        /// False while the task's path search is still open.
        public virtual bool CanContinueExecute() => pathTraverser.Ready;

        public virtual void FinishExecute(bool cancelled)
        {
            cooldownUntilTotalHours = world.Calendar.TotalHours + minCooldownHours + world.Rand.NextDouble() * (maxCooldownHours - minCooldownHours);
            if (animMeta != null) entity.AnimManager.StopAnimation(animMeta.Code);
        }

        public virtual void AfterInitialize() => pathTraverser = entity.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser ?? pathTraverser;

        protected bool IsOnCooldown() => world.Calendar.TotalHours < cooldownUntilTotalHours;

        /// The task's emotion state conditions ("whenInEmotionState", "whenNotInEmotionState") hold.
        protected bool PreconditionsSatisfied()
        {
            var emotions = entity.GetBehavior<EntityBehaviorEmotionStates>();
            string inState = taskConfig["whenInEmotionState"].AsString();
            string notInState = taskConfig["whenNotInEmotionState"].AsString();
            if (inState != null && emotions?.IsInEmotionState(inState) != true) return false;
            return notInState == null || emotions?.IsInEmotionState(notInState) != true;
        }
    }
}
