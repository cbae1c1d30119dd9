/*
 * Tests thirst: how fast it rises with warmth and sun, drinking from still water or barrels,
 * refusing sealed barrels and boiling water, the penalties of full thirst, and walking to water.
 * Most tests freeze the calendar so thirst changes only by the hours the test adds, and Hours then
 * gives the hourly updates server time to catch up.
 */
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

public class ThirstTests
{
    static float Thirst(Entity e) => e.WatchedAttributes.GetFloat("lwThirst");

    /// <summary>
    /// Places a barrel and fills its slot 1 with the liquid at 100 portions per litre, 50 litres by
    /// default.
    /// </summary>
    static BlockEntityBarrel Barrel(Harness h, int dx, int dz, string liquid = "game:waterportion", int litres = 50)
    {
        var barrel = h.World.BlockAccessor.GetBlockEntity<BlockEntityBarrel>(h.Place("game:barrel", dx, 0, dz));
        barrel.Inventory[1].Itemstack = h.Stack(liquid, litres * 100);
        return barrel;
    }

    /// A harness whose calendar moves only when a test moves it.
    static Harness Timeless(string settings = null)
    {
        var h = new Harness(settings);
        h.World.GameCalendar.SpeedOfTime = 0;
        return h;
    }

    static void Hours(Harness h, float hours)
    {
        h.World.Calendar.Add(hours);
        h.Server.RunFor(5.5);
    }

    [Fact]
    public void ThirstGrowsFasterInTheWarmthAndTheSun()
    {
        using var h = Timeless();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(5.5);

        // 0.8 a day at 15 °C, 1.5 times that at 25 °C, and twice that again times 1.5 in the midday sun at 30 °C.
        Hours(h, 2);
        // Two hours at 0.8 a day add 0.8/12; at 25 °C the next two add 1.5 times that, and at 30
        // °C in the sun 3 times, 5.5 shares in all, about 0.367, shown as 37%.
        Assert.Equal(0.8f / 12, Thirst(ewe), 4);
        h.World.Temperature = 25;
        Hours(h, 2);
        Assert.Equal(0.8f / 12 * 2.5f, Thirst(ewe), 4);
        h.World.Temperature = 30;
        Hours(h, 2);
        Assert.Equal(0.8f / 12 * 5.5f, Thirst(ewe), 4);
        Assert.Equal("Thirst: 37% (thirsty)", ewe.GetBehavior<EntityBehaviorLivestockThirst>().StatusText("en"));
    }

    [Fact]
    public void AnimalsDrinkWaterInReachOrFromTheNearestBarrelByTheirThirst()
    {
        // With walking off, animals drink only water already in reach.
        using var h = Timeless("{ \"Thirst\": { \"WalkToWater\": false } }");
        var pond = h.Spawn("game:sheep-bighorn-adult-female");
        h.Place("game:water-still-7", 2, -1, 0);
        var full = h.Spawn("game:sheep-bighorn-adult-female", 30);
        var bigBarrel = Barrel(h, 32, 0);
        var scarce = h.Spawn("game:sheep-bighorn-adult-female", -30);
        // The small barrel holds only 35 portions, 0.35 litres, too little to quench the third
        // sheep.
        var smallBarrel = Barrel(h, -32, 0, litres: 0);
        smallBarrel.Inventory[1].Itemstack.StackSize = 35;
        h.Server.RunFor(5.5);
        foreach (var e in new[] { pond, full, scarce }) e.WatchedAttributes.SetFloat("lwThirst", 0.7f);

        Hours(h, 1);
        // Thirst after the hour is 0.7 + 0.8/24 ≈ 0.733; a full drink takes ceil(73.3) = 74
        // portions, so the big barrel falls from 5000 to 4926.
        float thirst = 0.7f + 0.8f / 24;
        Assert.Equal(0, Thirst(pond));
        Assert.Equal(0, Thirst(full));
        Assert.Equal(5000 - (int)Math.Ceiling(thirst * 100), bigBarrel.Inventory[1].StackSize);
        // The 35 of 74 portions lower thirst in proportion, 0.733·(1 - 35/74) ≈ 0.386, and empty
        // the small barrel.
        Assert.Equal(thirst * (1 - 35.0 / Math.Ceiling(thirst * 100)), Thirst(scarce), 3);
        Assert.True(smallBarrel.Inventory[1].Empty);
        Assert.Equal("Water: water-still-7 at 2, -1, 0", pond.GetBehavior<EntityBehaviorLivestockThirst>().WaterSourceText("en"));
        // The 4926 portions left read as 49.3 litres.
        Assert.Equal("Water: 49.3 litres in a container", full.GetBehavior<EntityBehaviorLivestockThirst>().WaterSourceText("en"));
    }

    [Fact]
    public void SealedBarrelsAndBoilingWaterAreNotDrunk()
    {
        using var h = Timeless("{ \"Thirst\": { \"WalkToWater\": false } }");
        var sealedOff = h.Spawn("game:sheep-bighorn-adult-female");
        Barrel(h, 2, 0).Sealed = true;
        var boiling = h.Spawn("game:sheep-bighorn-adult-female", 30);
        h.Place("game:boilingwater-still-7", 32, -1, 0);
        var hotBarrel = h.Spawn("game:sheep-bighorn-adult-female", -30);
        Barrel(h, -32, 0, "game:boilingwaterportion");
        h.Server.RunFor(5.5);
        foreach (var e in new[] { sealedOff, boiling, hotBarrel }) e.WatchedAttributes.SetFloat("lwThirst", 0.7f);

        Hours(h, 1);
        // None of the three could drink, so each one's thirst rose above 0.7.
        foreach (var e in new[] { sealedOff, boiling, hotBarrel }) Assert.True(Thirst(e) > 0.7f);
        Assert.Equal("No water within 6 blocks", sealedOff.GetBehavior<EntityBehaviorLivestockThirst>().WaterSourceText("en"));
        Assert.Equal("Only undrinkable water within 6 blocks", boiling.GetBehavior<EntityBehaviorLivestockThirst>().WaterSourceText("en"));
        Assert.Equal("Only undrinkable water within 6 blocks", hotBarrel.GetBehavior<EntityBehaviorLivestockThirst>().WaterSourceText("en"));
    }

    [Fact]
    public void AParchedKeptAnimalCannotBreedOrHealAndIsHarmed()
    {
        // ThirstCanKill false keeps a parched animal from being killed, however long it goes
        // without water.
        using var h = Timeless("{ \"Safety\": { \"ThirstCanKill\": false } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(5.5);
        ewe.WatchedAttributes.SetFloat("lwThirst", 1);

        // Eight fully parched hours block breeding, stop regeneration and take 1 health, from 20
        // to 19.
        Hours(h, 8);
        Assert.True(ewe.WatchedAttributes.GetTreeAttribute("multiply").GetDouble("totalDaysCooldownUntil") > h.World.Calendar.TotalDays);
        Assert.Equal(0, ewe.WatchedAttributes.GetFloat("regenSpeed"));
        Assert.Equal(19, ewe.GetBehavior<EntityBehaviorHealth>().Health, 3);

        // At 1 health, eight more parched hours leave it at 1 and alive.
        ewe.GetBehavior<EntityBehaviorHealth>().Health = 1;
        Hours(h, 8);
        Assert.Equal(1, ewe.GetBehavior<EntityBehaviorHealth>().Health);
        Assert.True(ewe.Alive);
    }

    /// Runs until the animal's thirst falls, telling whether it played eat on the way.
    static bool RunUntilItDrinks(Harness h, Entity e)
    {
        // Polls every half second for at most 120 steps, 60 seconds, until thirst drops below its
        // starting value, noting whether eat played along the way.
        float before = Thirst(e);
        bool ate = false;
        for (int i = 0; i < 120 && Thirst(e) >= before; i++)
        {
            h.Server.RunFor(0.5);
            ate |= e.AnimManager.IsAnimationActive("eat");
        }
        return ate;
    }

    [Fact]
    public void AThirstySheepWalksToABarrelAndDrinks()
    {
        // Time runs here and walking is on, so the sheep must walk to the barrel 9 blocks west.
        using var h = new Harness();
        var barrel = Barrel(h, -9, 0);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        ewe.WatchedAttributes.SetFloat("lwThirst", 0.5f);

        Assert.True(RunUntilItDrinks(h, ewe));
        Assert.True(Thirst(ewe) < 0.5f);
        Assert.True(barrel.Inventory[1].StackSize < 5000);
        // Place puts the barrel at x 503, so the ewe must stop beside it, between 503.5 and 506.
        Assert.InRange(ewe.Pos.X, 503.5, 506);
    }

    [Fact]
    public void AThirstyHenWalksToTheBankOfAPondAndDrinks()
    {
        using var h = new Harness();
        // Digs a 3×3 pond two blocks deep at x and z 0 to 2; the hen starts 7 blocks along z from
        // the spawn column.
        for (int x = 0; x < 3; x++)
            for (int z = 0; z < 3; z++)
                foreach (int dy in new[] { -1, -2 }) h.Place("game:water-still-7", x, dy, z);
        var hen = h.Spawn("game:chicken-hen", 1, 7);
        hen.WatchedAttributes.SetFloat("lwThirst", 0.5f);

        RunUntilItDrinks(h, hen);
        Assert.Equal(0, Thirst(hen));
        // The hen must drink to 0 and stand on the bank between z 515 and 516.5, past the pond's
        // last row at z 514.
        Assert.InRange(hen.Pos.Z, 515, 516.5);
    }
}
