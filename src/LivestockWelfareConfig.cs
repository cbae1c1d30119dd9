/*
 * Defines every tunable for the welfare systems, with default values and species tables. Settings
 * are grouped into hygiene, weather, thirst, babies and safety sections. Sanitize on the root
 * walks each section and clamps or resets values into the ranges the behaviors rely on, replacing
 * null collections so lookups never meet a null. Species-keyed tables use the species code as key,
 * and the weather and thirst tables fall back to a "default" entry. LivestockUtil reads the live
 * instance for kill permissions, breeding floors, baby settings and simulation distance.
 */
using System;
using System.Collections.Generic;

namespace livestockwelfare;

public class LivestockWelfareConfig
{
    /// <summary>
    /// The settings file name.
    /// </summary>
    public const string FileName = "livestockwelfare.json";

    /// <summary>
    /// Share of an animal's lifespan after which it is an old animal.
    /// </summary>
    public double OldAgeFraction { get; set; } = 0.75;

    /// <summary>
    /// Old animals can no longer be bred.
    /// </summary>
    public bool OldAnimalsInfertile { get; set; } = true;

    /// <summary>
    /// Whether animals die of old age.
    /// </summary>
    public bool DieOfOldAge { get; set; } = true;

    /// <summary>
    /// Lifespan range in game years per species. The keys match the ones used by the weather and
    /// thirst tables.
    /// </summary>
    public Dictionary<string, SpeciesAging> Species { get; set; } = new()
    {
        ["sheep"] = new SpeciesAging { LifespanYearsMin = 3, LifespanYearsMax = 5 },
        ["goat"] = new SpeciesAging { LifespanYearsMin = 4, LifespanYearsMax = 6 },
        ["pig"] = new SpeciesAging { LifespanYearsMin = 3, LifespanYearsMax = 4 },
        ["chicken"] = new SpeciesAging { LifespanYearsMin = 2, LifespanYearsMax = 3 },

        // Wild creatures.
        ["giantboar"] = new SpeciesAging { LifespanYearsMin = 4, LifespanYearsMax = 6 },
        ["greathorn"] = new SpeciesAging { LifespanYearsMin = 4, LifespanYearsMax = 6 },
        ["giantredriver"] = new SpeciesAging { LifespanYearsMin = 3, LifespanYearsMax = 5 },
    };

    public HygieneSettings Hygiene { get; set; } = new();
    public WeatherSettings Weather { get; set; } = new();
    public ThirstSettings Thirst { get; set; } = new();
    public BabySettings Babies { get; set; } = new();
    public SafetySettings Safety { get; set; } = new();

    /// <summary>
    /// Clamps values to ranges the behaviors rely on.
    /// </summary>
    public void Sanitize()
    {
        // An out-of-range fraction is reset to 0.75, not clamped, so 1.5 becomes 0.75 rather than
        // 1.
        if (OldAgeFraction is < 0.1 or > 1) OldAgeFraction = 0.75;

        // Min is raised to at least 0.1 years, then max is lifted to min. For example, min 5 / max
        // 3 becomes 5 / 5, and an entry left at 0 / 0 becomes 0.1 / 0.1.
        foreach (var entry in Species.Values)
        {
            if (entry.LifespanYearsMin < 0.1) entry.LifespanYearsMin = 0.1;
            if (entry.LifespanYearsMax < entry.LifespanYearsMin) entry.LifespanYearsMax = entry.LifespanYearsMin;
        }

        // Each section clamps its own values. Babies is replaced with defaults first if the file
        // set it to null.
        Hygiene.Sanitize();
        Weather.Sanitize();
        Thirst.Sanitize();
        (Babies ??= new BabySettings()).Sanitize();
        Safety.Sanitize();
    }
}

/// <summary>
/// Settings for young animals. Nourishment, thresholds and loss fractions are on a 0–1 scale, and
/// Sanitize clamps them to it.
/// </summary>
public class BabySettings
{
    /// <summary>
    /// When false, LivestockUtil.BabySettings returns null for every caller.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How close a mother must be for nursing to reach her young.</summary>
    public int NursingDistance { get; set; } = 10;

    /// <summary>Game-hours for a young animal to adapt its nourishment.</summary>
    public double NourishAdaptHours { get; set; } = 6;

    /// <summary>Nourishment lost per game day.</summary>
    public double HungerPerDay { get; set; } = 0.6;

    /// <summary>How full a portion of milk or food leaves the nourishment tank.</summary>
    public double NourishmentPerPortion { get; set; } = 0.25;

    /// <summary>Game-days of drinking from their mothers' own trough before children learn it.</summary>
    public double LearnTroughWithMotherDays { get; set; } = 2;

    /// <summary>Hand-feedings that also teach a child to use the trough.</summary>
    public int HandFeedingsToLearnTrough { get; set; } = 3;

    /// <summary>Litres of milk in one hand-fed dose.</summary>
    public double HandFeedMilkLitres { get; set; } = 0.5;

    /// <summary>How full that dose leaves the tank.</summary>
    public double HandFeedMilkNourishment { get; set; } = 0.35;

    /// <summary>How full a dose of hand-fed food leaves the tank.</summary>
    public double HandFeedFoodNourishment { get; set; } = 0.2;

    /// <summary>How much of the milk is lost while the mother is sick.</summary>
    public double SickMotherMilk { get; set; } = 0.5;

    /// <summary>How much of the milk is lost while the mother is weather-stressed.</summary>
    public double StressedMotherMilkLoss { get; set; } = 0.5;

    /// <summary>Daily chance that a sick mother infects her young one.</summary>
    public double SickMotherContagionPerDay { get; set; } = 0.3;

    /// <summary>Nourishment below this slows growth.</summary>
    public double SlowGrowthBelow { get; set; } = 0.5;

    /// <summary>Below this nourishment directly damages the young animal.</summary>
    public double HarmBelow { get; set; } = 0.15;

    /// <summary>
    /// Sanitize keeps this non-negative.
    /// </summary>
    public double HarmPerDay { get; set; } = 2;

    /// <summary>
    /// Sanitize leaves this and HeatSensitivityC unclamped.
    /// </summary>
    public double ColdSensitivityC { get; set; } = 5;

    public double HeatSensitivityC { get; set; } = 2;

    public void Sanitize()
    {
        // Clamped to 2–32 blocks, so 0 becomes 2 and 50 becomes 32.
        NursingDistance = Math.Clamp(NursingDistance, 2, 32);
        // The adapt time is kept at least 1 hour, so a 0 from the file becomes 1.
        if (NourishAdaptHours < 1) NourishAdaptHours = 1;
        if (HungerPerDay < 0) HungerPerDay = 0;
        if (NourishmentPerPortion < 0) NourishmentPerPortion = 0;
        if (LearnTroughWithMotherDays < 0) LearnTroughWithMotherDays = 0;
        if (HandFeedingsToLearnTrough < 0) HandFeedingsToLearnTrough = 0;
        // A dose is kept between 0.1 and 10 litres.
        HandFeedMilkLitres = Math.Clamp(HandFeedMilkLitres, 0.1, 10);
        HandFeedMilkNourishment = Math.Clamp(HandFeedMilkNourishment, 0, 1);
        HandFeedFoodNourishment = Math.Clamp(HandFeedFoodNourishment, 0, 1);
        SickMotherMilk = Math.Clamp(SickMotherMilk, 0, 1);
        StressedMotherMilkLoss = Math.Clamp(StressedMotherMilkLoss, 0, 1);
        SickMotherContagionPerDay = Math.Clamp(SickMotherContagionPerDay, 0, 1);
        SlowGrowthBelow = Math.Clamp(SlowGrowthBelow, 0, 1);
        HarmBelow = Math.Clamp(HarmBelow, 0, 1);
        if (HarmPerDay < 0) HarmPerDay = 0;
    }
}

/// <summary>
/// Weather stress settings. Thresholds such as NoBreedingAboveStress and HarmAboveStress are
/// compared against the stored stress, and Sanitize does not clamp them.
/// </summary>
public class WeatherSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// RainStress, SnowStress and the per-degree rates are not clamped by Sanitize.
    /// </summary>
    public double RainStress { get; set; } = 0.35;

    public double SnowStress { get; set; } = 0.45;

    public double ColdStressPerDegree { get; set; } = 0.05;

    /// <summary>How much of the cold a roof takes off.</summary>
    public double RoofColdFactor { get; set; } = 0.5;

    public double HeatStressPerDegree { get; set; } = 0.06;

    /// <summary>Heat stress above this keeps an animal listless.</summary>
    public double HeatListlessAboveStress { get; set; } = 0.25;

    /// <summary>How often a listless animal lies down instead.</summary>
    public double HeatLieDownChance { get; set; } = 0.05;

    /// <summary>
    /// Whether heat affects appetite. It is a plain switch with no range.
    /// </summary>
    public bool HeatLossOfAppetite { get; set; } = true;

    /// <summary>Extra stress while outdoors overnight.</summary>
    public double SleepOutsideStress { get; set; } = 0.3;

    /// <summary>Game-hours for stress to adapt.</summary>
    public double StressAdaptHours { get; set; } = 12;

    /// <summary>How much stored stress the sickness model counts.</summary>
    public double SicknessWeight { get; set; } = 1;

    /// <summary>Stress above this stops breeding.</summary>
    public double NoBreedingAboveStress { get; set; } = 0.5;

    /// <summary>
    /// HarmAboveStress and HarmPerDay go together. Only HarmPerDay is kept non-negative.
    /// </summary>
    public double HarmAboveStress { get; set; } = 0.8;

    public double HarmPerDay { get; set; } = 2;

    /// <summary>Whether an animal caught in bad weather heads for shelter on its own.</summary>
    public bool SeekShelter { get; set; } = true;

    /// <summary>
    /// Radius in blocks. Sanitize turns 12 into 24 and then clamps to 2–32.
    /// </summary>
    public int SeekShelterRadius { get; set; } = 24;

    /// <summary>Whether an animal goes under a roof at night.</summary>
    public bool SleepUnderRoof { get; set; } = true;

    /// <summary>How much weather stress a petting takes off.</summary>
    public double PetStressReduction { get; set; } = 0.2;

    /// <summary>Game-hours before petting calms the animal again.</summary>
    public double PetCooldownHours { get; set; } = 2;

    /// <summary>Tolerance is overridable per species, falling back to "default".</summary>
    public Dictionary<string, WeatherTolerance> Species { get; set; } = new()
    {
        ["default"] = new WeatherTolerance { ColdBelowC = -2, HotAboveC = 30 },
        ["sheep"] = new WeatherTolerance { ColdBelowC = -10, HotAboveC = 27 },
        ["goat"] = new WeatherTolerance { ColdBelowC = -6, HotAboveC = 32 },
        ["pig"] = new WeatherTolerance { ColdBelowC = 2, HotAboveC = 26 },
        ["chicken"] = new WeatherTolerance { ColdBelowC = 0, HotAboveC = 30 },

        // Wild creatures.
        ["giantboar"] = new WeatherTolerance { ColdBelowC = -8, HotAboveC = 27 },
        ["greathorn"] = new WeatherTolerance { ColdBelowC = -15, HotAboveC = 25 },
        ["giantredriver"] = new WeatherTolerance { ColdBelowC = 6, HotAboveC = 33 },
    };

    /// <summary>
    /// Lookup goes exact species, then "default", then a new WeatherTolerance (−2 / 30). For "cow"
    /// the "default" entry is used. If "default" is removed, the built-in −2 / 30 values apply.
    /// species must not be null, because Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public WeatherTolerance ToleranceFor(string species) =>
        Species.TryGetValue(species, out var tolerance)
            ? tolerance
            : Species.TryGetValue("default", out var fallback)
                ? fallback
                : new WeatherTolerance();

    public void Sanitize()
    {
        // Adapt time is kept at least 1 hour, and the fractions are clamped to 0–1.
        if (StressAdaptHours < 1) StressAdaptHours = 1;
        RoofColdFactor = Math.Clamp(RoofColdFactor, 0, 1);
        if (SicknessWeight < 0) SicknessWeight = 0;
        PetStressReduction = Math.Clamp(PetStressReduction, 0, 1);

        // An old default radius of 12 is raised to the current default.
        if (SeekShelterRadius == 12) SeekShelterRadius = 24;
        // The 12-to-24 swap runs before clamping, so 12 itself can never be kept, while 11 or 13
        // can. A value of 40 ends at 32.
        SeekShelterRadius = Math.Clamp(SeekShelterRadius, 2, 32);
        if (PetCooldownHours < 0) PetCooldownHours = 0;
        if (HarmPerDay < 0) HarmPerDay = 0;
        if (HeatListlessAboveStress < 0) HeatListlessAboveStress = 0;
        HeatLieDownChance = Math.Clamp(HeatLieDownChance, 0, 1);
        SleepOutsideStress = Math.Clamp(SleepOutsideStress, 0, 1);
        // A null table becomes empty, and ToleranceFor then always returns the built-in tolerance.
        Species ??= new Dictionary<string, WeatherTolerance>();
    }
}

/// <summary>
/// Thirst settings. Thirst thresholds are on a 0–1 scale, and Sanitize clamps the drinking and
/// seeking ones.
/// </summary>
public class ThirstSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Thirst gained per day in comfortable weather.</summary>
    public double ThirstPerDay { get; set; } = 0.8;

    /// <summary>
    /// Temperature in degrees Celsius. Sanitize leaves it unclamped.
    /// </summary>
    public double WarmAboveC { get; set; } = 20;

    /// <summary>Extra thirst in the sun.</summary>
    public double HotSunMultiplier { get; set; } = 1.5;

    /// <summary>Thirst above which an animal drinks from water within reach.</summary>
    public double DrinkAboveThirst { get; set; } = 0.25;

    /// <summary>Whether a thirsty animal walks over to water of its own accord.</summary>
    public bool WalkToWater { get; set; } = true;

    /// <summary>Thirst above which an animal walks to water.</summary>
    public double SeekWaterAboveThirst { get; set; } = 0.2;

    /// <summary>
    /// Clamped to 2–32 blocks.
    /// </summary>
    public int SeekWaterRadius { get; set; } = 16;

    /// <summary>Thirst above which an animal drinks from farther water.</summary>
    public double RemoteDrinkAboveThirst { get; set; } = 0.6;

    /// <summary>
    /// Clamped to 1–16 blocks.
    /// </summary>
    public int DrinkRadius { get; set; } = 6;

    public bool DrinkFromNaturalWater { get; set; } = true;

    /// <summary>
    /// This threshold and HarmAboveThirst are not clamped by Sanitize.
    /// </summary>
    public double NoBreedingAboveThirst { get; set; } = 0.6;

    public double HarmAboveThirst { get; set; } = 0.95;

    public double HarmPerDay { get; set; } = 3;

    /// <summary>Litres one full drink takes, per species, falling back to "default".</summary>
    public Dictionary<string, double> LitresPerFullDrink { get; set; } = new()
    {
        ["default"] = 1,
        ["sheep"] = 1,
        ["goat"] = 1,
        ["pig"] = 1.5,
        ["chicken"] = 0.1,
        ["giantboar"] = 2.5,
        ["greathorn"] = 2,
        ["giantredriver"] = 2,
    };

    /// <summary>
    /// Lookup goes species, then "default", then 2 litres. With the shipped table, "cow" gets 1
    /// litre. Without a "default" entry, it gets 2.
    /// </summary>
    public double LitresFor(string species) =>
        LitresPerFullDrink.TryGetValue(species, out double litres)
            ? litres
            : LitresPerFullDrink.TryGetValue("default", out double fallback) ? fallback : 2;

    public void Sanitize()
    {
        if (ThirstPerDay < 0) ThirstPerDay = 0;
        // The sun multiplier is kept at 1 or more.
        if (HotSunMultiplier < 1) HotSunMultiplier = 1;
        DrinkAboveThirst = Math.Clamp(DrinkAboveThirst, 0, 1);
        DrinkRadius = Math.Clamp(DrinkRadius, 1, 16);
        SeekWaterRadius = Math.Clamp(SeekWaterRadius, 2, 32);
        SeekWaterAboveThirst = Math.Clamp(SeekWaterAboveThirst, 0, 1);
        RemoteDrinkAboveThirst = Math.Clamp(RemoteDrinkAboveThirst, 0, 1);
        if (HarmPerDay < 0) HarmPerDay = 0;
        // A null table becomes empty, so LitresFor falls back to 2 for every species.
        LitresPerFullDrink ??= new Dictionary<string, double>();
    }
}

/// <summary>
/// Read by LivestockUtil.CanKill and ShouldSimulate. With AnimalsCanDie false, CanKill answers
/// false for every cause, including unlisted ones.
/// </summary>
public class SafetySettings
{
    /// <summary>
    /// Whether an animal can die at all. This is a master switch over the per-cause settings below.
    /// </summary>
    public bool AnimalsCanDie { get; set; } = true;

    /// <summary>Individual causes of death.</summary>
    public bool OldAgeCanKill { get; set; } = true;
    /// <summary>
    /// Each flag pairs with one cause constant in LivestockUtil.CanKill.
    /// </summary>
    public bool DiseaseCanKill { get; set; } = true;
    public bool ExposureCanKill { get; set; } = true;
    public bool ThirstCanKill { get; set; } = true;
    public bool MalnutritionCanKill { get; set; } = true;

    /// <summary>
    /// Whether animals with no player within PlayerRadius are left unsimulated.
    /// </summary>
    public bool PauseWhenNoPlayerNearby { get; set; }

    /// <summary>
    /// Radius in blocks, clamped to 8–512. It is compared as a squared distance in ShouldSimulate.
    /// </summary>
    public int PlayerRadius { get; set; } = 64;

    /// <summary>
    /// A radius of 1000 becomes 512, and 2 becomes 8.
    /// </summary>
    public void Sanitize() => PlayerRadius = Math.Clamp(PlayerRadius, 8, 512);
}

/// <summary>
/// The defaults equal the shipped "default" entry. ToleranceFor returns them when the table has
/// neither the species nor "default".
/// </summary>
public class WeatherTolerance
{
    public double ColdBelowC { get; set; } = -2;

    public double HotAboveC { get; set; } = 30;
}

/// <summary>
/// Dirt, muck and sickness settings. MuckMinGeneration is also the generation floor used by
/// LivestockUtil.IsKept to decide what counts as bred stock.
/// </summary>
public class HygieneSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Entry codes of droppings, as the naturalfertilizer mod registers them.</summary>
    public string[] DroppingBlockCodes { get; set; } =
    {
        "naturalfertilizer:dung-*",
        "naturalfertilizer:smallpoop-*",
        "naturalfertilizer:chickenpoop-*"
    };

    /// <summary>
    /// Clamped to 0–8 blocks.
    /// </summary>
    public int DroppingScanRadius { get; set; } = 3;

    public double DirtPerDropping { get; set; } = 0.05;

    public double DirtPerMuckLevel { get; set; } = 0.03;

    public double DirtPerRotItem { get; set; } = 0.01;

    /// <summary>
    /// Daily chance of muck developing. 0 disables it.
    /// </summary>
    public double MuckChancePerDay { get; set; } = 0.15;

    /// <summary>
    /// Kept non-negative. MuckChancePerDay is clamped to 0–1.
    /// </summary>
    public double MuckCrowdingBonus { get; set; } = 0.15;

    /// <summary>Lowest generation counted as bred stock.</summary>
    public int MuckMinGeneration { get; set; } = 1;

    /// <summary>
    /// Clamped to 0–16 blocks. CrowdingFreeAnimals and DirtPerExtraAnimal are not clamped.
    /// </summary>
    public int CrowdingRadius { get; set; } = 4;

    public int CrowdingFreeAnimals { get; set; } = 6;

    public double DirtPerExtraAnimal { get; set; } = 0.1;

    /// <summary>
    /// Clean and adapt times are kept at least 1 hour.
    /// </summary>
    public double FilthAdaptHours { get; set; } = 24;

    /// <summary>How long an animal takes to get clean.</summary>
    public double FilthCleanHours { get; set; } = 96;

    /// <summary>Species that clean themselves.</summary>
    public string[] SelfCleaningSpecies { get; set; } = { "chicken" };
    public double SelfCleaningHours { get; set; } = 12;

    /// <summary>
    /// A plain switch with no range.
    /// </summary>
    public bool ShovelsHarmless { get; set; } = true;

    /// <summary>
    /// Clamped to 0–1, like GroomItemUseChance.
    /// </summary>
    public double GroomFilthReduction { get; set; } = 0.25;

    /// <summary>Chance a grooming stroke uses up durability of the tool.</summary>
    public double GroomItemUseChance { get; set; } = 0.5;

    /// <summary>
    /// Per-day chance clamped to 0–1. OldAgeSicknessMultiplier is only kept non-negative, so a
    /// product can exceed 1.
    /// </summary>
    public double SicknessChancePerDay { get; set; } = 0.25;

    /// <summary>Sickness chance multiplier for old animals.</summary>
    public double OldAgeSicknessMultiplier { get; set; } = 2;

    /// <summary>
    /// Clamped to 0–16 blocks.
    /// </summary>
    public int ContagionRadius { get; set; } = 3;

    /// <summary>Daily chance a sick animal infects a healthy one nearby.</summary>
    public double ContagionChancePerDay { get; set; } = 0.1;

    /// <summary>
    /// Recovery is clamped to 0–1. Immunity days are only kept non-negative.
    /// </summary>
    public double RecoveryChancePerDay { get; set; } = 0.35;

    public double ImmunityDays { get; set; } = 6;

    /// <summary>Damage per day while an animal is sick.</summary>
    public double SickDamagePerDay { get; set; } = 3;

    /// <summary>
    /// Fraction of maximum health used as the collapse threshold for sick animals. 0 disables it.
    /// </summary>
    public double CollapseHealthFraction { get; set; } = 0.3;

    /// <summary>
    /// Radii are clamped, hour values are kept at least 1, chances and fractions are clamped to
    /// 0–1, and null arrays become empty.
    /// </summary>
    public void Sanitize()
    {
        DroppingScanRadius = Math.Clamp(DroppingScanRadius, 0, 8);
        CrowdingRadius = Math.Clamp(CrowdingRadius, 0, 16);
        ContagionRadius = Math.Clamp(ContagionRadius, 0, 16);
        if (FilthAdaptHours < 1) FilthAdaptHours = 1;
        if (FilthCleanHours < 1) FilthCleanHours = 1;
        if (SelfCleaningHours < 1) SelfCleaningHours = 1;
        SelfCleaningSpecies ??= Array.Empty<string>();
        GroomFilthReduction = Math.Clamp(GroomFilthReduction, 0, 1);
        GroomItemUseChance = Math.Clamp(GroomItemUseChance, 0, 1);
        SicknessChancePerDay = Math.Clamp(SicknessChancePerDay, 0, 1);
        ContagionChancePerDay = Math.Clamp(ContagionChancePerDay, 0, 1);
        RecoveryChancePerDay = Math.Clamp(RecoveryChancePerDay, 0, 1);
        if (OldAgeSicknessMultiplier < 0) OldAgeSicknessMultiplier = 0;
        if (SickDamagePerDay < 0) SickDamagePerDay = 0;
        if (ImmunityDays < 0) ImmunityDays = 0;
        // Clamped to 0–1, where 0 switches the collapse threshold off.
        CollapseHealthFraction = Math.Clamp(CollapseHealthFraction, 0, 1);
        MuckChancePerDay = Math.Clamp(MuckChancePerDay, 0, 1);
        if (MuckCrowdingBonus < 0) MuckCrowdingBonus = 0;
        DroppingBlockCodes ??= Array.Empty<string>();
    }
}

/// <summary>
/// Both bounds default to 0. An entry that sets neither becomes 0.1 / 0.1 years after Sanitize.
/// </summary>
public class SpeciesAging
{
    public double LifespanYearsMin { get; set; }

    public double LifespanYearsMax { get; set; }
}
