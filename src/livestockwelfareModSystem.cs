/*
 * Registers the add-on's entity, collectible and block behaviors and AI tasks on both sides. Once
 * assets are final, it appends hand-feeding to food items and liquid containers, and on the server
 * it reorders each entity type's behavior list so hygiene precedes health. The server loads and
 * sanitizes the settings file, writes it back into the static Config and falls back to defaults on
 * any error. It then listens for entity spawns so that an adult grown from a baby copies the
 * baby's health-related watched attributes. Dispose resets the static state.
 */
using System;
using SkiaSharp;
using System.Linq;
using System.Numerics;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace livestockwelfare
{
	public partial class livestockwelfareModSystem : ModSystem
	{
		/// <summary>Loaded by StartServerSide.</summary>
		public static LivestockWelfareConfig Config { get; private set; }

		// ---- registration: common side, client and server ------------------

		public override void Start(ICoreAPI api)
		{
			// Entity JSON refers to these codes, and the hygiene code must match the string
			// MoveHygieneBeforeHealth searches for.
			api.RegisterEntityBehaviorClass("livestockwelfare.age", typeof(EntityBehaviorLivestockAge));
			api.RegisterEntityBehaviorClass("livestockwelfare.hygiene", typeof(EntityBehaviorLivestockHygiene));
			api.RegisterEntityBehaviorClass("livestockwelfare.shelter", typeof(EntityBehaviorLivestockShelter));
			api.RegisterEntityBehaviorClass("livestockwelfare.thirst", typeof(EntityBehaviorLivestockThirst));
			api.RegisterEntityBehaviorClass("livestockwelfare.nursing", typeof(EntityBehaviorLivestockNursing));
			api.RegisterEntityBehaviorClass("livestockwelfare.mouth", typeof(EntityBehaviorLivestockMouth));

			api.RegisterCollectibleBehaviorClass("livestockwelfare.groom", typeof(CollectibleBehaviorGroom));
			api.RegisterCollectibleBehaviorClass("livestockwelfare.handfeed", typeof(CollectibleBehaviorHandFeed));

			api.RegisterBlockBehaviorClass("livestockwelfare.needsground", typeof(BlockBehaviorMuckNeedsGround));

			AiTaskRegistry.Register<AiTaskLivestockSeekWater>("livestockwelfare-seekwater");
			AiTaskRegistry.Register<AiTaskLivestockSeekShelter>("livestockwelfare-seekshelter");
		}

		// Feeding by hand: any food item or liquid container gets the hand-feed behavior appended.
		// On the server, the hygiene behavior is also moved ahead of health in each entity type.
		public override void AssetsFinalize(ICoreAPI api)
		{
			foreach (CollectibleObject collectible in api.World.Collectibles)
			{
				// Entries without a code are skipped.
				if (collectible?.Code == null) continue;
				// Only items with nutrition properties or liquid containers qualify; everything
				// else keeps its behaviors unchanged.
				if (collectible.NutritionProps != null || collectible is BlockLiquidContainerBase)
				{
					collectible.CollectibleBehaviors = collectible.CollectibleBehaviors.Append(
						new CollectibleBehaviorHandFeed(collectible));
				}
			}

			if (api.Side == EnumAppSide.Server) MoveHygieneBeforeHealth(api);
		}

		// Where an entity type lists hygiene after health in its server behaviors, hygiene is moved to
		// the position of health, so that it comes just before it. Types lacking either are left alone.
		private static void MoveHygieneBeforeHealth(ICoreAPI api)
		{
			foreach (EntityProperties type in api.World.EntityTypes)
			{
				JsonObject[] behaviors = type?.Server?.BehaviorsAsJsonObj;
				if (behaviors == null) continue;

				// FindIndex gives the first match or -1, so a type missing either behavior fails
				// the check below.
				int from = Array.FindIndex(behaviors, (b) => b["code"].AsString() == "livestockwelfare.hygiene");
				int to = Array.FindIndex(behaviors, (b) => b["code"].AsString() == "health");
				if (from >= 0 && to >= 0 && from >= to)
				{
					JsonObject hygiene = behaviors[from];
					// Example: [A, health, B, hygiene] gives from=3 and to=1, and the copy shifts
					// indices 1–2 up by one. Writing hygiene at index 1 then yields [A, hygiene,
					// health, B], and the other entries keep their order.
					Array.Copy(behaviors, to, behaviors, to + 1, from - to);
					behaviors[to] = hygiene;
				}
			}
		}

		// ---- config ---------------------------------------------------------

		public override void StartServerSide(ICoreServerAPI api)
		{
			try
			{
				// A missing file makes LoadModConfig return null, so defaults are used.
				LivestockWelfareConfig config = api.LoadModConfig<LivestockWelfareConfig>(LivestockWelfareConfig.FileName)
					?? new LivestockWelfareConfig();
				// Values are sanitized before storing, so the file on disk holds the corrected
				// values.
				config.Sanitize();
				// Writes the sanitized config back to the file.
				api.StoreModConfig(config, LivestockWelfareConfig.FileName);
				Config = config;
			}
			catch (Exception e)
			{
				// Any failure in loading, sanitizing or storing leaves Config set to a fresh
				// default instance, never null.
				Mod.Logger.Error("Could not read {0}, using defaults: {1}", LivestockWelfareConfig.FileName, e.Message);
				Config = new LivestockWelfareConfig();
			}

			// An animal that was fed to adulthood takes over the health state of the baby it replaces.
			api.Event.OnEntitySpawn += CarryOverFromBaby;
		}

		// Watched attributes copied from the grown-up baby to the new adult: birth day, sickness,
		// immunity and weather stress.
		private static readonly string[] GrownUpKeepsAttrs =
			new string[] { "lwBirthTotalDays", "lwSick", "lwImmuneUntilDays", "lwWeatherStress" };

		private static void CarryOverFromBaby(Entity adult)
		{
			// Only adults carrying the wasFedToAdulthood attribute and the age behavior are
			// handled.
			if (!adult.Attributes.HasAttribute("wasFedToAdulthood") || !adult.HasBehavior<EntityBehaviorLivestockAge>()) return;

			// The baby is the nearest entity within 0.5 blocks that is dead, despawned through
			// expiry and still reports IsBaby. Without a match nothing is copied.
			Entity baby = adult.World.GetNearestEntity(adult.Pos.XYZ, 0.5f, 0.5f, (Entity e) =>
				e != adult
				&& !e.Alive
				&& e.DespawnReason?.Reason == EnumDespawnReason.Expire
				&& e.GetBehavior<EntityBehaviorLivestockAge>() is { IsBaby: true });
			if (baby == null) return;

			foreach (string key in GrownUpKeepsAttrs)
			{
				// Only keys the baby actually has are copied, and each is cloned so the adult
				// holds its own attribute instance.
				if (baby.WatchedAttributes.HasAttribute(key)) adult.WatchedAttributes[key] = baby.WatchedAttributes[key].Clone();
			}

			// The sick regen block is reapplied from the copied flag, which counts as false when
			// absent.
			LivestockUtil.SetRegenBlocked(adult, "sick", adult.WatchedAttributes.GetBool("lwSick", false));
			adult.World.Logger.Debug("[livestockwelfare] {0} #{1} grew up from #{2}, sick: {3}",
				adult.Code, adult.EntityId, baby.EntityId, adult.WatchedAttributes.GetBool("lwSick", false));
		}

		public override void Dispose()
		{
			// Static state outlives this instance, so it is cleared here.
			Config = null;
			DirtTextures.Clear();
		}
	}
}
