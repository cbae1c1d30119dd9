/*
 * Runs the mod's built-in flock scenario with the LW_SELFTEST environment variable set and checks
 * its "[lwselftest]" log lines for tasks, grooming, other mods, behavior order, birth, muck, heat
 * and survival. A second server started without the variable must log none of them.
 */
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void TheFlockScenarioRunsAndLogsItsSteps()
    {
        Environment.SetEnvironmentVariable("LW_SELFTEST", "1");
        try
        {
            using var h = new Harness();
            h.Server.RunFor(25);
            var log = h.Log.Where(l => l.Contains("[lwselftest]")).ToList();

            Assert.Contains("[Notification] [lwselftest] AI tasks: seek water added, seek shelter added", log);
            Assert.Contains("[Notification] [lwselftest] dry grass grooming behavior: found", log);
            Assert.Contains(log, l => l.EndsWith("othermods teapotsgiantboar:giantboar-baby-female: not installed"));
            Assert.Contains(log, l => l.Contains("vanilla game:sheep-bighorn-adult-female behaviors: 0=livestockwelfare.hygiene, 1=health"));
            string birth = log.Single(l => l.Contains("birth: newborn mother"));
            // Pulls the numbers out of the birth line in order; the first two must match, tying
            // the newborn's mother id to the mother.
            var ids = System.Text.RegularExpressions.Regex.Matches(birth, @"\d+").Select(m => m.Value).ToArray();
            Assert.Equal(ids[0], ids[1]);
            Assert.Contains("[Notification] [lwselftest] muck after digging out its ground: game:air", log);
            Assert.Contains(log, l => l.Contains("heat: status 'Hot in the sun, No appetite (stress 50%)', trough allowed False"));
            Assert.Contains(log, l => l.Contains("[lwselftest] day +3: day 4.0, 11/11 alive"));
        }
        finally
        {
            // Clearing the variable in finally keeps it from reaching later servers even when an
            // assert fails.
            Environment.SetEnvironmentVariable("LW_SELFTEST", null);
        }

        using var plain = new Harness();
        plain.Server.RunFor(5);
        Assert.DoesNotContain(plain.Log, l => l.Contains("[lwselftest]"));
    }
}
