/*
 * Gives each baked animal texture a mud-crusted copy in the entity atlas for every dirt stage, and
 * caches the atlas sub-id per texture and stage. The first request for a pair inserts a copy under
 * a generated code, painted from the composite bitmap. Paint passes the bitmap to PaintBitmap and
 * falls back to the unpainted source if that fails. Noise and ValueNoise turn coordinates into
 * repeatable 0..1 values through Hash. Clear only empties the cache and leaves inserted textures
 * in the atlas.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using SkiaSharp;

namespace livestockwelfare;

/// Mud-crusted variants of the animals' baked textures, inserted into the
/// entity atlas per dirt stage.
public static partial class DirtTextures
{
    public const int Stages = 3;

    /// Mud thickness behind the speckles.
    const float MudOpacity = 0.75f;

    /// Spot radius in texture pixels (for a 128px animal).
    const float SpotSize = 3.5f;

    /// Spot coverage per stage.
    static readonly float[] Coverage = [0f, 0.18f, 0.35f, 0.55f];

    /// Mud colour.
    static readonly SKColor Mud = new(88, 62, 38);

    /// (baked texture, stage) -> sub-texture id in the entity atlas.
    static readonly Dictionary<(AssetLocation, int), int> subIds = [];

    /// Atlas sub-texture id for the animal's baked colour texture at a dirt
    /// stage, crusting one on first use.
    public static int GetSubId(ICoreClientAPI capi, AssetLocation bakedName, int stage)
    {
        // A cache hit skips the atlas entirely.
        if (subIds.TryGetValue((bakedName, stage), out int hit)) return hit;

        // The baked texture's code, lower-cased, with characters other than
        // a-z, 0-9, '_', '-' and '/' replaced.
        AssetLocation code = new("livestockwelfare", "dirty/" + Sanitize(bakedName.ToString()) + "-" + stage);
        ITextureAtlasAPI atlas = capi.EntityTextureAtlas;

        // The painting delegate is only needed when the code is new to the atlas; if the code is
        // already present, its existing sub-id is returned.
        atlas.GetOrInsertTexture(
            new AssetLocationAndSource(code),
            out int subId,
            out TextureAtlasPosition _,
            () => Paint(atlas.LoadCompositeBitmap(new AssetLocationAndSource(bakedName)), stage));

        subIds[(bakedName, stage)] = subId;
        return subId;
    }

    /// Forgets the cached sub-ids.
    public static void Clear() => subIds.Clear();

    static string Sanitize(string name)
    {
        var chars = name.ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            // For example, "Game:Entity/Cow.png" becomes "game_entity/cow_png": it is lower-cased,
            // and ':' and '.' become '_'.
            if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '_' or '-' or '/')) chars[i] = '_';
        }
        return new(chars);
    }

    /// Mud-coated copy of the bitmap.
    /// Returns the source unpainted when it can't be read or has no area.
    static IBitmap Paint(IBitmap source, int stage)
    {
        // A missing source becomes a blank 1×1 bitmap, so the atlas always receives something.
        if (source is null || source.Width <= 0 || source.Height <= 0) return source ?? new BitmapExternal(1, 1);

        // Any failure while painting leaves the animal with its clean texture instead of breaking
        // the insert.
        try { return new BitmapExternal(PaintBitmap(source, stage)); }
        catch (Exception) { return source; }
    }

    /// <summary>
    /// The clamp keeps the result a valid byte even when t falls outside 0..1.
    /// </summary>
    static byte Lerp(byte from, byte to, float t) => (byte)Math.Clamp(from + (to - from) * t, 0, 255);

    /// Two octaves of smoothed value noise in 0..1.
    static float Noise(float x, float y) => 0.7f * ValueNoise(x, y) + 0.3f * ValueNoise(x * 2.3f + 17, y * 2.3f + 5);

    /// Smoothstep-interpolated lattice noise in 0..1.
    static float ValueNoise(float x, float y)
    {
        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);
        float fx = x - x0;
        float fy = y - y0;
        // Smoothstep eases each fraction: 0.5 stays 0.5, and 0.25 becomes 0.15625, which gives
        // smooth joins between lattice cells.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);

        // Bilinear blend of the four corner hashes around the point.
        return GameMath.Lerp(GameMath.Lerp(Hash(x0, y0), Hash(x0 + 1, y0), fx), GameMath.Lerp(Hash(x0, y0 + 1), Hash(x0 + 1, y0 + 1), fx), fy);
    }

    static float Hash(int x, int y)
    {
        unchecked
        {
            // Inside unchecked, the multiplications wrap around instead of throwing on overflow.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177U;
            // Dividing by uint.MaxValue maps the hash into 0..1.
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }
}
