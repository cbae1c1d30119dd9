/*
 * Client-side tests that start a ServerMain on the client side with the mod folder loaded. They
 * set the synced watched attributes by hand and check what the client draws: mud-crusted texture
 * copies in the atlas, fly particles, the lamb's mouth item at reduced scale, and the help,
 * refusals, dust and animations of hand feeding and grooming.
 */
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Server;
using Xunit;

/// The stand-in client with the mod folder loaded; attributes the server would sync are set by hand.
public sealed class Client : IDisposable
{
    /// <summary>
    /// The temp folder serves as the data path and Harness.ModFolder as the only mod folder.
    /// Console output is off and the side is Client.
    /// </summary>
    public readonly ServerMain Main = new(Path.GetTempPath(), new[] { Harness.ModFolder }, toConsole: false, EnumAppSide.Client);
    public Client() { Main.Start(); }
    public ClientAPI Api => (ClientAPI)Main.Api;
    public ServerWorld World => Main.World;

    public Entity Spawn(string code, double dx = 0)
    {
        Entity entity = World.CreateEntity(World.GetEntityType(new AssetLocation(code)));
        // The spawn point is the middle of a block one above the surface. dx spreads animals along
        // X so they stay apart.
        entity.Pos.SetPos(512.5 + dx, World.SurfaceY + 1, 512.5);
        World.SpawnEntity(entity);
        return entity;
    }

    public Player Join(ItemStack held)
    {
        var player = (Player)Api.Join(new ClientPlayer("Ann"));
        player.Entity.RightHandItemSlot.Itemstack = held;
        // Every joined test player is holding sneak.
        player.Entity.Controls.ShiftKey = true;
        return player;
    }

    public ItemStack Stack(string code, int size = 1) => new(World.GetItem(new AssetLocation(code)), size);

    public void Dispose() => Main.Stop();
}

public class ClientTests
{
    /// <summary>
    /// Atlas code prefix for the dirty copies of the bighorn female skin; the dirt stage number is
    /// appended.
    /// </summary>
    const string SheepSkin = "livestockwelfare:dirty/game_entity/animal/mammal/hooved/sheep/bighorn/female-";

    /// <summary>
    /// Counts the atlas insertions made under one code, which shows whether a stage texture was
    /// added once and then shared.
    /// </summary>
    static int Inserts(Client c, string code) => c.Api.Atlas.Inserted.Count(i => i.Code.ToString() == code);

    [Fact]
    public void DirtyAnimalsAreDrawnWithMudCrustedCopiesOfTheirTextures()
    {
        using var c = new Client();
        var ewe = c.Spawn("game:sheep-bighorn-adult-female");
        var clean = c.Spawn("game:sheep-bighorn-adult-female", 3);
        var own = ewe.TextureSource["skin"];

        ewe.WatchedAttributes.SetFloat("lwFilth", 0.5f);
        // A filth of 0.5 maps to stage 1 and modifies the shape exactly once.
        Assert.Equal(1, ewe.ShapeModifiedCount);
        int stage1 = c.Api.Atlas.Inserted.FindIndex(i => i.Code.ToString() == SheepSkin + "1");
        Assert.Same(c.Api.Atlas.Positions[stage1], ewe.TextureSource["skin"]);
        var painted = c.Api.Atlas.Inserted[stage1].Bitmap;
        // At least one of the 32x32 pixels must differ from the first inserted bitmap, so the copy
        // really was painted.
        Assert.Contains(Enumerable.Range(0, 32 * 32), i => painted.GetPixel(i % 32, i / 32) != c.Api.Atlas.Inserted[0].Bitmap.GetPixel(i % 32, i / 32));

        ewe.WatchedAttributes.SetFloat("lwFilth", 0.6f);
        // A filth of 0.6 is still stage 1, so the shape is not modified again.
        Assert.Equal(1, ewe.ShapeModifiedCount);
        ewe.WatchedAttributes.SetFloat("lwFilth", 0.95f);
        Assert.Same(c.Api.Atlas.Positions[c.Api.Atlas.Inserted.FindIndex(i => i.Code.ToString() == SheepSkin + "3")], ewe.TextureSource["skin"]);

        clean.WatchedAttributes.SetFloat("lwFilth", 0.95f);
        // A second sheep at the same stage reuses the stage-3 copy instead of inserting another.
        Assert.Equal(1, Inserts(c, SheepSkin + "3"));
        // A newly spawned sheep still gets the original skin, so the dirty copies do not leak into
        // new animals.
        Assert.Same(own, c.Spawn("game:sheep-bighorn-adult-female", 6).TextureSource["skin"]);
    }

    [Fact]
    public void FliesSwarmOnlyAroundFilthyAnimals()
    {
        using var c = new Client();
        var ewe = c.Spawn("game:sheep-bighorn-adult-female");
        ewe.WatchedAttributes.SetFloat("lwFilth", 0.6f);
        c.Main.RunFor(2);
        // At a filth of 0.6 no flies appear over 2 seconds; 0.7 produces 9 or 10 particles over 3
        // seconds.
        Assert.Empty(c.World.Particles);

        ewe.WatchedAttributes.SetFloat("lwFilth", 0.7f);
        c.Main.RunFor(3);
        Assert.InRange(c.World.Particles.Count, 9, 10);
    }

    [Fact]
    public void ALambsMouthFollowsTheSyncedAttributeAndIsDrawnSmall()
    {
        using var c = new Client();
        var lamb = (EntityAgent)c.Spawn("game:sheep-bighorn-baby-female");
        var inventory = new InventoryGeneric(1, "mouth", c.Api);
        inventory[0].Itemstack = c.Stack("game:vegetable-carrot");
        var tree = new TreeAttribute();
        // lwMouth holds a one-slot inventory serialised into a tree, in the form the server would
        // sync.
        inventory.ToTreeAttributes(tree);

        lamb.WatchedAttributes["lwMouth"] = tree;
        Assert.Equal("vegetable-carrot", lamb.LeftHandItemSlot.Itemstack.Collectible.Code.Path);
        // A lamb's mouth item is rendered at 0.35 scale.
        Assert.Equal(0.35f, c.Api.RenderLeftHand(lamb).Transform.Scale);
    }

    [Fact]
    public void HandFeedingAndGroomingShowRefusalsHelpDustAndPlayerAnimations()
    {
        using var c = new Client();
        var bucket = (BlockLiquidContainerBase)c.World.GetBlock(new AssetLocation("game:woodbucket"));
        var milk = new ItemStack(bucket);
        // Fills the wooden bucket with milk, giving the player a held stack that hand feeding
        // accepts.
        bucket.TryPutLiquid(milk, c.Stack("game:milkportion", 1000), 10);
        var player = c.Join(milk);
        var suckling = c.Spawn("game:sheep-bighorn-baby-female", 1);
        var orphan = c.Spawn("game:sheep-bighorn-baby-male", -1);
        // A nursing state of 3 together with low nourishment makes this lamb one the player can
        // hand-feed.
        orphan.WatchedAttributes.SetInt("lwNursingState", 3);
        orphan.WatchedAttributes.SetFloat("lwNourished", 0.3f);

        Assert.True(c.Main.HeldUse(player, suckling, 2));
        // HeldUse returns true even for the suckling, but the lamb refuses and shows this in-game
        // error.
        Assert.Equal("It is still nursing from its mother", Assert.Single(c.Api.IngameErrors));
        Assert.Contains(orphan.GetInteractionHelp(null, null, null), i => i.ActionLangCode == "livestockwelfare:interact-handfeed");
        Assert.Empty(suckling.GetInteractionHelp(null, null, null));
        player.CurrentEntitySelection = new EntitySelection { Entity = orphan };
        // Aiming at the orphan switches the held bucket to the interactstatic third-person
        // animation.
        Assert.Equal("interactstatic", milk.Collectible.GetHeldTpUseAnimation(player.Entity.RightHandItemSlot, player.Entity));

        var grass = c.Stack("game:drygrass", 3);
        player.Entity.RightHandItemSlot.Itemstack = grass;
        var ewe = c.Spawn("game:sheep-bighorn-adult-female", 2);
        ewe.WatchedAttributes.SetFloat("lwFilth", 0.5f);
        Assert.Contains(grass.Collectible.GetHeldInteractionHelp(player.Entity.RightHandItemSlot), i => i.ActionLangCode == "livestockwelfare:heldhelp-groom");
        Assert.True(c.Main.HeldUse(player, ewe, 3));
        Assert.NotEmpty(c.World.Particles);
        Assert.Equal("knifecut", grass.Collectible.GetHeldTpUseAnimation(player.Entity.RightHandItemSlot, player.Entity));
        // Grooming shows dust and the knifecut animation, but filth stays at 0.5 on this client.
        Assert.Equal(0.5f, ewe.WatchedAttributes.GetFloat("lwFilth"));
    }
}
