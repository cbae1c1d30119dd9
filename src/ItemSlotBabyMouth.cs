/*
 * Shrinks any item drawn from this slot: every render pass swaps in one shared transform that
 * scales the model to 0.35 about a point near its base.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace livestockwelfare;

/// <summary>
/// Slot for an item held in a baby creature's mouth; renders the item scaled down around a fixed origin.
/// </summary>
public class ItemSlotBabyMouth : ItemSlot
{
    /// <summary>
    /// Shared by the scale and the translation below, so the two stay consistent when it changes.
    /// </summary>
    private const float MouthScale = 0.35f;
    private static readonly FastVec3f MouthOrigin = new(0.5f, 0.1f, 0.5f);

    /// <summary>
    /// Translation is the origin divided by the scale and negated; for example, -0.5 / 0.35 is
    /// about -1.43 on X.
    /// </summary>
    private static readonly ModelTransform MouthTransform = new()
    {
        Translation = new FastVec3f(-MouthOrigin.X / MouthScale, -MouthOrigin.Y / MouthScale, -MouthOrigin.Z / MouthScale),
        Rotation = new FastVec3f(0, 0, 0),
        Origin = MouthOrigin,
        Scale = MouthScale,
    };

    public ItemSlotBabyMouth(InventoryBase inventory) : base(inventory)
    {
    }

    public override void OnBeforeRender(ItemRenderInfo renderInfo)
    {
        // Replaces any transform the item brought with it.
        renderInfo.Transform = MouthTransform;
    }
}
