/*
 * Breaks this block on the server when the block directly beneath it changes to one without a
 * solid top face.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace livestockwelfare;

/// <summary>
/// This block does not work in midair. If the block below stops being solid on top, this block breaks.
/// </summary>
public class BlockBehaviorMuckNeedsGround : BlockBehavior
{
    public const string Code = "livestockwelfare.needsground";

    public BlockBehaviorMuckNeedsGround(Block block) : base(block) { }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos,
        ref EnumHandling handling)
    {
        // Only a change to the neighbour one level down counts, and only on the server.
        if (world.Side == EnumAppSide.Server && neibpos.Y == pos.Y - 1 &&
            !world.BlockAccessor.GetBlock(neibpos).SideSolid[BlockFacing.UP.Index])
        {
            // Breaks the block as if mined, without a player.
            world.BlockAccessor.BreakBlock(pos, null, 1f);
        }

        // The base handler runs in every case, including after the block has been broken.
        base.OnNeighbourBlockChange(world, pos, neibpos, ref handling);
    }
}
