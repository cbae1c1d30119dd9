// Stands in for the game's server API: class registries by name, events and run phases, timed
// callbacks and tick listeners, chunk loading, mod configs, and the players.
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    /// <summary>
    /// Holds the server state that mods see: name-to-class registries that the asset loader
    /// instantiates from, run-phase handlers and millisecond timers that Tick drives against the
    /// world clock, mod configs kept as JSON under the data folder, and players who join with a
    /// two-slot hand inventory.
    /// </summary>
    public class ClassRegistry
    {
        public readonly Dictionary<string, Type> EntityBehaviors = new();
        public readonly Dictionary<string, Type> CollectibleBehaviors = new();
        public readonly Dictionary<string, Type> BlockBehaviors = new();
        public readonly Dictionary<string, Type> Blocks = new();
        public readonly Dictionary<string, Type> Items = new();
        public readonly Dictionary<string, Type> Entities = new();
        public readonly Dictionary<string, Type> BlockEntities = new();
        readonly ILogger logger;

        public ClassRegistry(ILogger logger) { this.logger = logger; }

        T Create<T>(Dictionary<string, Type> registry, string name, string kind, params object[] args) where T : class
        {
            if (name != null && registry.TryGetValue(name, out Type type)) return (T)Activator.CreateInstance(type, args);
            logger.Error("No {0} class registered under {1}", kind, name);
            return null;
        }

        public EntityBehavior CreateEntityBehavior(Entity entity, string code) => Create<EntityBehavior>(EntityBehaviors, code, "entity behavior", entity);
        public CollectibleBehavior CreateCollectibleBehavior(CollectibleObject collectible, string name) => Create<CollectibleBehavior>(CollectibleBehaviors, name, "collectible behavior", collectible);
        public BlockBehavior CreateBlockBehavior(Block block, string name) => Create<BlockBehavior>(BlockBehaviors, name, "block behavior", block);
        public Block CreateBlock(string name) => Create<Block>(Blocks, name ?? "Block", "block");
        public Item CreateItem(string name) => Create<Item>(Items, name ?? "Item", "item");
        public Entity CreateEntity(string name) => Create<Entity>(Entities, name ?? "EntityAgent", "entity");
        public BlockEntity CreateBlockEntity(string name) => Create<BlockEntity>(BlockEntities, name, "block entity");
    }

    public class ServerEventAPI : IServerEventAPI
    {
        readonly ServerAPI api;
        readonly Dictionary<EnumServerRunPhase, List<Action>> phases = new();
        readonly List<(long Id, long DueMs, int IntervalMs, long LastMs, Action<float> Handler)> timers = new();
        readonly Queue<Action> mainThreadTasks = new();
        long nextTimerId = 1;

        public ServerEventAPI(ServerAPI api) { this.api = api; }

        public event Action<Entity> OnEntitySpawn;
        public void TriggerEntitySpawn(Entity entity) => OnEntitySpawn?.Invoke(entity);

        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
        {
            if (!phases.TryGetValue(runPhase, out var list)) phases[runPhase] = list = new();
            list.Add(handler);
        }

        public void EnterPhase(EnumServerRunPhase runPhase)
        {
            foreach (Action handler in phases.GetValueOrDefault(runPhase)?.ToArray() ?? Array.Empty<Action>()) handler();
        }

        long Add(long dueMs, int intervalMs, Action<float> handler)
        {
            long now = api.ServerWorld.ElapsedMilliseconds;
            timers.Add((nextTimerId, dueMs, intervalMs, now, handler));
            return nextTimerId++;
        }

        public long RegisterCallback(Action<float> onDelayed, int millisecondDelay) =>
            Add(api.ServerWorld.ElapsedMilliseconds + millisecondDelay, 0, onDelayed);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) =>
            Add(api.ServerWorld.ElapsedMilliseconds + millisecondInterval, millisecondInterval, onGameTick);

        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        /// Runs the callbacks and listeners that are due, then the queued main thread tasks.
        public void Tick()
        {
            long now = api.ServerWorld.ElapsedMilliseconds;
            for (int i = 0; i < timers.Count; i++)
            {
                var timer = timers[i];
                if (timer.DueMs > now) continue;
                float dt = (now - timer.LastMs) / 1000f;
                if (timer.IntervalMs > 0) timers[i] = timer with { DueMs = now + timer.IntervalMs, LastMs = now };
                else timers.RemoveAt(i--);
                timer.Handler(dt);
            }
            while (mainThreadTasks.Count > 0) mainThreadTasks.Dequeue()();
        }
    }

    /// A player of either side: name, entity, game mode and what it aims at.
    public class Player : IPlayer
    {
        /// <summary>
        /// PlayerUID is set to the name in this stub, while the game gives each player a separate
        /// unique identifier.
        /// </summary>
        public Player(string name) { PlayerName = name; PlayerUID = name; }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; set; }
        public IWorldPlayerData WorldData { get; } = new PlayerData();
        public EntitySelection CurrentEntitySelection { get; set; }

        class PlayerData : IWorldPlayerData
        {
            public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        }
    }

    public class ClientPlayer : Player, Vintagestory.API.Client.IClientPlayer
    {
        public ClientPlayer(string name) : base(name) { }
    }

    public class ServerPlayer : Player, IServerPlayer
    {
        public readonly List<string> Chat = new();
        readonly ServerAPI api;

        public ServerPlayer(ServerAPI api, string name, string languageCode) : base(name)
        {
            this.api = api;
            LanguageCode = languageCode;
        }

        public string LanguageCode { get; }

        /// What the server does when the player's client reports a click on an entity: an interact
        /// goes to the entity's behaviours; an attack also hurts it with the held item's attack power.
        public void Interact(Entity target, EnumInteractMode mode)
        {
            CurrentEntitySelection = new EntitySelection { Entity = target, Position = target.Pos.XYZ };
            ItemSlot slot = Entity.RightHandItemSlot;
            target.OnInteract(Entity, slot, target.Pos.XYZ, mode);
            if (mode != EnumInteractMode.Attack) return;
            float power = slot.Itemstack?.Collectible.Attributes?["attackpower"].AsFloat(1) ?? 0.5f;
            target.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Player, SourceEntity = Entity, CauseEntity = Entity, Type = EnumDamageType.BluntAttack }, power);
        }

        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            // The message is only kept in Chat and logged; the game sends it on to the player's
            // client.
            Chat.Add(message);
            api.Logger.Notification("Chat to {0}: {1}", PlayerName, message);
        }
    }

    public class ServerAPI : ICoreServerAPI, IModLoader, IWorldManagerAPI
    {
        public readonly ServerWorld ServerWorld;
        public readonly ClassRegistry Registry;
        public readonly ServerEventAPI ServerEvents;
        public readonly List<ModSystem> ModSystems = new();
        public readonly string DataPath;
        public AssetManager AssetManager;

        public ServerAPI(string dataPath, Logger logger)
        {
            DataPath = dataPath;
            Logger = logger;
            Registry = new ClassRegistry(logger);
            ServerWorld = new ServerWorld(this, Registry);
            ServerEvents = new ServerEventAPI(this);
        }

        public virtual EnumAppSide Side => EnumAppSide.Server;
        public ILogger Logger { get; }
        public IServerWorldAccessor World => ServerWorld;
        IWorldAccessor ICoreAPI.World => ServerWorld;
        public IServerEventAPI Event => ServerEvents;
        public IWorldManagerAPI WorldManager => this;
        public IModLoader ModLoader => this;
        public IAssetManager Assets => AssetManager;

        public void RegisterEntityBehaviorClass(string code, Type type) => Registry.EntityBehaviors[code] = type;
        public void RegisterCollectibleBehaviorClass(string code, Type type) => Registry.CollectibleBehaviors[code] = type;
        public void RegisterBlockBehaviorClass(string code, Type type) => Registry.BlockBehaviors[code] = type;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            ModSystems.FirstOrDefault(m => withInheritance ? m is T : m.GetType() == typeof(T)) as T;

        string ConfigPath(string filename) => Path.Combine(DataPath, "ModConfig", filename);

        /// The settings file under ModConfig, or null when there is none.
        public T LoadModConfig<T>(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            string path = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// Everything is loaded at once, so the callback runs right away.
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null) => options?.OnLoaded?.Invoke();

        public ServerPlayer JoinPlayer(string name, string languageCode) => (ServerPlayer)Join(new ServerPlayer(this, name, languageCode));

        public Player Join(Player player)
        {
            string name = player.PlayerName;
            var entity = (EntityPlayer)ServerWorld.CreateEntity(ServerWorld.GetEntityType(new AssetLocation("game:player")));
            entity.Player = player;
            player.Entity = entity;
            var hands = new InventoryGeneric(2, "hands-" + name, this);
            entity.RightHandItemSlot = hands[0];
            entity.LeftHandItemSlot = hands[1];
            entity.Pos.SetFrom(ServerWorld.DefaultSpawnPosition);
            ServerWorld.Players.Add(player);
            ServerWorld.SpawnEntity(entity);
            Logger.Notification("Player {0} joined", name);
            return player;
        }
    }
}
