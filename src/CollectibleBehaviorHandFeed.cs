/*
 * Lets a player hand-feed a nursing animal by sneaking and holding the use button with an item.
 * OnHeldInteractStart claims the use when Target finds an animal that wants and accepts the item,
 * and otherwise shows the animal's refusal. OnHeldInteractStep keeps the animal eating on every
 * tick until FeedSeconds have passed. OnHeldInteractStop then hands the item over on the server.
 * Target is tested again at each stage, so the item is fed only if sneaking, aim and item still
 * qualify when the use is released. GetHeldTpUseAnimation uses the same test to choose the
 * player's animation.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace livestockwelfare;

/// <summary>
/// Lets a player hand-feed a young animal: sneak, use and hold on an animal whose nursing behavior wants
/// hand-feeding and accepts the held item, and once the use has been held long enough the animal takes it.
/// An animal that would take the item but refuses it right now is announced with an in-game error.
///
/// While the use is held the server keeps the animal still and eating through its hygiene behavior, and
/// the player plays a feeding animation.
/// </summary>
public class CollectibleBehaviorHandFeed : CollectibleBehavior
{
    public const string Code = "livestockwelfare.handfeed";

    /// How long the player holds the use out before the animal takes the item.
    const float FeedSeconds = 1.5f;

    /// The animation the player plays while doing it.
    const string PlayerAnimation = "interactstatic";

    /// The animation the animal plays while being fed, handed on every tick the player holds the item.
    const string BabyAnimation = "eat";

    public CollectibleBehaviorHandFeed(CollectibleObject collObj) : base(collObj) { }

    /// The nursing behavior of the animal the sneaking player is aiming at, if it wants hand-feeding with
    /// the held item; null when the gesture doesn't apply.
    static EntityBehaviorLivestockNursing Target(ItemSlot slot, EntityAgent byEntity, EntitySelection entitySel)
        => byEntity.Controls.ShiftKey ? entitySel?.Entity?.GetBehavior<EntityBehaviorLivestockNursing>() is { WantsHandFeeding: true } nursing
                                                && nursing.CanHandFeedWith(slot.Itemstack) ? nursing : null : null;

    /// Server side only: keeps the animal still and eating for a second, through its hygiene behavior.
    static void KeepEating(EntityAgent byEntity, EntitySelection entitySel)
    {
        // Only the server holds the animal; on the client this call does nothing.
        if (byEntity.World.Side != EnumAppSide.Server) return;
        // HoldStill gets one second, and every step calls it again, so the hold keeps being
        // renewed while the use lasts and ends about a second after it stops. Animals without a
        // hygiene behavior are not held.
        entitySel.Entity.GetBehavior<EntityBehaviorLivestockHygiene>()?.HoldStill(1f, BabyAnimation);
    }

    public override void OnHeldInteractStart(
        ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
        ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Only the first event of a press is handled here; repeats within the same press leave the
        // handling unchanged.
        if (!firstEvent) return;

        // Not sneaking, or nothing here to feed: the use falls through to whatever else handles it.
        if (Target(slot, byEntity, entitySel) is null)
        {
            // An animal that would take the item but refuses it right now is announced as an in-game error.
            if (byEntity.Controls.ShiftKey &&
                entitySel?.Entity?.GetBehavior<EntityBehaviorLivestockNursing>() is { } nursing &&
                nursing.CanHandFeedWith(slot.Itemstack) &&
                nursing.HandFeedRefusal is { } refusal)
            {
                // Claiming the use even though nothing is fed keeps the item's default action and
                // later handlers from running on the refused animal.
                handHandling = EnumHandHandling.PreventDefaultAction;
                handling = EnumHandling.PreventSubsequent;
                // The message shows only where the API is the client one; refusal is a language
                // key resolved through Lang.Get.
                if (byEntity.World.Api is ICoreClientAPI capi) capi.TriggerIngameError(this, "handfeed", Lang.Get(refusal));
            }
            return;
        }

        // Keep the animal still straight away (KeepEating).
        handHandling = EnumHandHandling.PreventDefaultAction;
        handling = EnumHandling.PreventSubsequent;
        // Both flags are set before KeepEating, so the use is claimed on the client as well, even
        // though only the server holds the animal.
        KeepEating(byEntity, entitySel);
    }

    /// <summary>
    /// Returning true keeps the use going; returning false ends it, which leads to
    /// OnHeldInteractStop.
    /// </summary>
    public override bool OnHeldInteractStep(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel,
        ref EnumHandling handling)
    {
        // Not sneaking, or not aimed at a nursing animal: leave the use alone.
        if (!byEntity.Controls.ShiftKey || entitySel?.Entity?.HasBehavior<EntityBehaviorLivestockNursing>() != true) return true;
        // From here on the use is claimed even when feeding can't happen, so nothing else acts on
        // a nursing animal that is being aimed at while sneaking.
        handling = EnumHandling.PreventSubsequent;

        // Nothing to hand-feed with: stop without feeding.
        if (Target(slot, byEntity, entitySel) is null) return false;

        KeepEating(byEntity, entitySel);

        // With FeedSeconds 1.5, a step at 1.4 seconds returns true and the use continues, while a
        // step at 1.6 returns false and the use stops.
        return secondsUsed < FeedSeconds;
    }

    public override void OnHeldInteractStop(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel,
        ref EnumHandling handling)
    {
        // This is the same test as in the step method, so the stop claims exactly the uses that
        // the step claimed.
        if (!byEntity.Controls.ShiftKey || entitySel?.Entity?.HasBehavior<EntityBehaviorLivestockNursing>() != true) return;
        handling = EnumHandling.PreventSubsequent;
        // The feeding itself changes game state, so only the server goes on past this point.
        if (byEntity.World.Side != EnumAppSide.Server) return;

        // With FeedSeconds 1.5, releasing before 1.4 seconds feeds nothing; the 0.1-second slack
        // means a stop at 1.45 seconds still counts.
        if (secondsUsed < FeedSeconds - 0.1f) return;

        // If the animal no longer wants feeding or the item changed during the hold, Target is
        // null and nothing is given.
        Target(slot, byEntity, entitySel)?.HandFeed(slot, byEntity);
    }

    /// Plays the feeding animation while aiming at an animal that can be hand-fed with the held item.
    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity, ref EnumHandling bhHandling)
    {
        // The player's current entity selection stands in for entitySel here; a null Player gives
        // a null selection, which Target treats as nothing to feed.
        if (forEntity is EntityPlayer entityPlayer && Target(activeHotbarSlot, entityPlayer, entityPlayer.Player?.CurrentEntitySelection) is not null)
        {
            // PreventDefault makes this animation replace the one the item would otherwise use.
            bhHandling = EnumHandling.PreventDefault;
            return PlayerAnimation;
        }
        return base.GetHeldTpUseAnimation(activeHotbarSlot, forEntity, ref bhHandling);
    }
}
