// Stands in for the game's client and server API interfaces (Vintagestory.API.Client,
// Vintagestory.API.Server); the stand-in server and client implement them.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Only the four corner fractions are kept here, unlike the game's class, which also records
    /// which atlas texture the position lies on.
    /// </summary>
    public class TextureAtlasPosition
    {
        public float x1, y1, x2, y2;
    }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    public class AssetLocationAndSource : AssetLocation
    {
        public string Source;
        public AssetLocationAndSource(AssetLocation location, string source = null) : base(location.Domain, location.Path) { Source = source; }
    }

    public interface ITextureAtlasAPI
    {
        List<TextureAtlasPosition> Positions { get; }
        Size2i Size { get; }
        bool GetOrInsertTexture(AssetLocationAndSource location, out int textureSubId, out TextureAtlasPosition texPos, Func<IBitmap> onCreate = null);
        IBitmap LoadCompositeBitmap(AssetLocationAndSource location);
    }

    public interface ITesselatorAPI
    {
        ITexPositionSource GetTextureSource(Entity entity, Dictionary<string, CompositeTexture> extraTextures = null, int altTextureNumber = 0, bool returnNullWhenMissing = false);
    }

    public interface IClientWorldAccessor : IWorldAccessor { }

    public interface IClientPlayer : IPlayer { }

    public interface ICoreClientAPI : ICoreAPI
    {
        ITextureAtlasAPI EntityTextureAtlas { get; }
        ITesselatorAPI Tesselator { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>
    /// Lists fewer phases than the game's enum, so the numeric values behind these names differ
    /// from the game's.
    /// </summary>
    public enum EnumServerRunPhase { Initialization, Configuration, LoadGamePre, GameReady, WorldReady, RunGame, Shutdown, Exit }

    public class ChunkLoadOptions
    {
        public bool KeepLoaded;
        public Action OnLoaded;
    }

    public interface IWorldManagerAPI
    {
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null);
    }

    public interface IServerEventAPI
    {
        event Action<Entity> OnEntitySpawn;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        long RegisterCallback(Action<float> onDelayed, int millisecondDelay);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void EnqueueMainThreadTask(Action action, string code);
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        EntityPos DefaultSpawnPosition { get; }
    }

    public interface IServerPlayer : IPlayer
    {
        string LanguageCode { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        IServerEventAPI Event { get; }
        IWorldManagerAPI WorldManager { get; }
    }
}
