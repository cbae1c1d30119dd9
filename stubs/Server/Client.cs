// Stands in for the game's client: the client API over the same world with Side Client, the entity
// texture atlas, the tesselator's texture source over an entity's own textures, in-game errors and
// the held item rendering. Nothing is drawn; what the renderer would use is kept for reading.
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.Server
{
    /// Textures packed in rows into one atlas; each code is inserted once.
    public class TextureAtlas : ITextureAtlasAPI
    {
        const int AtlasSize = 4096;
        readonly ClientAPI api;
        readonly Dictionary<AssetLocation, int> subIds = new();
        int x, y, rowHeight;

        public TextureAtlas(ClientAPI api) { this.api = api; }

        public List<TextureAtlasPosition> Positions { get; } = new();
        public Size2i Size { get; } = new(AtlasSize, AtlasSize);
        /// The inserted codes and bitmaps, in insertion order.
        public readonly List<(AssetLocation Code, IBitmap Bitmap)> Inserted = new();

        public bool GetOrInsertTexture(AssetLocationAndSource location, out int textureSubId, out TextureAtlasPosition texPos, Func<IBitmap> onCreate = null)
        {
            var code = new AssetLocation(location.Domain, location.Path);
            if (subIds.TryGetValue(code, out textureSubId))
            {
                texPos = Positions[textureSubId];
                return false;
            }
            IBitmap bitmap = onCreate != null ? onCreate() : LoadCompositeBitmap(location);
            if (x + bitmap.Width > AtlasSize) { x = 0; y += rowHeight; rowHeight = 0; }
            texPos = new TextureAtlasPosition
            {
                x1 = (float)x / AtlasSize, y1 = (float)y / AtlasSize,
                x2 = (float)(x + bitmap.Width) / AtlasSize, y2 = (float)(y + bitmap.Height) / AtlasSize,
            };
            x += bitmap.Width;
            rowHeight = Math.Max(rowHeight, bitmap.Height);
            textureSubId = Positions.Count;
            Positions.Add(texPos);
            subIds[code] = textureSubId;
            Inserted.Add((code, bitmap));
            api.Logger.Debug("Atlas: inserted {0} as {1}", code, textureSubId);
            return true;
        }

        /// Reads the texture's PNG: "domain:path" is textures/path.png of that domain.
        public IBitmap LoadCompositeBitmap(AssetLocationAndSource location)
        {
            string path = location.Path.StartsWith("textures/") ? location.Path : "textures/" + location.Path;
            IAsset asset = api.Assets.TryGet(new AssetLocation(location.Domain, path.EndsWith(".png") ? path : path + ".png"));
            if (asset != null) return new BitmapExternal(asset.Data, asset.Data.Length, api.Logger);
            api.Logger.Warning("Texture {0} not found", location);
            return new BitmapExternal(new SKBitmap(2, 2));
        }
    }

    /// An entity's own textures, taken from the atlas.
    public class EntityTextureSource : ITexPositionSource
    {
        readonly Entity entity;
        readonly ITextureAtlasAPI atlas;
        readonly int variant;

        public EntityTextureSource(Entity entity, ITextureAtlasAPI atlas, int variant) { this.entity = entity; this.atlas = atlas; this.variant = variant; }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                if (!entity.Properties.Client.Textures.TryGetValue(textureCode, out CompositeTexture texture)) return null;
                BakedCompositeTexture baked = texture.Baked;
                if (baked.BakedVariants is { Length: > 1 } variants) baked = variants[variant % variants.Length];
                atlas.GetOrInsertTexture(new AssetLocationAndSource(baked.BakedName), out _, out TextureAtlasPosition position);
                return position;
            }
        }

        public Size2i AtlasSize => atlas.Size;
    }

    public class ClientAPI : ServerAPI, ICoreClientAPI, ITesselatorAPI
    {
        public readonly TextureAtlas Atlas;
        /// In-game errors shown to the player.
        public readonly List<string> IngameErrors = new();

        public ClientAPI(string dataPath, Logger logger) : base(dataPath, logger) { Atlas = new TextureAtlas(this); }

        public override EnumAppSide Side => EnumAppSide.Client;
        public ITextureAtlasAPI EntityTextureAtlas => Atlas;
        public ITesselatorAPI Tesselator => this;

        public ITexPositionSource GetTextureSource(Entity entity, Dictionary<string, CompositeTexture> extraTextures = null, int altTextureNumber = 0, bool returnNullWhenMissing = false) =>
            new EntityTextureSource(entity, Atlas, altTextureNumber);

        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            IngameErrors.Add(text);
            Logger.Notification("In-game error {0}: {1}", errorCode, text);
        }

        /// Bakes each entity type's textures: the base texture and its alternates as variants.
        public void BakeEntityTextures()
        {
            foreach (EntityProperties type in ServerWorld.EntityTypes)
                foreach (CompositeTexture texture in type.Client.Textures.Values)
                {
                    var variants = new[] { texture }.Concat(texture.Alternates ?? Array.Empty<CompositeTexture>())
                        .Select(t => new BakedCompositeTexture { BakedName = t.Base }).ToArray();
                    texture.Baked = new BakedCompositeTexture { BakedName = texture.Base, BakedVariants = variants.Length > 1 ? variants : null };
                }
        }

        /// How the renderer draws the item in the entity's left hand: its slot may change the transform.
        public ItemRenderInfo RenderLeftHand(EntityAgent entity)
        {
            if (entity.LeftHandItemSlot?.Itemstack == null) return null;
            var info = new ItemRenderInfo { Transform = new ModelTransform() };
            entity.LeftHandItemSlot.OnBeforeRender(info);
            return info;
        }
    }
}
