/*
 * Checks, on the server and only when LW_SELFTEST is "1", that each entity type in Animals carries
 * the welfare behaviours and has welfare config entries. Check runs once the game reaches its run
 * phase: it looks up each type by asset path, logs and skips types that are absent, and writes one
 * pass/fail line per animal. It then calls DumpVanillaLivestock, which only logs behaviours and AI
 * tasks and changes nothing.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace livestockwelfare;
public class SelfTestOtherMods : ModSystem {
    // (asset path, expected species, is baby)
    private static readonly (string path, string species, bool baby)[] Animals = [
        ("teapotsgiantboar:giantboar-giant-01-female", "giantboar", false),
        ("teapotsgiantboar:tame-giantboar-giant-01-male", "giantboar", false),
        ("teapotsgiantboar:giantboar-baby-female", "giantboar", true),
        ("teapotsgiantboar:tame-giantboar-baby-male", "giantboar", true),
        ("teapotsgreatbighorn:greathorn-01-female", "greathorn", false),
        ("teapotsgreatbighorn:tame-greathorn-04-male", "greathorn", false),
        ("teapotsgreatbighorn:greathorn-baby-female", "greathorn", true),
        ("teapotsgreatbighorn:tame-greathorn-baby-male", "greathorn", true),
        ("teapotsgiantredriver:giantredriver-female", "giantredriver", false),
        ("teapotsgiantredriver:tame-giantredriver-male", "giantredriver", false),
        ("teapotsgiantredriver:giantredriver-baby-female", "giantredriver", true),
        ("teapotsgiantredriver:tame-giantredriver-baby-male", "giantredriver", true),
    ];
    /// <summary>
    /// Set in StartServerSide before Check is registered, so Check can rely on it being non-null.
    /// </summary>
    private ICoreServerAPI sapi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server && Environment.GetEnvironmentVariable("LW_SELFTEST") == "1";

    public override void StartServerSide(ICoreServerAPI api) {
        sapi = api;
        // Deferred to the RunGame phase so the entity types exist in the world when Check looks
        // them up.
        api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, Check);
    }

    private void Check() {
        var cfg = livestockwelfareModSystem.Config;
        foreach ((string path, string species, bool baby) in Animals) {
            var et = sapi.World.GetEntityType(new AssetLocation(path));
            if (et == null) {
                sapi.Logger.Notification("[lwselftest] othermods {0}: not installed", path);
                continue;
            }
            // Babies are expected to carry nursing in place of thirst; the other three codes are
            // common to both.
            var expected = baby
                ? new[] { "livestockwelfare.age", "livestockwelfare.hygiene", "livestockwelfare.shelter", "livestockwelfare.nursing" }
                : new[] { "livestockwelfare.age", "livestockwelfare.hygiene", "livestockwelfare.shelter", "livestockwelfare.thirst" };
            // A side with no behaviour list gives an empty array, so every expected code then
            // counts as missing.
            var server = et.Server?.BehaviorsAsJsonObj?.Select(b => b["code"].AsString()).ToArray() ?? [];
            var client = et.Client?.BehaviorsAsJsonObj?.Select(b => b["code"].AsString()).ToArray() ?? [];
            // A code must be on both sides; e.g. thirst present only on the server gives missing
            // [livestockwelfare.thirst].
            var missing = expected.Where(w => !server.Contains(w) || !client.Contains(w)).ToArray();
            // Fails when the server list is empty; a welfare behaviour with no species attribute
            // passes, and one set to greathorn on a giantboar type fails.
            bool speciesOk = server.Length > 0 && et.Server.BehaviorsAsJsonObj.Where(b => b["code"].AsString()?.StartsWith("livestockwelfare.") == true).All(b => b["species"].AsString() == null || b["species"].AsString() == species);
            // A null config, or a species absent from any of the three maps, gives false.
            bool cfgOk = cfg?.Species.ContainsKey(species) == true && cfg.Weather.Species.ContainsKey(species) && cfg.Thirst.LitresPerFullDrink.ContainsKey(species);
            // The final verdict is OK only when nothing is missing and both species and config
            // checks pass.
            sapi.Logger.Notification("[lwselftest] othermods {0}: missing [{1}], species {2}, config {3} — {4}",
                path, string.Join(", ", missing), speciesOk ? "ok" : "WRONG", cfgOk ? "ok" : "MISSING", missing.Length == 0 && speciesOk && cfgOk ? "OK" : "FAILED");
        }
        DumpVanillaLivestock();
    }

    // Read-only: list the vanilla livestock entity types and their behaviors.
    private void DumpVanillaLivestock() {
        foreach (var path in new[] { "game:sheep-bighorn-adult-female", "game:goat-nubian-adult-female", "game:pig-eurasian-adult-female", "game:chicken-hen" }) {
            var behaviors = sapi.World.GetEntityType(new AssetLocation(path))?.Server?.BehaviorsAsJsonObj;
            if (behaviors == null) { sapi.Logger.Notification("[lwselftest] vanilla {0}: not found", path); continue; }
            // Each behaviour is printed as index=code in list order.
            sapi.Logger.Notification("[lwselftest] vanilla {0} behaviors: {1}", path, string.Join(", ", behaviors.Select((b, i) => $"{i}={b["code"].AsString()}")));
            // Each taskai behaviour's aitasks are printed as index=code@priority.
            foreach (var b in behaviors.Where(b => b["code"].AsString() == "taskai"))
                sapi.Logger.Notification("[lwselftest] vanilla {0} aitasks: {1}", path, string.Join(", ", b["aitasks"].AsArray().Select((t, i) => $"{i}={t["code"].AsString()}@{t["priority"].AsFloat()}")));
        }
    }
}
