/*
 * Resolves each texture code through subIds first, so mapped codes draw their mud-crusted atlas
 * entries while all other codes go to the wrapped source. Both sets of entries have to live in the
 * same atlas, whose size is the one reported.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace livestockwelfare;

/// Wraps the animal's own texture source: mapped texture codes resolve to the
/// mud-crusted variant in the same atlas, everything else passes through.
public class DirtyTextureSource : ITexPositionSource
{
    readonly Dictionary<string, int> subIds;
    readonly ITextureAtlasAPI atlas;
    readonly ITexPositionSource fallback;

    public DirtyTextureSource(Dictionary<string, int> subIds, ITextureAtlasAPI atlas, ITexPositionSource fallback)
    {
        this.subIds = subIds;
        this.atlas = atlas;
        this.fallback = fallback;
    }

    public TextureAtlasPosition this[string textureCode]
        => subIds.TryGetValue(textureCode, out int subId) ? atlas.Positions[subId] : fallback[textureCode];

    public Size2i AtlasSize => atlas.Size;
}
