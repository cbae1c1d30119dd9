/*
 * Checks the weather-welfare behaviour by driving a test harness world through heat, rain, snow,
 * cold and night, then reading back the entity's watched attributes, AI task state and info text.
 * Each test builds its own harness, sets the world's weather, spawns a sheep and runs the server
 * for set seconds before asserting. Some tests place plank roofs or closed huts to compare open,
 * roofed and enclosed animals.
 */
using System.Reflection;
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

public class WeatherTests
{
    /// <summary>
    /// Flags are distinct powers of two, so the condition value combines them with OR. The
    /// assertions mask with &amp; so that bits these tests don't check are ignored.
    /// </summary>
    const int Wet = 1, Snowed = 2, Cold = 4, Hot = 8, NoAppetite = 256, SleepingOutside = 512;

    static int Conditions(Entity e) => e.WatchedAttributes.GetInt("lwWeatherConditions");
    static float Stress(Entity e) => e.WatchedAttributes.GetFloat("lwWeatherStress");

    /// A closed plank shell with a 3x2x3 hollow whose middle is at the given offset.
    static void BuildHut(Harness h, int dx, int dz)
    {
        // Fills a 5x4x5 box of planks from y=-1 to y=2. The cells with |x|≤1, |z|≤1 and y of 0 or
        // 1 get null instead, which leaves a 3x2x3 hollow with a floor, walls and a roof around
        // it.
        for (int x = -2; x <= 2; x++)
            for (int y = -1; y <= 2; y++)
                for (int z = -2; z <= 2; z++)
                    h.Place(Math.Abs(x) <= 1 && Math.Abs(z) <= 1 && y is 0 or 1 ? null : "game:planks-aged-ud", dx + x, y, dz + z);
    }

    static void BuildRoof(Harness h, int dx, int dz)
    {
        // Lays a single 5x5 plank layer at y=2 with no walls, so the space below is covered but
        // open at the sides.
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++) h.Place("game:planks-aged-ud", dx + x, 2, dz + z);
    }

    [Fact]
    public void HeatInTheSunStressesTakesTheAppetiteAndLaysTheAnimalDown()
    {
        using var h = new Harness("{ \"Weather\": { \"HeatLieDownChance\": 1 } }");
        h.World.Temperature = 35;
        h.World.Calendar.Add(3);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.World.BlockAccessor.GetBlockEntity<BlockEntityTrough>(h.Place("game:trough", 3, 0, 0)).Inventory[0].Itemstack = h.Stack("game:grain-flax", 8);
        h.Server.RunFor(5.5);

        Assert.Equal(Hot | NoAppetite, Conditions(ewe) & (Hot | NoAppetite));
        var manager = ewe.GetBehavior<EntityBehaviorTaskAI>().TaskManager;
        var trough = manager.AllTasks.OfType<AiTaskSeekFoodAndEat>().Single();
        Assert.True(trough.ShouldExecute());
        // The task's own check passes, but the manager's private gate is invoked by reflection and
        // must refuse it. No appetite blocks eating even though the trough holds grain.
        Assert.False((bool)typeof(AiTaskManager).GetMethod("ShouldExecuteTask", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { trough }));

        h.World.Calendar.Add(24);
        h.Server.RunFor(10.5);
        // The expected value is 8·0.06·(1−e⁻²) ≈ 0.48·0.865 ≈ 0.415, which is the 42% the info
        // text reports.
        Assert.Equal(8 * 0.06 * (1 - Math.Exp(-2)), Stress(ewe), 3);
        Assert.True(ewe.GetBehavior<EntityBehaviorLivestockHygiene>().IsHeldStill);
        Assert.Contains("Hot in the sun, No appetite (stress 42%)", ewe.GetInfoText());

        // The config is a static object, so the next update should clear every condition bit.
        livestockwelfareModSystem.Config.Weather.Enabled = false;
        h.Server.RunFor(5.5);
        Assert.Equal(0, Conditions(ewe));
    }

    [Fact]
    public void RainSnowColdAndNightAreTold()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.World.Rainfall = 0.5f;
        h.Server.RunFor(5.5);
        Assert.Equal(Wet, Conditions(ewe) & (Wet | Snowed));

        h.World.Temperature = -15;
        h.Server.RunFor(5.5);
        // With rain still falling at −15, Snowed appears and Wet is expected to be gone, since Wet
        // is included in the mask.
        Assert.Equal(Snowed | Cold, Conditions(ewe) & (Wet | Snowed | Cold));
        Assert.Contains("Snowed on, Cold", ewe.GetInfoText());

        h.World.Rainfall = 0;
        h.World.Temperature = 15;
        h.World.Calendar.Add(14);
        h.Server.RunFor(5.5);
        Assert.Equal(SleepingOutside, Conditions(ewe) & SleepingOutside);
    }

    [Fact]
    public void ARoofHalvesTheColdAndARoomKeepsItOut()
    {
        using var h = new Harness();
        h.World.Temperature = -15;
        var open = h.Spawn("game:sheep-bighorn-adult-female");
        BuildRoof(h, 10, 0);
        var roofed = h.Spawn("game:sheep-bighorn-adult-female", 10);
        BuildHut(h, -10, 0);
        var housed = h.Spawn("game:sheep-bighorn-adult-female", -10);
        h.Server.RunFor(5.5);
        h.Day();

        // Open stress is 5·0.05·(1−e⁻²) ≈ 0.216. The roofed sheep should get half, about 0.108,
        // and the sheep inside the closed hut none at all.
        double cold = 5 * 0.05 * (1 - Math.Exp(-2));
        Assert.Equal(cold, Stress(open), 3);
        Assert.Equal(cold / 2, Stress(roofed), 3);
        Assert.Equal(0, Stress(housed));
        Assert.Contains("Indoors", housed.GetInfoText());
    }

    [Fact]
    public void HighStressBlocksBreedingAndRegenAndHarmsKeptAnimals()
    {
        using var h = new Harness("{ \"Weather\": { \"NoBreedingAboveStress\": 0.2, \"HarmAboveStress\": 0.3 } }");
        h.World.Temperature = -30;
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(5.5);
        h.Day();

        Assert.True(ewe.WatchedAttributes.GetTreeAttribute("multiply").GetDouble("totalDaysCooldownUntil") > h.World.Calendar.TotalDays);
        Assert.Equal(0, ewe.WatchedAttributes.GetFloat("regenSpeed"));
        // One day above HarmAboveStress (0.3) at −30 should leave health at exactly 18.
        Assert.Equal(18, ewe.GetBehavior<EntityBehaviorHealth>().Health, 2);
    }

    [Fact]
    public void PettingCalmsOncePerCooldownAndTheAnimalSits()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female", 1);
        ewe.WatchedAttributes.SetFloat("lwWeatherStress", 0.5f);
        var player = h.Join();

        player.Interact(ewe, EnumInteractMode.Interact);
        // One petting lowers stress from 0.5 to 0.3 and records the current total hours as the
        // petting time.
        Assert.Equal(0.3f, Stress(ewe), 3);
        Assert.Equal(h.World.Calendar.TotalHours, ewe.WatchedAttributes.GetDouble("lwLastPettedHours"));
        Assert.NotEmpty(h.World.Particles);
        Assert.True(ewe.AnimManager.IsAnimationActive("sit"));
        h.Server.RunFor(5.5);
        Assert.False(ewe.AnimManager.IsAnimationActive("sit"));

        // A second petting within the cooldown leaves stress at 0.3.
        player.Interact(ewe, EnumInteractMode.Interact);
        Assert.Equal(0.3f, Stress(ewe), 3);
    }

    /// <summary>
    /// The rain map height is above the entity only when some block over it would stop rain.
    /// </summary>
    static bool UnderRoof(Harness h, Entity e) => h.World.BlockAccessor.GetRainMapHeightAt(e.Pos.AsBlockPos) > e.Pos.Y;

    static bool Sheltering(Entity e) => e.GetBehavior<EntityBehaviorTaskAI>().TaskManager.ActiveTask is AiTaskLivestockSeekShelter;

    [Fact]
    public void InTheRainASheepWalksUnderARoofAndStaysTillItClears()
    {
        using var h = new Harness();
        BuildRoof(h, 8, 0);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.World.Rainfall = 0.5f;
        // 45 seconds gives the sheep time to walk to the roof 8 blocks away, and 60 more must not
        // make it leave.
        h.Server.RunFor(45);
        Assert.True(UnderRoof(h, ewe));
        Assert.True(Sheltering(ewe));

        h.Server.RunFor(60);
        Assert.True(UnderRoof(h, ewe) && Sheltering(ewe));

        h.World.Rainfall = 0;
        // Once the rain stops, the shelter task should end within 6 seconds.
        h.Server.RunFor(6);
        Assert.False(Sheltering(ewe));
    }

    [Fact]
    public void AtNightASheepSleepsUnderARoof()
    {
        using var h = new Harness();
        BuildRoof(h, -8, 0);
        h.World.Calendar.Add(14);
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(45);
        Assert.True(UnderRoof(h, ewe));
        Assert.True(ewe.AnimManager.IsAnimationActive("sleep"));
    }
}
