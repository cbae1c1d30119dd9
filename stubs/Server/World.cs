// Stands in for the game's server world: flat soil up to a surface height and air above, blocks
// by position with their block entities, the calendar and climate, and the loaded entities.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Server
{
    public class GameCalendar : IGameCalendar
    {
        /// Game seconds that pass in one second of simulated time.
        public float SpeedOfTime = 30;
        public int DaysPerMonth = 9;

        public double TotalHours { get; set; } = 9;
        public double TotalDays => TotalHours / 24;
        public float HourOfDay => (float)(TotalHours % 24);
        public int DaysPerYear => DaysPerMonth * 12;

        public void Add(float hours) => TotalHours += hours;
        public void Tick(float seconds) => TotalHours += seconds * SpeedOfTime / 3600;

        /// <summary>
        /// The position is ignored here, so the light follows only the hour of day. The game's
        /// calendar also takes the position into account, so its daylight differs with latitude.
        /// </summary>
        public float GetDayLightStrength(BlockPos pos) =>
            (float)Math.Clamp(0.5 + 0.6 * Math.Sin(Math.PI * (HourOfDay - 6) / 12), 0, 1);
    }

    public class BlockAccessor : IBlockAccessor
    {
        readonly ServerWorld world;
        readonly Dictionary<BlockPos, int> blocks = new();
        readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
        /// Highest block set in each column, so heights need not scan the whole sky.
        readonly Dictionary<(int, int), int> columnTop = new();

        public BlockAccessor(ServerWorld world) { this.world = world; }

        int BlockIdAt(BlockPos pos) =>
            blocks.TryGetValue(pos, out int id) ? id : pos.Y <= world.SurfaceY && pos.Y >= 0 ? world.SoilId : 0;

        public Block GetBlock(BlockPos pos) => world.GetBlock(BlockIdAt(pos));

        public void SetBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            blocks[pos] = blockId;
            columnTop[(pos.X, pos.Z)] = Math.Max(pos.Y, columnTop.GetValueOrDefault((pos.X, pos.Z), 0));
            blockEntities.Remove(pos);
            Block block = world.GetBlock(blockId);
            if (block.EntityClass == null) return;
            BlockEntity be = world.Registry.CreateBlockEntity(block.EntityClass);
            if (be == null)
            {
                world.Logger.Error("Block entity class {0} of {1} is not registered", block.EntityClass, block.Code);
                return;
            }
            be.Pos = pos;
            be.Block = block;
            blockEntities[pos] = be;
            be.Initialize(world.Api);
        }

        public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.GetValueOrDefault(pos);
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => GetBlockEntity(pos) as T;

        /// Sets air, drops the block's stacks as items and tells the six neighbours.
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            Block block = GetBlock(pos);
            if (block.Id == 0) return;
            SetBlock(0, pos);
            foreach (ItemStack stack in block.GetDrops(world, pos, byPlayer, dropQuantityMultiplier))
                world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            foreach (BlockFacing facing in BlockFacing.ALLFACES)
            {
                BlockPos neighbour = pos.AddCopy(facing);
                GetBlock(neighbour).OnNeighbourBlockChange(world, neighbour, pos);
            }
        }

        /// <summary>
        /// The centerOrder argument is ignored here, and blocks are walked x, then y, then z from
        /// the minimum corner. In the game, true walks them from the centre outwards.
        /// </summary>
        public void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false)
        {
            var pos = new BlockPos();
            for (int x = minPos.X; x <= maxPos.X; x++)
                for (int y = minPos.Y; y <= maxPos.Y; y++)
                    for (int z = minPos.Z; z <= maxPos.Z; z++)
                        onBlock(GetBlock(pos.Set(x, y, z)), x, y, z);
        }

        int HighestWhere(BlockPos pos, Func<Block, bool> test)
        {
            var at = new BlockPos(pos.X, Math.Max(world.SurfaceY, columnTop.GetValueOrDefault((pos.X, pos.Z), 0)), pos.Z);
            for (; at.Y > 0; at.Y--)
                if (test(GetBlock(at))) return at.Y;
            return 0;
        }

        public int GetTerrainMapheightAt(BlockPos pos) => HighestWhere(pos, b => b.SideSolid[BlockFacing.UP.Index]);
        public int GetRainMapHeightAt(BlockPos pos) => HighestWhere(pos, b => b.Id != 0);

        /// <summary>
        /// Every position, mode and day gives the world's single Temperature and Rainfall here. In
        /// the game, climate varies with position, season and time of day.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) =>
            new() { Temperature = world.Temperature, Rainfall = world.Rainfall };
    }

    public record SavedEntity(AssetLocation Code, long Id, SyncedTreeAttribute WatchedAttributes, SyncedTreeAttribute Attributes, EntityPos Pos);

    public class ServerWorld : IServerWorldAccessor, IClassRegistryAPI
    {
        public readonly ServerAPI ServerApi;
        public readonly ClassRegistry Registry;
        public readonly GameCalendar GameCalendar = new();
        public readonly BlockAccessor Blocks;
        public readonly Dictionary<long, Entity> LoadedEntities = new();
        public readonly List<Player> Players = new();
        readonly List<Block> blocksById = new();
        long nextEntityId = 1;

        public int SurfaceY = 100;
        public int SoilId;
        public float Temperature = 15;
        public float Rainfall;

        public ServerWorld(ServerAPI api, ClassRegistry registry)
        {
            ServerApi = api;
            Registry = registry;
            Blocks = new BlockAccessor(this);
        }

        public EnumAppSide Side => ServerApi.Side;
        public ICoreAPI Api => ServerApi;
        public ILogger Logger => ServerApi.Logger;
        public Random Rand { get; set; } = new(1);
        public long ElapsedMilliseconds { get; set; }
        public IGameCalendar Calendar => GameCalendar;
        public IBlockAccessor BlockAccessor => Blocks;
        public IClassRegistryAPI ClassRegistry => this;
        public List<CollectibleObject> Collectibles { get; } = new();
        public List<EntityProperties> EntityTypes { get; } = new();
        public List<Block> BlocksById => blocksById;
        public EntityPos DefaultSpawnPosition => new(512.5, SurfaceY + 1, 512.5);

        public void AddBlock(Block block)
        {
            block.Id = blocksById.Count;
            blocksById.Add(block);
            Collectibles.Add(block);
        }

        public Block GetBlock(int id) => blocksById[id];
        public Block GetBlock(AssetLocation code) => blocksById.FirstOrDefault(b => code.Equals(b.Code));
        public Item GetItem(AssetLocation code) => Collectibles.OfType<Item>().FirstOrDefault(i => code.Equals(i.Code));
        public EntityProperties GetEntityType(AssetLocation code) => EntityTypes.FirstOrDefault(t => code.Equals(t.Code));

        public Entity CreateEntity(EntityProperties type)
        {
            Entity entity = Registry.CreateEntity(type.Class);
            entity.Properties = type;
            entity.Code = type.Code;
            entity.EntityId = nextEntityId++;
            entity.Api = ServerApi;
            entity.World = this;
            return entity;
        }

        /// Builds the behaviours, then AfterInitialized(true), OnEntitySpawn and the spawn listeners.
        public void SpawnEntity(Entity entity)
        {
            LoadedEntities[entity.EntityId] = entity;
            entity.Initialize(entity.Properties, ServerApi, entity.EntityId, Registry.CreateEntityBehavior);
            entity.AfterInitialized(true);
            entity.OnEntitySpawn();
            ServerApi.ServerEvents.TriggerEntitySpawn(entity);
            // The client renders it: its shape is built with the behaviours' texture source.
            if (Side == EnumAppSide.Client) entity.TextureSource = entity.GetTextureSource();
        }

        public void SpawnItemEntity(ItemStack stack, Vec3d position)
        {
            var item = (EntityItem)CreateEntity(GetEntityType(new AssetLocation("game:item")));
            item.Itemstack = stack;
            item.Pos.SetPos(position.X, position.Y, position.Z);
            SpawnEntity(item);
        }

        public Entity GetEntityById(long id) => LoadedEntities.GetValueOrDefault(id);

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null) =>
            LoadedEntities.Values.Where(e =>
            {
                double dx = e.Pos.X - position.X, dz = e.Pos.Z - position.Z;
                return dx * dx + dz * dz <= horRange * horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e));
            }).ToArray();

        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null) =>
            GetEntitiesAround(position, horRange, vertRange, matches).MinBy(e => e.Pos.SquareDistanceTo(position.X, position.Y, position.Z));

        public IPlayer NearestPlayer(double x, double y, double z) =>
            Players.Where(p => p.Entity != null).MinBy(p => p.Entity.Pos.SquareDistanceTo(x, y, z));

        public void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            PlaySoundAt(sound, atEntity.Pos.X, atEntity.Pos.Y, atEntity.Pos.Z, dualCallByPlayer, randomizePitch, range, volume);

        /// <summary>
        /// Only logs the sound here. The game sends it to the players in range so they hear it.
        /// </summary>
        public void PlaySoundAt(AssetLocation sound, double x, double y, double z, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            Logger.Debug("Sound {0} at {1:0.0}, {2:0.0}, {3:0.0}", sound, x, y, z);

        /// Where particles were sent to the clients, kept for reading.
        public readonly List<Vec3d> Particles = new();

        /// <summary>
        /// Only records the particles' minimum corner and logs it here. The game sends the
        /// particles to the clients in range to be rendered.
        /// </summary>
        public void SpawnParticles(SimpleParticleProperties particles, IPlayer dualCallByPlayer = null)
        {
            Particles.Add(new Vec3d(particles.MinPos.X, particles.MinPos.Y, particles.MinPos.Z));
            Logger.Debug("Particles at {0}", particles.MinPos);
        }

        /// Takes the entity out of the world as a chunk unload does, keeping what is saved of it.
        public SavedEntity UnloadEntity(Entity entity)
        {
            entity.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Unload });
            LoadedEntities.Remove(entity.EntityId);
            return new SavedEntity(entity.Code, entity.EntityId, (SyncedTreeAttribute)entity.WatchedAttributes.Clone(),
                (SyncedTreeAttribute)entity.Attributes.Clone(), new EntityPos(entity.Pos.X, entity.Pos.Y, entity.Pos.Z));
        }

        /// Builds a saved entity again: Initialize, OnEntityLoaded, AfterInitialized(false).
        public Entity LoadEntity(SavedEntity saved)
        {
            EntityProperties type = GetEntityType(saved.Code);
            Entity entity = Registry.CreateEntity(type.Class);
            entity.Properties = type;
            entity.Code = type.Code;
            entity.EntityId = saved.Id;
            entity.WatchedAttributes = (SyncedTreeAttribute)saved.WatchedAttributes.Clone();
            entity.Attributes = (SyncedTreeAttribute)saved.Attributes.Clone();
            entity.Pos.SetFrom(saved.Pos);
            LoadedEntities[entity.EntityId] = entity;
            entity.Initialize(type, ServerApi, saved.Id, Registry.CreateEntityBehavior);
            entity.OnEntityLoaded();
            entity.AfterInitialized(false);
            return entity;
        }

        /// Runs every loaded entity's tick, then lets go of those despawned for a reason other than death.
        public void TickEntities(float dt)
        {
            foreach (Entity entity in LoadedEntities.Values.ToArray()) entity.OnGameTick(dt);
            foreach (Entity entity in LoadedEntities.Values.Where(e => !e.Alive && e.DespawnReason?.Reason != EnumDespawnReason.Death).ToArray())
            {
                entity.OnEntityDespawn(entity.DespawnReason ?? new EntityDespawnData { Reason = EnumDespawnReason.Removed });
                LoadedEntities.Remove(entity.EntityId);
            }
        }
    }
}
