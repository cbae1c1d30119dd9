// Stands in for the game's common API (Vintagestory.API.Common): asset codes, enums, logging, the
// API and world interfaces that the host implements, mod systems, particles and bitmaps.
using SkiaSharp;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// "domain:path"; the domain is "game" when none is given. Both parts are lower case.
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string code)
        {
            int colon = code.IndexOf(':');
            Domain = colon < 0 ? "game" : code[..colon].ToLowerInvariant();
            Path = (colon < 0 ? code : code[(colon + 1)..]).ToLowerInvariant();
        }

        public AssetLocation(string domain, string path)
        {
            Domain = (domain ?? "game").ToLowerInvariant();
            Path = path.ToLowerInvariant();
        }

        public override string ToString() => Domain + ":" + Path;
        public string ToShortString() => Domain == "game" ? Path : ToString();
        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
    }

    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumHandInteract { None, HeldItemAttack, BlockInteract, HeldItemInteract }
    public enum EnumInteractMode { Attack, Interact }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hoe, Hammer, Spear, Bow, Shears, Sickle, Chisel, Saw }
    public enum EnumGameMode { Survival = 1, Creative = 2, Spectator = 3 }
    public enum EnumChatType { Notification, OwnMessage, OthersMessage, CommandSuccess, CommandError }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Machine, Unknown, Internal, Entity, Weather }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumGetClimateMode { WorldGenValues, NowValues, ForSuppliedDateValues, ForSuppliedDate_TemperatureOnly, ForSuppliedDate_TemperatureRainfallOnly }
    public enum EnumParticleModel { Quad, Cube }
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumFoodCategory { NoNutrition = -1, Fruit, Vegetable, Protein, Grain, Dairy, Unknown }

    public enum EnumLogType { Debug, Notification, Warning, Error }

    public interface ILogger
    {
        void Log(EnumLogType type, string format, params object[] args);
        void Debug(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    /// Writes "[Level] message" lines to standard output and keeps them for reading.
    public class Logger : ILogger
    {
        public readonly List<string> Lines = new();
        public bool ToConsole = true;

        public void Log(EnumLogType type, string format, params object[] args)
        {
            string line = $"[{type}] {(args.Length > 0 ? string.Format(format, args) : format)}";
            lock (Lines) Lines.Add(line);
            if (ToConsole) Console.WriteLine(line);
        }

        public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
        public ILogger Logger { get; set; }
        public string SourcePath { get; set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
    }

    public interface IAssetManager
    {
        /// <summary>
        /// Takes only the location here; the game's TryGet also has an optional flag that says
        /// whether to load the asset's data.
        /// </summary>
        IAsset TryGet(AssetLocation location);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        void RegisterEntityBehaviorClass(string code, Type type);
        void RegisterCollectibleBehaviorClass(string code, Type type);
        void RegisterBlockBehaviorClass(string code, Type type);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public interface IClassRegistryAPI
    {
        Entity CreateEntity(EntityProperties type);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IGameCalendar Calendar { get; }
        IBlockAccessor BlockAccessor { get; }
        IClassRegistryAPI ClassRegistry { get; }
        List<CollectibleObject> Collectibles { get; }
        List<EntityProperties> EntityTypes { get; }
        Block GetBlock(int id);
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
        EntityProperties GetEntityType(AssetLocation code);
        void SpawnEntity(Entity entity);
        void SpawnItemEntity(ItemStack stack, Vec3d position);
        Entity GetEntityById(long id);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);
        IPlayer NearestPlayer(double x, double y, double z);
        void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation sound, double x, double y, double z, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(SimpleParticleProperties particles, IPlayer dualCallByPlayer = null);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity;
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false);
        int GetTerrainMapheightAt(BlockPos pos);
        int GetRainMapHeightAt(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
    }

    public class ClimateCondition
    {
        public float Temperature;
        public float Rainfall;
    }

    public interface IGameCalendar
    {
        double TotalDays { get; }
        double TotalHours { get; }
        float HourOfDay { get; }
        int DaysPerYear { get; }
        void Add(float hours);
        float GetDayLightStrength(BlockPos pos);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        EntitySelection CurrentEntitySelection { get; }
    }

    public class BlockSelection
    {
        public BlockPos Position;
    }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public float KnockbackStrength = 1;

        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class SimpleParticleProperties
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public float LifeLength, GravityEffect, MinSize, MaxSize;
        public EnumParticleModel ParticleModel;
        public bool RandomVelocityChange;
        public bool WithTerrainCollision = true;

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos,
            Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1,
            float maxSize = 1, EnumParticleModel model = EnumParticleModel.Quad)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            Color = color;
            MinPos = minPos;
            AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity;
            AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength;
            GravityEffect = gravityEffect;
            MinSize = minSize;
            MaxSize = maxSize;
            ParticleModel = model;
        }
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
    }

    public interface IBitmap
    {
        int Width { get; }
        int Height { get; }
        SKColor GetPixel(int x, int y);
    }

    /// A bitmap held in memory.
    public class BitmapExternal : IBitmap, IDisposable
    {
        public SKBitmap bmp;

        public BitmapExternal(int width, int height) { bmp = new SKBitmap(width, height); }
        public BitmapExternal(SKBitmap bitmap) { bmp = bitmap; }

        public BitmapExternal(byte[] data, int dataLength, ILogger logger)
        {
            bmp = SKBitmap.Decode(new ReadOnlySpan<byte>(data, 0, dataLength));
            if (bmp == null)
            {
                logger.Error("Could not decode a bitmap of {0} bytes", dataLength);
                bmp = new SKBitmap(1, 1);
            }
        }

        public int Width => bmp.Width;
        public int Height => bmp.Height;
        public SKColor GetPixel(int x, int y) => bmp.GetPixel(x, y);
        public void Dispose() => bmp.Dispose();
    }

    public class ModelTransform
    {
        public FastVec3f Translation;
        public FastVec3f Rotation;
        public FastVec3f Origin;
        public float Scale = 1;
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1;

        /// Fills what was left out: the animation defaults to the code, both lower case.
        public AnimationMetaData Init()
        {
            Code = Code?.ToLowerInvariant();
            Animation = (Animation ?? Code)?.ToLowerInvariant();
            return this;
        }
    }
}
