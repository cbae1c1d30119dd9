/*
 * Tests for the welfare mod's ageing and safety rules, run through a Harness that spawns bighorn
 * sheep, moves the game calendar forward and runs the server so the mod's behaviours react. Each
 * test reads the results back from the sheep's WatchedAttributes, its behaviours or a joined
 * player's chat. The tests cover adult lifespans and birth days across a reload, old-age breeding
 * limits and death, the throttled status chat line, a lamb growing up, and the pause when no
 * player is near. SafetyRuleTests calls LivestockUtil directly to check how kill switches, held
 * hits and chance rolls behave.
 */
using livestockwelfare;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

/// <summary>
/// Every test builds its own Harness in a using, so the world and config are disposed when the test
/// ends.
/// </summary>
public class AgingTests
{
    /// Moves the calendar until the sheep is the given share of its lifespan old, then lets the age check run.
    static void AgeTo(Harness h, Entity sheep, double shareOfLifespan)
    {
        // The sheep's age is the time since lwBirthTotalDays, so only the missing days are added.
        // With a 4-year lifespan, 12 days a year, a share of 0.8 and 10 days already lived:
        // 0.8*4*12 - 10 = 28.4 days, which is 681.6 hours.
        var tree = sheep.WatchedAttributes;
        double days = shareOfLifespan * tree.GetDouble("lwLifespanYears") * h.World.Calendar.DaysPerYear
            - (h.World.Calendar.TotalDays - tree.GetDouble("lwBirthTotalDays"));
        // Calendar.Add takes hours, so the days are multiplied by 24.
        h.World.Calendar.Add((float)(days * 24));
        // The calendar jump alone changes nothing; the server has to run for a while before the
        // behaviours see the new age.
        h.Server.RunFor(6);
    }

    [Fact]
    public void AdultsGetALifespanAndBirthDayThatSurviveReloading()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        // The second argument spawns the lamb a little to the side, so it does not share the ewe's
        // position.
        var lamb = h.Spawn("game:sheep-bighorn-baby-female", 2);

        double lifespan = ewe.WatchedAttributes.GetDouble("lwLifespanYears");
        double birth = ewe.WatchedAttributes.GetDouble("lwBirthTotalDays");
        Assert.InRange(lifespan, 3, 5);
        // A spawned adult is given a birth day at least one year back, with 0.01 days of
        // tolerance.
        Assert.True(birth < h.World.Calendar.TotalDays - h.World.Calendar.DaysPerYear + 0.01);
        Assert.Equal(h.World.Calendar.TotalDays, lamb.WatchedAttributes.GetDouble("lwBirthTotalDays"));
        // Lambs are born now, and a lifespan is only rolled for adults.
        Assert.False(lamb.WatchedAttributes.HasAttribute("lwLifespanYears"));

        h.World.Calendar.Add(48);
        // Unloading and loading again must keep the stored lifespan and birth day, rather than
        // rolling new ones 48 hours later.
        var loaded = h.World.LoadEntity(h.World.UnloadEntity(ewe));
        Assert.Equal(lifespan, loaded.WatchedAttributes.GetDouble("lwLifespanYears"));
        Assert.Equal(birth, loaded.WatchedAttributes.GetDouble("lwBirthTotalDays"));
        Assert.Contains("Age: ", loaded.GetInfoText());
        // A raw "livestockwelfare:" key in the info text would mean a translation lookup fell back
        // to its key.
        Assert.DoesNotContain("livestockwelfare:", loaded.GetInfoText());
    }

    [Fact]
    public void OldSheepCannotBreedAndDieAtTheEndOfTheirLifespan()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");

        AgeTo(h, ewe, 0.8);
        Assert.True(ewe.WatchedAttributes.GetBool("lwOld"));
        // Old age pushes the breeding cooldown at least about a day past the current time.
        Assert.True(ewe.WatchedAttributes.GetTreeAttribute("multiply").GetDouble("totalDaysCooldownUntil") > h.World.Calendar.TotalDays + 0.99);

        AgeTo(h, ewe, 1.01);
        Assert.False(ewe.Alive);
        Assert.Equal(LivestockUtil.OldAgeDeathCause, ewe.WatchedAttributes.GetString("deathByEntity"));
    }

    [Fact]
    public void OldAgeDoesNotKillWhenSwitchedOff()
    {
        // The config JSON passed to the Harness overrides only the named safety switch.
        using var h = new Harness("{ \"Safety\": { \"OldAgeCanKill\": false } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        AgeTo(h, ewe, 1.2);
        Assert.True(ewe.Alive);
        // The sheep is past its lifespan yet still alive, and it is still flagged old.
        Assert.True(ewe.WatchedAttributes.GetBool("lwOld"));
    }

    [Fact]
    public void SneakInteractPostsTheStatusOnceASecond()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var player = h.Server.Api.JoinPlayer("Ann", "en");
        player.Entity.Controls.ShiftKey = true;

        player.Interact(ewe, EnumInteractMode.Interact);
        h.Server.RunFor(0.5);
        // The second sneak interact comes half a second after the first and must not post a second
        // line.
        player.Interact(ewe, EnumInteractMode.Interact);

        string line = Assert.Single(player.Chat);
        Assert.StartsWith("Bighorn ewe: ", line);
        Assert.Contains("Filth: 0%", line);
        Assert.Contains("In the open", line);
        Assert.Contains("Thirst: 0%", line);
        // A freshly spawned sheep is clean and not thirsty, stands in the open and has no water
        // within 6 blocks.
        Assert.Contains("No water within 6 blocks", line);
    }

    [Fact]
    public void AGrownUpLambKeepsItsBirthDaySicknessAndStress()
    {
        using var h = new Harness();
        var lamb = h.Spawn("game:sheep-bighorn-baby-female");
        double birth = lamb.WatchedAttributes.GetDouble("lwBirthTotalDays");
        lamb.GetBehavior<EntityBehaviorLivestockHygiene>().Infect();
        lamb.WatchedAttributes.SetFloat("lwWeatherStress", 0.4f);

        // After 241 hours the lamb has been replaced by an adult entity, so the adult is found by
        // its code instead of through the lamb reference.
        h.World.Calendar.Add(241);
        h.Server.RunFor(3.5);

        var adult = h.World.LoadedEntities.Values.Single(e => e.Alive && e.Code.Path.StartsWith("sheep-bighorn-adult"));
        Assert.Equal(birth, adult.WatchedAttributes.GetDouble("lwBirthTotalDays"));
        Assert.True(adult.WatchedAttributes.GetBool("lwSick"));
        Assert.Equal(0.4f, adult.WatchedAttributes.GetFloat("lwWeatherStress"));
        // The carried-over sickness leaves the grown sheep with a regenSpeed of 0.
        Assert.Equal(0, adult.WatchedAttributes.GetFloat("regenSpeed"));
    }

    [Fact]
    public void WithNoPlayerNearbyAnimalsNeitherAgeNorGetThirsty()
    {
        using var h = new Harness("{ \"Safety\": { \"PauseWhenNoPlayerNearby\": true } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        h.Server.RunFor(6);
        // The age is read only after a first run, so the later comparison starts from a value that
        // has already settled.
        double age = ewe.GetBehavior<EntityBehaviorLivestockAge>().AgeDays.Value;

        h.World.Calendar.Add(48);
        h.Server.RunFor(5);
        // With no player near, 48 hours pass while the age stays the same to 2 decimal places and
        // thirst stays at 0.
        Assert.Equal(age, ewe.GetBehavior<EntityBehaviorLivestockAge>().AgeDays.Value, 2);
        Assert.Equal(0, ewe.GetBehavior<EntityBehaviorLivestockThirst>().Thirst);

        h.Server.Api.JoinPlayer("Ann", "en");
        h.World.Calendar.Add(48);
        h.Server.RunFor(5);
        // Once a player joins, the same 48 hours do raise thirst, which shows the pause depends on
        // players being near.
        Assert.True(ewe.GetBehavior<EntityBehaviorLivestockThirst>().Thirst > 0);
    }
}

public class SafetyRuleTests
{
    [Fact]
    public void HarmHoldsAHitOnePointShortOnlyWhenTheCauseMayNotKill()
    {
        using var h = new Harness("{ \"Safety\": { \"ThirstCanKill\": false } }");
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        var health = ewe.GetBehavior<EntityBehaviorHealth>();

        health.Health = 5;
        LivestockUtil.Harm(ewe, health, 10, LivestockUtil.ThirstDeathCause, "thirst");
        // When the cause may not kill, a hit of 10 on 5 health is cut to 4 and leaves exactly 1.
        Assert.Equal(1, health.Health);
        health.Health = 0.4f;
        LivestockUtil.Harm(ewe, health, 10, LivestockUtil.ThirstDeathCause, "thirst");
        // At 0.4 health, holding one point back would leave nothing to take, so the hit does no
        // damage.
        Assert.Equal(0.4f, health.Health);
        Assert.True(ewe.Alive);

        // Disease is not switched off here, so the same hit kills and the cause is recorded.
        LivestockUtil.Harm(ewe, health, 10, LivestockUtil.DiseaseDeathCause, "disease");
        Assert.False(ewe.Alive);
        Assert.Equal(LivestockUtil.DiseaseDeathCause, ewe.WatchedAttributes.GetString("deathByEntity"));
    }

    [Fact]
    public void TheMasterSwitchStopsEveryCauseAndUnlistedCausesMayKill()
    {
        // CanKill takes no harness, so each block has only one harness alive at a time.
        using (new Harness("{ \"Safety\": { \"AnimalsCanDie\": false } }"))
        {
            Assert.False(LivestockUtil.CanKill(LivestockUtil.OldAgeDeathCause));
            // With the master switch off, even a cause that no per-cause switch names may not
            // kill.
            Assert.False(LivestockUtil.CanKill("game:wolf"));
        }
        using (new Harness("{ \"Safety\": { \"MalnutritionCanKill\": false } }"))
        {
            Assert.False(LivestockUtil.CanKill(LivestockUtil.MalnutritionDeathCause));
            // Turning off one listed cause leaves causes outside the list free to kill.
            Assert.True(LivestockUtil.CanKill("game:wolf"));
        }
    }

    [Fact]
    public void RollNeverFiresForNoChanceOrNoTimeAndAlwaysForCertainty()
    {
        using var h = new Harness();
        var ewe = h.Spawn("game:sheep-bighorn-adult-female");
        // Roll is random, so the cases are repeated 50 times to make a stray result likely to
        // show.
        for (int i = 0; i < 50; i++)
        {
            Assert.False(LivestockUtil.Roll(ewe, 0, 24));
            Assert.False(LivestockUtil.Roll(ewe, 0.9, 0));
            Assert.True(LivestockUtil.Roll(ewe, 1, 1));
        }
    }
}
