/*
 * Lets a player groom a dirty animal by holding shift and right-click with the item. Start and
 * step calls run on both sides: the server keeps the animal sitting still while the client shows
 * dust. Once the hold has lasted the configured time, the step returns false. The stop call on the
 * server then lowers the animal's filth, releases it when clean and may use up one item. Every
 * stage looks the target up again through Target.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace livestockwelfare;

/// <summary>
/// A brush, cloth or broom being used on an animal to clean it off. Shift + right-click so it never fights
/// the plain use - shearing or milking - on the same stack. May use up one item per clean, by chance.
/// </summary>
public class CollectibleBehaviorGroom : CollectibleBehavior
{
    public const string Code = "livestockwelfare.groom";

    private const string PlayerAnimation = "knifecut";

    /// <summary>
    /// Hold time needed for a groom, from the behaviour's "groomSeconds" property, two seconds by
    /// default.
    /// </summary>
    private float groomSeconds = 2f;

    public CollectibleBehaviorGroom(CollectibleObject collObj) : base(collObj) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        groomSeconds = properties["groomSeconds"].AsFloat(2f);
    }

    static readonly AssetLocation Sound = new("game", "sounds/block/plant");

    /// <summary>
    /// Each start and each server step asks the animal to hold still for this long, so the request
    /// is renewed for as long as grooming goes on.
    /// </summary>
    private const float HoldStillSeconds = 8;

    /// <summary>
    /// Built on first use and reused; only its position changes per call.
    /// </summary>
    private SimpleParticleProperties dust;

    private static EntityBehaviorLivestockHygiene Target(EntitySelection entitySel)
    {
        var target = entitySel?.Entity;
        if (target == null || !target.Alive) return null;

        var hygiene = target.GetBehavior<EntityBehaviorLivestockHygiene>();
        // Null for missing or dead entities, entities without hygiene, and ones that cannot be
        // groomed right now.
        return hygiene != null && hygiene.CanBeGroomed ? hygiene : null;
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Only the first event of a press is taken, and only with shift held on a valid target;
        // otherwise the item's normal use goes ahead.
        if (!firstEvent || !byEntity.Controls.ShiftKey || Target(entitySel) == null) return;

        handHandling = EnumHandHandling.PreventDefaultAction;
        handling = EnumHandling.PreventSubsequent;

        byEntity.World.PlaySoundAt(Sound, entitySel.Entity, (byEntity as EntityPlayer)?.Player, true, 12, 1);

        if (byEntity.World.Side == EnumAppSide.Server)
        {
            Target(entitySel).HoldStill(HoldStillSeconds, "sit");
        }
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
    {
        var target = Target(entitySel);
        // With shift released or no valid target, this step neither handles the event nor shows
        // dust or holds the animal.
        if (target == null || !byEntity.Controls.ShiftKey) return true;

        handling = EnumHandling.PreventSubsequent;

        if (byEntity.World.Side == EnumAppSide.Client)
        {
            SpawnDust(byEntity.World, entitySel.Entity);
        }
        else
        {
            target.HoldStill(HoldStillSeconds, "sit");
        }

        // Keeps the hold going until groomSeconds have passed; with 2 seconds the step returns
        // false from 2.0 on.
        return secondsUsed < groomSeconds;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
    {
        var target = Target(entitySel);
        if (target == null || !byEntity.Controls.ShiftKey) return;

        handling = EnumHandling.PreventSubsequent;

        // The 0.1 second allowance lets a hold that ended a tick early still count; with the
        // default of 2 seconds anything from 1.9 counts.
        if (byEntity.World.Side != EnumAppSide.Server || secondsUsed < groomSeconds - 0.1f) return;

        var settings = livestockwelfareModSystem.Config?.Hygiene;
        if (settings == null || !settings.Enabled) return;

        bool groomed = target.Groom(settings.GroomFilthReduction);

        // Released as soon as the animal is clean, even when this groom changed nothing.
        if (target.Filth <= 0) target.StopHoldingStill();

        if (!groomed) return;

        // Players in creative mode never use up the item.
        bool creative = byEntity is EntityPlayer player && player.Player is IServerPlayer sp
            && sp.WorldData.CurrentGameMode == EnumGameMode.Creative;

        // With a use chance of 0.25, about one groom in four takes one item from the slot.
        if (!creative && byEntity.World.Rand.NextDouble() < settings.GroomItemUseChance)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }

        byEntity.World.PlaySoundAt(Sound, entitySel.Entity, null, true, 12, 1);
    }

    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity, ref EnumHandling bhHandling)
    {
        // Switches the third-person animation only while the player holds shift and looks at a
        // groomable animal.
        if (forEntity is EntityPlayer player && player.Controls.ShiftKey && Target(player.Player?.CurrentEntitySelection) != null)
        {
            bhHandling = EnumHandling.PreventDefault;
            return PlayerAnimation;
        }
        return base.GetHeldTpUseAnimation(activeHotbarSlot, forEntity, ref bhHandling);
    }

    private void SpawnDust(IWorldAccessor world, Entity animal)
    {
        // Only about three calls in ten produce dust.
        if (world.Rand.NextDouble() > 0.3) return;

        dust ??= new SimpleParticleProperties(
            2, 4, ColorUtil.ToRgba(200, 110, 85, 50),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.4f, 0.1f, -0.4f), new Vec3f(0.4f, 0.6f, 0.4f),
            1.2f, 1f, 0.15f, 0.35f);

        Cuboidf box = animal.SelectionBox;
        EntityPos pos = animal.Pos;
        // Dust covers the box's full width and length, from 60% of its top height upward: for a
        // box from 0 to 1.5 that is 0.9 to 1.5 above the feet.
        dust.MinPos.Set(pos.X + box.X1, pos.Y + box.Y2 * 0.6, pos.Z + box.Z1);
        dust.AddPos.Set(box.Width, box.Height * 0.4, box.Length);

        world.SpawnParticles(dust);
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
    {
        return new[]
        {
            new WorldInteraction
            {
                ActionLangCode = "livestockwelfare:heldhelp-groom",
                MouseButton = EnumMouseButton.Right,
                HotKeyCode = "shift"
            }
        };
    }
}
