/*
 * Drives the harness through game days to check the hygiene behavior: filth approaching a target
 * set by nearby muck, droppings, rot and crowding, kept animals leaving muck, sickness spreading,
 * harming, collapsing and ending in immunity, shovel hits shoving, dry-grass grooming, and muck
 * breaking when its ground is dug out. Each test writes settings into the harness so that the
 * random chances it depends on are pinned to 0 or 1. Filth reads the "lwFilth" watched attribute.
 */
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

public class HygieneTests
{
    static float Filth(Entity e) => e.WatchedAttributes.GetFloat("lwFilth");

    [Fact]
    public void FilthFollowsTheDirtAroundAndCrowding()
    {
        // Muck and sickness chances at 0 remove randomness, one free animal makes the third sheep
        // count as crowding, and planks are listed as droppings so the one planks block counts as
        // a dropping.
        using var h = new Harness("{ \"Hygiene\": { \"MuckChancePerDay\": 0, \"SicknessChancePerDay\": 0, \"CrowdingFreeAnimals\": 1, \"DroppingBlockCodes\": [\"game:planks-*\"] } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Spawn("game:sheep-bighorn-adult-female", 1, 1);
        h.Spawn("game:sheep-bighorn-adult-male", -1, 1);
        h.Place("livestockwelfare:muck-4", 2, 0, 0);
        h.Place("game:planks-aged-ud", 0, 0, 2);
        var storage = h.World.BlockAccessor.GetBlockEntity<BlockEntityGroundStorage>(h.Place("game:groundstorage", -2, 0, 0));
        storage.Inventory[0].Itemstack = h.Stack("game:rot", 5);
        // Rot stored on the ground (5) and loose beside the ewe (3) make up the 8 rot in the
        // target.
        h.World.SpawnItemEntity(h.Stack("game:rot", 3), ewe.Pos.XYZ.Add(1, 0, -1));
        // The hen and the lamb stand 20 blocks away on either side, away from the dirt around the
        // ewe.
        var hen = h.Spawn("game:chicken-hen", 20);
        hen.WatchedAttributes.SetFloat("lwFilth", 0.8f);
        var lamb = h.Spawn("game:sheep-bighorn-baby-female", -20);
        lamb.WatchedAttributes.SetFloat("lwFilth", 0.5f);

        h.Server.RunFor(5.5);
        h.Day();

        // 4 muck levels, 1 dropping, 8 rot and 1 animal beyond the free one, approached over a day.
        double target = 4 * 0.03 + 0.05 + 8 * 0.01 + 0.1;
        // Filth closes the gap to its target exponentially, covering 1 - e^-1 of it in a day:
        // target 0.12 + 0.05 + 0.08 + 0.1 = 0.35, so about 0.221 from a start of 0.
        Assert.Equal(target * (1 - Math.Exp(-1)), Filth(ewe), 3);
        // The hen, with no dirt around it, falls from 0.8 to 0.8·e^-2, about 0.108, which the
        // assert treats as decaying at twice the ewe's rate.
        Assert.Equal(0.8 * Math.Exp(-2), Filth(hen), 3);
        Assert.Equal(0, Filth(lamb));
    }

    [Fact]
    public void KeptAnimalsLeaveMuckThatRisesOnSolidGround()
    {
        // Thirst is off so it plays no part, and muck chance 1 lays one level per day.
        using var h = new Harness("{ \"Thirst\": { \"Enabled\": false }, \"Hygiene\": { \"MuckChancePerDay\": 1, \"SicknessChancePerDay\": 0 } }");
        h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(5.5);
        h.Day(10);

        var levels = new List<int>();
        // Gathers the muck level of every mod block in the 3×3 area around 512, 512 at y 101,
        // parsed from the last code part such as "muck-2".
        h.World.BlockAccessor.WalkBlocks(new(511, 101, 511), new(513, 101, 513), (block, x, y, z) =>
        {
            if (block.Code.Domain == "livestockwelfare") levels.Add(int.Parse(block.LastCodePart()));
        });
        // Ten days at chance 1 give ten levels in all; a block at 2 or more shows muck rising in
        // place, and none may go past 4.
        Assert.Equal(10, levels.Sum());
        Assert.Contains(levels, l => l >= 2);
        Assert.True(levels.Max() <= 4);
    }

    [Fact]
    public void SicknessSpreadsHarmsCollapsesAndEndsInImmunity()
    {
        // Sickness and contagion at 1 with recovery at 0 make the course fixed; a muck-1 block
        // beside the ewe counts fully since DirtPerMuckLevel is 1 and the scan radius is 1.
        using var h = new Harness("{ \"Thirst\": { \"Enabled\": false }, \"Hygiene\": { \"MuckChancePerDay\": 0, \"SicknessChancePerDay\": 1, \"ContagionChancePerDay\": 1, \"RecoveryChancePerDay\": 0, \"SickDamagePerDay\": 15, \"DroppingScanRadius\": 1, \"DirtPerMuckLevel\": 1 } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var neighbour = h.Spawn("game:sheep-bighorn-adult-female", 2);
        h.Place("livestockwelfare:muck-1", -1, 0, 0);
        h.Server.RunFor(5.5);

        h.Day();
        // Once sick, regeneration is set to 0 and the breeding cooldown is pushed past the current
        // day.
        Assert.True(ewe.WatchedAttributes.GetBool("lwSick"));
        Assert.Equal(0, ewe.WatchedAttributes.GetFloat("regenSpeed"));
        Assert.True(ewe.WatchedAttributes.GetTreeAttribute("multiply").GetDouble("totalDaysCooldownUntil") > h.World.Calendar.TotalDays);

        h.Day();
        Assert.True(neighbour.WatchedAttributes.GetBool("lwSick"));
        // A day of illness at 15 damage leaves 5 health, and the ewe lies collapsed in the sleep
        // animation, refusing to walk.
        Assert.Equal(5, ewe.GetBehavior<EntityBehaviorHealth>().Health, 3);
        Assert.True(ewe.WatchedAttributes.GetBool("lwCollapsed"));
        Assert.True(ewe.AnimManager.IsAnimationActive("sleep"));
        Assert.False(ewe.AnimManager.StartAnimation("walk"));
        // Flax in a nearby trough checks that a collapsed animal starts no task, not even eating.
        var trough = h.World.BlockAccessor.GetBlockEntity<BlockEntityTrough>(h.Place("game:trough", 0, 0, 3));
        trough.Inventory[0].Itemstack = h.Stack("game:grain-flax", 8);
        h.Server.RunFor(3);
        Assert.Null(ewe.GetBehavior<EntityBehaviorTaskAI>().TaskManager.ActiveTask);

        // The static config is changed while the server runs, turning recovery on and muck dirt
        // off; with filth set to 0 the next day must cure her.
        livestockwelfareModSystem.Config.Hygiene.RecoveryChancePerDay = 1;
        livestockwelfareModSystem.Config.Hygiene.DirtPerMuckLevel = 0;
        ewe.WatchedAttributes.SetFloat("lwFilth", 0);
        h.Day();
        Assert.False(ewe.WatchedAttributes.GetBool("lwSick") || ewe.WatchedAttributes.GetBool("lwCollapsed"));
        Assert.False(ewe.AnimManager.IsAnimationActive("sleep"));
        Assert.Equal(1, ewe.WatchedAttributes.GetFloat("regenSpeed"));
        // Recovery grants immunity for six days from the current day, compared to one decimal.
        Assert.Equal(h.World.Calendar.TotalDays + 6, ewe.WatchedAttributes.GetDouble("lwImmuneUntilDays"), 1);
    }

    [Fact]
    public void AShovelHitShovesInsteadOfHurting()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female", 2);
        var player = h.Join(h.Stack("game:shovel"));

        // A shovel attack leaves health at 20 and pushes the ewe along +x; the same attack
        // bare-handed then lowers health.
        player.Interact(ewe, EnumInteractMode.Attack);
        Assert.Equal(20, ewe.GetBehavior<EntityBehaviorHealth>().Health);
        Assert.True(ewe.Pos.Motion.X > 0);

        player.Entity.RightHandItemSlot.Itemstack = null;
        player.Interact(ewe, EnumInteractMode.Attack);
        Assert.True(ewe.GetBehavior<EntityBehaviorHealth>().Health < 20);
    }

    [Fact]
    public void GroomingWithDryGrassLowersFilthAndMayUseTheGrass()
    {
        // GroomItemUseChance 1 makes each completed groom on a dirty animal use one dry grass.
        using var h = new Harness("{ \"Hygiene\": { \"GroomItemUseChance\": 1 } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female", 1);
        var clean = h.Spawn("game:sheep-bighorn-adult-female", -1);
        ewe.WatchedAttributes.SetFloat("lwFilth", 0.6f);
        var player = h.Join(h.Stack("game:drygrass", 3));
        player.Entity.Controls.ShiftKey = true;

        // HeldUse keeps the interaction going for 3 seconds; a completed groom lowers filth by
        // 0.25, from 0.6 to 0.35, and uses one grass.
        Assert.True(h.Server.HeldUse(player, ewe, 3));
        Assert.Equal(0.35f, Filth(ewe), 3);
        Assert.Equal(2, player.Entity.RightHandItemSlot.StackSize);

        // In creative mode grooming still lowers filth, to 0.1, but the stack stays at 2.
        player.WorldData.CurrentGameMode = EnumGameMode.Creative;
        h.Server.HeldUse(player, ewe, 3);
        Assert.Equal(0.1f, Filth(ewe), 3);
        Assert.Equal(2, player.Entity.RightHandItemSlot.StackSize);

        player.WorldData.CurrentGameMode = EnumGameMode.Survival;
        // Grooming a clean animal leaves its filth at 0 and uses no grass.
        h.Server.HeldUse(player, clean, 3);
        Assert.Equal(0, Filth(clean));
        Assert.Equal(2, player.Entity.RightHandItemSlot.StackSize);

        // Letting go of shift before the end grooms nothing.
        h.Server.Api.Event.RegisterCallback(_ => player.Entity.Controls.ShiftKey = false, 1950);
        h.Server.HeldUse(player, ewe, 3);
        Assert.Equal(0.1f, Filth(ewe), 3);
        Assert.Equal(2, player.Entity.RightHandItemSlot.StackSize);
    }

    [Fact]
    public void MuckBreaksWhenTheGroundUnderItIsDugOut()
    {
        using var h = new Harness();
        var muck = h.Place("livestockwelfare:muck-2", 0, 0, 0);
        // Breaking the block under the muck must remove the muck and drop it as an item whose code
        // path is "muck-2".
        h.World.BlockAccessor.BreakBlock(muck.DownCopy(), null);

        Assert.Equal(0, h.World.BlockAccessor.GetBlock(muck).Id);
        Assert.Contains(h.World.LoadedEntities.Values.OfType<EntityItem>(), e => e.Itemstack.Collectible.Code.Path == "muck-2");
    }
}
