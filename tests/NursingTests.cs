/*
 * Tests nursing: a lamb gets its mother's id at birth or by adoption, gains nourishment while
 * nursing, changes state when the mother is unwell, away or dead, learns the trough, is slowed and
 * harmed by hunger, and accepts or refuses hand feeding. The shared settings turn thirst off and
 * set sickness and recovery chances to 0 so outcomes stay fixed. Helpers read nourishment from the
 * nursing behavior, the state from "lwNursingState", and whether the AI would run the
 * trough-eating task.
 */
using System.Reflection;
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

public class NursingTests
{
    const string Settings = "{ \"Thirst\": { \"Enabled\": false }, \"Hygiene\": { \"RecoveryChancePerDay\": 0, \"SicknessChancePerDay\": 0 } }";
    /// <summary>
    /// Nursing state values as the tests expect them in lwNursingState.
    /// </summary>
    const int Nursing = 0, MotherUnwell = 1, MotherAway = 2, Orphan = 3;

    static float Nourished(Entity e) => e.GetBehavior<EntityBehaviorLivestockNursing>().Nourished;
    static int State(Entity e) => e.WatchedAttributes.GetInt("lwNursingState");

    /// <summary>
    /// Calls the task manager's non-public ShouldExecuteTask by reflection on the single
    /// AiTaskSeekFoodAndEat task, showing whether the trough task would be allowed right now.
    /// </summary>
    static bool TroughAllowed(Entity lamb)
    {
        var manager = lamb.GetBehavior<EntityBehaviorTaskAI>().TaskManager;
        return (bool)typeof(AiTaskManager).GetMethod("ShouldExecuteTask", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(manager, new object[] { manager.AllTasks.OfType<AiTaskSeekFoodAndEat>().Single() });
    }

    [Fact]
    public void ALambNursesFromItsMotherAndIsOrphanedWhenSheDies()
    {
        using var h = new Harness(Settings);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        // SpawnBorn marks the lamb as born by reproduction where the ewe stands, so her id is set
        // at once; the baby spawned 3 blocks away gets her as mother only after the server runs.
        var lamb = h.SpawnBorn("game:sheep-bighorn-baby-male", ewe);
        var adopted = h.Spawn("game:sheep-bighorn-baby-female", 3);
        Assert.Equal(ewe.EntityId, lamb.WatchedAttributes.GetLong("lwMotherId"));
        h.Server.RunFor(5.5);
        Assert.Equal(ewe.EntityId, adopted.WatchedAttributes.GetLong("lwMotherId"));

        lamb.WatchedAttributes.SetFloat("lwNourished", 0.4f);
        h.Day();
        Assert.Equal(Nursing, State(lamb));
        // A day of nursing closes the gap to 1 by 1 - e^-4: from 0.4 that reaches about 0.4 +
        // 0.6·0.982 ≈ 0.989.
        Assert.Equal(0.4 + 0.6 * (1 - Math.Exp(-4)), Nourished(lamb), 2);

        // Infecting the mother puts the lamb in the unwell state, and its nourishment ends between
        // 0.5 and 0.6.
        ewe.GetBehavior<EntityBehaviorLivestockHygiene>().Infect();
        h.Day();
        Assert.Equal(MotherUnwell, State(lamb));
        Assert.InRange(Nourished(lamb), 0.5, 0.6);

        // Moving the lamb 20 blocks away puts the mother out of reach, and a day away drops
        // nourishment from 0.9 to 0.3.
        lamb.Pos.X += 20;
        lamb.WatchedAttributes.SetFloat("lwNourished", 0.9f);
        h.Day();
        Assert.Equal(MotherAway, State(lamb));
        Assert.Equal(0.3, Nourished(lamb), 2);

        // After the mother dies, an adult spawned beside the lamb does not take her place: it
        // stays orphaned and flagged lwOrphan.
        LivestockUtil.Kill(ewe, LivestockUtil.DiseaseDeathCause);
        lamb.Pos.X -= 20;
        h.Server.RunFor(5.5);
        h.Spawn("game:sheep-bighorn-adult-female", 1);
        h.Server.RunFor(5.5);
        Assert.Equal(Orphan, State(lamb));
        Assert.True(lamb.WatchedAttributes.GetBool("lwOrphan"));
    }

    [Fact]
    public void ALambLearnsTheTroughFromItsMotherAndTroughFoodNourishes()
    {
        using var h = new Harness(Settings);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var lamb = h.SpawnBorn("game:sheep-bighorn-baby-female", ewe);
        h.Server.RunFor(5.5);
        h.Day();
        // After one day with its mother the lamb may not use the trough yet; after a second it has
        // learned to.
        Assert.False(TroughAllowed(lamb));
        h.Day();
        Assert.True(lamb.WatchedAttributes.GetBool("lwKnowsTrough"));
        Assert.True(TroughAllowed(lamb));

        LivestockUtil.Kill(ewe, LivestockUtil.DiseaseDeathCause);
        h.Server.RunFor(5.5);
        lamb.WatchedAttributes.SetFloat("lwNourished", 0.3f);
        var trough = h.World.BlockAccessor.GetBlockEntity<BlockEntityTrough>(h.Place("game:trough", 4, 0, 0));
        trough.Inventory[0].Itemstack = h.Stack("game:grain-flax", 8);
        // Thirty seconds lets the orphan reach the trough 4 blocks away and eat one of the 8
        // grains; one more game hour then brings nourishment to 1.
        h.Server.RunFor(30);
        Assert.Equal(7, trough.Inventory[0].StackSize);
        h.World.Calendar.Add(1);
        h.Server.RunFor(5.5);
        Assert.Equal(1, Nourished(lamb));
    }

    [Fact]
    public void ASickMotherInfectsAndHungerSlowsGrowthThenHarms()
    {
        // SickMotherContagionPerDay 1 makes the sick mother pass the illness to her lamb within a
        // day.
        using var h = new Harness("{ \"Thirst\": { \"Enabled\": false }, \"Hygiene\": { \"RecoveryChancePerDay\": 0, \"SicknessChancePerDay\": 0 }, \"Babies\": { \"SickMotherContagionPerDay\": 1 } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var lamb = h.SpawnBorn("game:sheep-bighorn-baby-female", ewe);
        h.Server.RunFor(5.5);
        ewe.GetBehavior<EntityBehaviorLivestockHygiene>().Infect();
        h.Day();
        Assert.True(lamb.WatchedAttributes.GetBool("lwSick"));

        // This lamb, 40 blocks away, has no mother; time is frozen so only the calendar steps the
        // test makes advance it.
        var orphan = h.Spawn("game:sheep-bighorn-baby-male", 40);
        h.World.GameCalendar.SpeedOfTime = 0;
        h.Server.RunFor(5.5);
        double grow = orphan.WatchedAttributes.GetTreeAttribute("grow").GetDouble("timeSpawned");
        orphan.WatchedAttributes.SetFloat("lwNourished", 0.25f);
        h.World.Calendar.Add(1);
        h.Server.RunFor(5.5);
        float n = Nourished(orphan);
        // One game day lowers nourishment from 0.25 to 0.225.
        Assert.Equal(0.225f, n, 4);
        // Hunger below 0.5 holds growth back by moving timeSpawned forward by 1 - n/0.5 days, here
        // 1 - 0.225/0.5 = 0.55, while regeneration stays at 1.
        Assert.Equal(grow + (1 - n / 0.5), orphan.WatchedAttributes.GetTreeAttribute("grow").GetDouble("timeSpawned"), 4);
        Assert.Equal(1, orphan.WatchedAttributes.GetFloat("regenSpeed", 1));

        orphan.WatchedAttributes.SetFloat("lwNourished", 0.1f);
        h.World.Calendar.Add(12);
        h.Server.RunFor(5.5);
        // At 0.1, half a day stops regeneration and leaves the lamb at 9 health.
        Assert.Equal(0, orphan.WatchedAttributes.GetFloat("regenSpeed"));
        Assert.Equal(9, orphan.GetBehavior<EntityBehaviorHealth>().Health, 3);
    }

    /// <summary>
    /// Builds a wood bucket stack and asks TryPutLiquid to put 10 litres of milk into it.
    /// </summary>
    static ItemStack MilkBucket(Harness h)
    {
        var bucket = (BlockLiquidContainerBase)h.World.GetBlock(new AssetLocation("game:woodbucket"));
        var stack = new ItemStack(bucket);
        bucket.TryPutLiquid(stack, h.Stack("game:milkportion", 10000), 10);
        return stack;
    }

    [Fact]
    public void AHungryLambIsHandFedMilkAndFoodAndLearnsTheTrough()
    {
        using var h = new Harness(Settings);
        var lamb = h.Spawn("game:sheep-bighorn-baby-female", 1);
        lamb.WatchedAttributes.SetFloat("lwNourished", 0.2f);
        h.Server.RunFor(5.5);
        var player = h.Join(MilkBucket(h));
        player.Entity.Controls.ShiftKey = true;
        var hand = player.Entity.RightHandItemSlot;

        // One milk feed takes 0.5 litres and raises nourishment by 0.35, from 0.2 to 0.55; the
        // chat line counts the feedings left before the trough is learned.
        Assert.True(h.Server.HeldUse(player, lamb, 2));
        Assert.Equal(0.55f, Nourished(lamb), 3);
        Assert.Equal(9.5f, ((BlockLiquidContainerBase)hand.Itemstack.Collectible).GetCurrentLitres(hand.Itemstack), 3);
        Assert.Equal("Bighorn lamb (female) was fed: nourished 20% -> 55%. 2 more feedings and it learns to eat from the trough.", player.Chat.Last());

        // A carrot adds 0.2 and uses one from the stack; it shows in the lamb's left hand with the
        // eat animation and an lwMouth tree.
        hand.Itemstack = h.Stack("game:vegetable-carrot", 5);
        h.Server.HeldUse(player, lamb, 2);
        Assert.Equal(0.75f, Nourished(lamb), 3);
        Assert.Equal(4, hand.StackSize);
        var agent = (EntityAgent)lamb;
        Assert.Equal("vegetable-carrot", agent.LeftHandItemSlot.Itemstack.Collectible.Code.Path);
        Assert.NotNull(lamb.WatchedAttributes.GetTreeAttribute("lwMouth"));
        Assert.True(lamb.AnimManager.IsAnimationActive("eat"));

        // In creative the grain is not used up but still feeds, 0.75 to 0.95, and as the third
        // feeding it teaches the trough.
        player.WorldData.CurrentGameMode = EnumGameMode.Creative;
        hand.Itemstack = h.Stack("game:grain-flax", 4);
        h.Server.HeldUse(player, lamb, 2);
        Assert.Equal(0.95f, Nourished(lamb), 3);
        Assert.Equal(4, hand.StackSize);
        Assert.EndsWith("It has learned to eat from the trough.", player.Chat.Last());
        Assert.True(lamb.WatchedAttributes.GetBool("lwKnowsTrough"));

        // Unloading and loading the lamb keeps the grain in its mouth, and one more second of
        // running empties it.
        var reloaded = (EntityAgent)h.World.LoadEntity(h.World.UnloadEntity(lamb));
        Assert.Equal("grain-flax", reloaded.LeftHandItemSlot.Itemstack.Collectible.Code.Path);
        h.Server.RunFor(1);
        Assert.True(reloaded.LeftHandItemSlot.Empty);
    }

    [Fact]
    public void TheMouthEmptiesAfterChewing()
    {
        using var h = new Harness(Settings);
        var lamb = (EntityAgent)h.Spawn("game:sheep-bighorn-baby-female", 1);
        lamb.WatchedAttributes.SetFloat("lwNourished", 0.2f);
        h.Server.RunFor(5.5);
        var player = h.Join(h.Stack("game:vegetable-carrot", 5));
        player.Entity.Controls.ShiftKey = true;
        h.Server.HeldUse(player, lamb, 2);

        // Chewing ends between 7 and 8.1 seconds: the carrot is still held at 7 and gone by 8.1,
        // with no mouth slots left.
        h.Server.RunFor(7);
        Assert.False(lamb.LeftHandItemSlot.Empty);
        h.Server.RunFor(1.1);
        Assert.True(lamb.LeftHandItemSlot.Empty);
        Assert.Equal(0, lamb.WatchedAttributes.GetTreeAttribute("lwMouth").GetTreeAttribute("slots").Count);
    }

    [Fact]
    public void NursingFullAndOutOfDietRefuseHandFeeding()
    {
        using var h = new Harness(Settings);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var suckling = h.SpawnBorn("game:sheep-bighorn-baby-female", ewe);
        var full = h.Spawn("game:sheep-bighorn-baby-male", 30);
        var hungry = h.Spawn("game:sheep-bighorn-baby-male", -30);
        suckling.WatchedAttributes.SetFloat("lwNourished", 0.2f);
        hungry.WatchedAttributes.SetFloat("lwNourished", 0.2f);
        h.Server.RunFor(5.5);
        var player = h.Join(h.Stack("game:vegetable-carrot", 5));
        player.Entity.Controls.ShiftKey = true;

        // A nursing lamb is refused as suckling and a lamb whose nourishment was not lowered as
        // full; HeldUse still returns true but feeds nothing and uses no carrot.
        Assert.Equal("livestockwelfare:handfeed-suckling", suckling.GetBehavior<EntityBehaviorLivestockNursing>().HandFeedRefusal);
        Assert.Equal("livestockwelfare:handfeed-full", full.GetBehavior<EntityBehaviorLivestockNursing>().HandFeedRefusal);
        Assert.True(h.Server.HeldUse(player, suckling, 2));
        h.Server.HeldUse(player, full, 2);
        Assert.Equal(0.2f, Nourished(suckling));
        Assert.Equal(5, player.Entity.RightHandItemSlot.StackSize);

        // Dry grass is not in the diet and shift is released, so HeldUse returns false and no chat
        // line is sent.
        player.Entity.RightHandItemSlot.Itemstack = h.Stack("game:drygrass", 5);
        player.Entity.Controls.ShiftKey = false;
        Assert.False(h.Server.HeldUse(player, hungry, 2));
        Assert.Equal(0.2f, Nourished(hungry));
        Assert.Empty(player.Chat);
    }
}
