/*
 * Checks that a started server gives livestock the mod's behaviors, AI tasks and hand-feeding, and
 * that the settings file ModConfig/livestockwelfare.json is written with defaults when missing,
 * clamped when out of range, and ignored with an error logged when its JSON is broken.
 */
using livestockwelfare;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LivestockGetTheBehavioursTasksAndHandFeeding()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var lamb = h.Spawn("game:sheep-bighorn-baby-female", 2);

        // Adults carry age, hygiene, shelter and thirst behaviors, while babies also carry nursing
        // and mouth behaviors.
        Assert.True(ewe.HasBehavior<EntityBehaviorLivestockAge>() && ewe.HasBehavior<EntityBehaviorLivestockHygiene>()
            && ewe.HasBehavior<EntityBehaviorLivestockShelter>() && ewe.HasBehavior<EntityBehaviorLivestockThirst>());
        Assert.True(lamb.HasBehavior<EntityBehaviorLivestockNursing>() && lamb.HasBehavior<EntityBehaviorLivestockMouth>());
        var tasks = ewe.GetBehavior<EntityBehaviorTaskAI>().TaskManager.AllTasks;
        Assert.Contains(tasks, t => t is AiTaskLivestockSeekWater);
        Assert.Contains(tasks, t => t is AiTaskLivestockSeekShelter);

        var codes = ewe.Properties.Server.BehaviorsAsJsonObj.Select(b => b["code"].AsString()).ToList();
        // The hygiene behavior must sit directly before health, both in the behavior JSON and in
        // the live Behaviors list.
        Assert.Equal(codes.IndexOf("health") - 1, codes.IndexOf("livestockwelfare.hygiene"));
        Assert.Equal(ewe.Behaviors.FindIndex(b => b is EntityBehaviorHealth) - 1, ewe.Behaviors.FindIndex(b => b is EntityBehaviorLivestockHygiene));

        // Local helper telling whether a collectible has the hand-feed behavior; carrots and the
        // wood bucket do, soil does not.
        bool HandFeeds(CollectibleObject c) => c.CollectibleBehaviors.Any(b => b is CollectibleBehaviorHandFeed);
        Assert.True(HandFeeds(h.World.GetItem(new AssetLocation("game:vegetable-carrot"))));
        Assert.True(HandFeeds(h.World.GetBlock(new AssetLocation("game:woodbucket"))));
        Assert.False(HandFeeds(h.World.GetBlock(new AssetLocation("game:soil"))));
        Assert.Contains(h.World.GetItem(new AssetLocation("game:drygrass")).CollectibleBehaviors, b => b is CollectibleBehaviorGroom);
        // Loading must write no error or warning line to the log.
        Assert.DoesNotContain(h.Log, l => l.StartsWith("[Error]") || l.StartsWith("[Warning]"));
    }
}

public class SettingsTests
{
    /// <summary>
    /// Parses the settings file back from the harness data folder, so each call reads what the mod
    /// wrote at startup.
    /// </summary>
    static JObject Written(Harness h) => JObject.Parse(File.ReadAllText(Path.Combine(h.DataPath, "ModConfig", "livestockwelfare.json")));

    [Fact]
    public void MissingSettingsAreWrittenWithTheDefaults()
    {
        using var h = new Harness();
        // With no file present, the defaults are written: 0.75 for the old age fraction and 64 for
        // the player radius.
        Assert.Equal(0.75, (double)Written(h)["OldAgeFraction"]);
        Assert.Equal(64, (int)Written(h)["Safety"]["PlayerRadius"]);
    }

    [Fact]
    public void OutOfRangeSettingsAreWrittenBackSanitized()
    {
        // 1.5 is out of range and goes back to 0.75, while 1000 is capped at 512, both in the
        // written file and in the live static config.
        using var h = new Harness("{ \"OldAgeFraction\": 1.5, \"Safety\": { \"PlayerRadius\": 1000 } }");
        Assert.Equal(0.75, (double)Written(h)["OldAgeFraction"]);
        Assert.Equal(512, (int)Written(h)["Safety"]["PlayerRadius"]);
        Assert.Equal(512, livestockwelfareModSystem.Config.Safety.PlayerRadius);
    }

    [Fact]
    public void BrokenSettingsLeaveTheDefaultsAndLogAnError()
    {
        // Truncated JSON leaves the radius at its default of 64 and logs an error naming the file.
        using var h = new Harness("{ \"OldAgeFraction\": ");
        Assert.Equal(64, livestockwelfareModSystem.Config.Safety.PlayerRadius);
        Assert.Contains(h.Log, l => l.StartsWith("[Error]") && l.Contains("livestockwelfare.json"));
    }
}
