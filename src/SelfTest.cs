/*
 * Runs a scripted check of the livestock mod on a live server when enabled by environment
 * variables, and writes every result as a "[lwselftest]" log line. The run starts only after the
 * game is ready and the chunks around spawn are loaded. Then either the pond scenario or the main
 * flock scenario builds its scene, and a 7-second tick listener walks numbered steps. Each step
 * fires one probe, advances the calendar, and logs state through Log or LogPond. The fields hold
 * the scene for later steps: the named animals, the watched list and the barrel position. The
 * spawning flag is raised around the test's own spawns so the spawn listener does not add them to
 * the watched list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace livestockwelfare
{
    /// <summary>
    /// Opt-in headless self-test: set LW_SELFTEST=1 and start a dedicated server.
    /// Spawns sheep and chickens near spawn, advances time and logs their state.
    /// </summary>
    public class SelfTest : ModSystem
    {
        /// <summary>
        /// Kept from StartServerSide; every other method reaches the world, events and logger
        /// through it.
        /// </summary>
        ICoreServerAPI sapi;
        /// <summary>
        /// True only while Spawn or SpawnBorn is inside SpawnEntity, so the OnEntitySpawn listener
        /// can tell the test's own animals from those spawned elsewhere.
        /// </summary>
        bool spawning;
        /// <summary>
        /// Set by SpawnAndWatch and read by Log and HydrateOrDiedrateTest; it stays null in pond
        /// mode, which never calls them.
        /// </summary>
        BlockPos spawn;
        /// <summary>
        /// Named animals probed at fixed steps; none of them is added to watched, so they are
        /// logged separately in Log.
        /// </summary>
        Entity hutSheep, nursingEwe, newborn, doomedEwe, orphan, chick, hen;
        /// <summary>
        /// barrelPos is assigned only when PlaceWaterBarrel finds its block entity, so BarrelLitres
        /// can report -1 when no barrel exists.
        /// </summary>
        BlockPos barrelPos, controlBarrel;
        /// <summary>
        /// The flock that Log counts and scans: the ten ewes, the ewe lamb, and any sheep spawned
        /// outside the test once the list is non-empty.
        /// </summary>
        readonly List<Entity> watched = new List<Entity>();
        /// <summary>
        /// Filled only by PondTest; each label names the hen in LogPond, and CheckPondReach uses it
        /// to leave out the wild hen.
        /// </summary>
        readonly List<(string label, Entity entity)> pondHens = new List<(string label, Entity entity)>();

        // time step per logged day: 1 day by default, smaller for fixed-step checks
        static readonly float StepHours = float.TryParse(Environment.GetEnvironmentVariable("LW_SELFTEST_STEPHOURS"), out float sh) ? sh : 24f;
        /// <summary>
        /// Number of logged steps, sized so the run covers 16 in-game days: 24 h steps give 16, and
        /// LW_SELFTEST_STEPHOURS=6 gives 384 / 6 = 64 steps.
        /// </summary>
        static int Steps { get { return (int)(16f * 24f / StepHours); } }
        /// <summary>
        /// West offset of the filled barrel from spawn, in blocks.
        /// </summary>
        const int BarrelDistance = 9;

        /// <summary>
        /// Loads only on the server and only when LW_SELFTEST is exactly "1"; any other value, or
        /// no value, keeps the whole system out.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server && Environment.GetEnvironmentVariable("LW_SELFTEST") == "1";
        }

        /// <summary>
        /// Registers the delayed start and a spawn listener; nothing is placed or spawned here.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            // Run waits 3000 ms past GameReady, so the lookups for entity types, items and
            // behaviors see fully loaded assets.
            api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () =>
            {
                // wait for lazy assets (behaviors, attributes, tasks) to finish loading
                api.Event.RegisterCallback(_ => Run(), 3000);
            });

            // sheep spawned by others once watching has begun join the watched list
            api.Event.OnEntitySpawn += (Entity e) =>
            {
                // watched.Count > 0 keeps the listener idle until SpawnAndWatch has added the
                // flock, so it never fires in pond mode; only codes starting with "sheep" are
                // taken.
                if (!spawning && e.Code.Path.StartsWith("sheep") && watched.Count > 0)
                {
                    watched.Add(e);
                    api.Logger.Notification("[lwselftest] new entity {0} #{1}", e.Code.Path, e.EntityId);
                }
            };
        }

        /// <summary>
        /// Performs the asset and registry probes at once, then loads the 3x3 chunk columns around
        /// spawn and starts one of the two scenarios from the centre column's load callback.
        /// </summary>
        void Run()
        {
            // register-error check for the new cause-of-death entity types
            foreach (string code in new[] { "livestockwelfare:deathcause-oldage", "livestockwelfare:deathcause-disease" })
            {
                // A missing type shows up as "MISSING" rather than an exception; its
                // killedByInfoText attribute is logged only when the type resolves.
                var type = sapi.World.GetEntityType(new AssetLocation(code));
                sapi.Logger.Notification("[lwselftest] death cause type {0}: {1}, killedByInfoText={2}", code,
                    type != null ? "found" : "MISSING",
                    type != null ? type.Attributes?["killedByInfoText"].AsString() : null);
            }

            // writes dirt preview PNGs when an output folder is given
            ExportDirtPreviews();

            // reports unknown block codes of a schematic, when one is given
            CheckSchematic();

            // Needs the mod's config to be loaded already; with no config the flag is ignored and
            // animals can still die.
            if (Environment.GetEnvironmentVariable("LW_SELFTEST_NODEATH") == "1" && livestockwelfareModSystem.Config != null)
            {
                livestockwelfareModSystem.Config.Safety.AnimalsCanDie = false;
                sapi.Logger.Notification("[lwselftest] death disabled for this run");
            }

            // Logs whether dry grass carries the groom behavior that the grooming at step 6
            // depends on.
            var grass = sapi.World.GetItem(new AssetLocation("game:drygrass"));
            sapi.Logger.Notification("[lwselftest] dry grass grooming behavior: {0}",
                grass != null && grass.CollectibleBehaviors.Any(b => b is CollectibleBehaviorGroom) ? "found" : "MISSING");

            // This local shadows the field; the field is assigned later in SpawnAndWatch, once the
            // flock exists.
            var spawn = sapi.World.DefaultSpawnPosition.AsBlockPos;
            for (int cx = -1; cx <= 1; cx++)
            {
                for (int cz = -1; cz <= 1; cz++)
                {
                    if (cx != 0 || cz != 0)
                    {
                        // Block X and Z divided by 32 give the chunk column; the eight neighbours
                        // are kept loaded so animals, barrels and the hut away from spawn stay
                        // simulated.
                        sapi.WorldManager.LoadChunkColumnPriority(spawn.X / 32 + cx, spawn.Z / 32 + cz, new ChunkLoadOptions
                        {
                            KeepLoaded = true
                        });
                    }
                }
            }
            // The centre column loads last and carries the only OnLoaded callback, so the scenario
            // starts once that column is ready, on the main thread.
            sapi.WorldManager.LoadChunkColumnPriority(spawn.X / 32, spawn.Z / 32, new ChunkLoadOptions
            {
                KeepLoaded = true,
                OnLoaded = () => sapi.Event.EnqueueMainThreadTask(() =>
                {
                    // LW_SELFTEST_POND=1 runs the pond scenario instead of the flock; the two
                    // never run together.
                    if (Environment.GetEnvironmentVariable("LW_SELFTEST_POND") == "1")
                    {
                        PondTest(spawn);
                    }
                    else
                    {
                        SpawnAndWatch(spawn);
                    }
                }, "lwselftest")
            });
        }

        /// <summary>
        /// Does nothing unless LW_SELFTEST_OUT names a folder; the folder must already exist,
        /// because File.WriteAllBytes does not create folders.
        /// </summary>
        void ExportDirtPreviews()
        {
            string dir = Environment.GetEnvironmentVariable("LW_SELFTEST_OUT");
            if (string.IsNullOrEmpty(dir)) return;

            string[] paths =
            {
                "textures/entity/animal/mammal/hooved/sheep/bighorn/female.png",
                "textures/entity/animal/mammal/hooved/goat/mountain-adult.png",
                "textures/entity/animal/mammal/hooved/pig/eurasian-female1.png",
                "textures/entity/animal/bird/chicken/hen1.png"
            };
            foreach (var asset in paths)
            {
                var a = sapi.Assets.TryGet(new AssetLocation("game", asset));
                // A texture that is not found is logged and skipped, so the remaining previews are
                // still written.
                if (a == null)
                {
                    sapi.Logger.Warning("[lwselftest] preview texture {0} not found", asset); continue;
                }
                using var bmp = new BitmapExternal(a.Data, a.Data.Length, sapi.Logger);
                string name = System.IO.Path.GetFileNameWithoutExtension(asset);
                // Writes four files per texture for dirt amounts 0 to 3; the sheep texture gives
                // female-0.png through female-3.png.
                for (int amount = 0; amount <= 3; amount++)
                {
                    // The decoded bitmap is reused for every amount, and each painted copy, its image
                    // and its encoded data are disposed at the end of the iteration.
                    using var painted = DirtTextures.PaintBitmap(bmp, amount);
                    using var image = SkiaSharp.SKImage.FromBitmap(painted);
                    using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, $"{name}-{amount}.png"), data.ToArray());
                }
                sapi.Logger.Notification("[lwselftest] exported dirt previews for {0}", name);
            }
        }

        /// <summary>
        /// Runs only when LW_SELFTEST_SCHEMATIC names a file; it lists the schematic's block codes
        /// that this world cannot resolve, so "none" means every code is known.
        /// </summary>
        void CheckSchematic()
        {
            string path = Environment.GetEnvironmentVariable("LW_SELFTEST_SCHEMATIC");
            if (string.IsNullOrEmpty(path)) return;

            string error = "";
            var schem = BlockSchematic.LoadFromFile(path, ref error);
            // On a load failure, LoadFromFile returns null and leaves the reason in error, which
            // is logged before returning.
            if (schem == null) { sapi.Logger.Warning("[lwselftest] schematic failed to load: {0}", error); return; }

            var missing = schem.BlockCodes.Values.Where(code => sapi.World.GetBlock(code) == null).ToList();
            sapi.Logger.Notification("[lwselftest] schematic {0}x{1}x{2}, {3} blocks, unknown codes: {4}",
                schem.SizeX, schem.SizeY, schem.SizeZ, schem.Indices.Count,
                missing.Count == 0 ? "none" : string.Join(", ", missing));
        }

        /// <summary>
        /// Builds the flock scene around the spawn column, logs the starting state, then starts the
        /// step listener that runs the probes and advances time.
        /// </summary>
        void SpawnAndWatch(BlockPos spawn)
        {
            // One above the terrain height is the first block above the surface; every placement
            // here uses this Y, except those that take their own column height.
            int y = sapi.World.BlockAccessor.GetTerrainMapheightAt(spawn) + 1;

            // ten ewes in a tight cluster
            for (int i = 0; i < 10; i++)
            {
                // i % 4 and i / 4 lay the ewes out in a grid four wide: i = 9 lands at dx 1, dz 2,
                // and the grid covers dx 0 to 3, dz 0 to 2.
                watched.Add(Spawn("game:sheep-bighorn-adult-female", spawn, i % 4, y, i / 4));
            }
            // The ewe lamb joins watched, so the flock log and the baby filter in Log include her.
            watched.Add(Spawn("game:sheep-bighorn-baby-female", spawn, 0, y, 4));
            // Must be set before Log("spawned"), since Log walks blocks and reads the climate
            // around this position.
            this.spawn = spawn;

            // AI task check: were the mod's tasks added?
            var tasks = watched[0].GetBehavior<EntityBehaviorTaskAI>()?.TaskManager.AllTasks;
            // Checks only watched[0], the first ewe; the other animals are assumed to have the
            // same task list.
            sapi.Logger.Notification("[lwselftest] AI tasks: seek water {0}, seek shelter {1}",
                tasks != null && tasks.Any(t => t is AiTaskLivestockSeekWater) ? "added" : "MISSING",
                tasks != null && tasks.Any(t => t is AiTaskLivestockSeekShelter) ? "added" : "MISSING");

            // a water barrel a few blocks west of the flock
            PlaceWaterBarrel(spawn.AddCopy(0, 0, 0).Set(spawn.X - BarrelDistance, y, spawn.Z), 50);

            // an empty control barrel further away
            controlBarrel = spawn.Copy().Set(spawn.X - 25, sapi.World.BlockAccessor.GetTerrainMapheightAt(spawn.Copy().Set(spawn.X - 25, y, spawn.Z)) + 1, spawn.Z);
            // This barrel is placed at its own column's height 25 blocks west and gets no liquid.
            sapi.World.BlockAccessor.SetBlock(sapi.World.GetBlock(new AssetLocation("game:barrel")).Id, controlBarrel);

            // a hut 10 blocks away
            BuildHut(spawn.AddCopy(10, 0, 0).Set(spawn.X + 10, y, spawn.Z));
            // Placed at dx 12, dz 2, the middle of the hut's hollow, which spans X+11 to X+13 and
            // Z+1 to Z+3, so she starts inside the closed shell.
            hutSheep = Spawn("game:sheep-bighorn-adult-female", spawn, 12, y, 2);

            nursingEwe = Spawn("game:sheep-bighorn-adult-female", spawn, -6, y, 8);
            // The lamb is spawned on the ewe's exact position with the reproduction origin; the
            // log below shows whether it was linked to her.
            newborn = SpawnBorn("game:sheep-bighorn-baby-male", nursingEwe);

            // second pair for a hand-fed orphan; mother dies on day 2
            doomedEwe = Spawn("game:sheep-bighorn-adult-female", spawn, -16, y, 8);
            // This lamb loses its mother at step 2 and is then fed by hand on steps 3 to 5.
            orphan = SpawnBorn("game:sheep-bighorn-baby-female", doomedEwe);

            chick = Spawn("game:chicken-baby", spawn, 6, y, 10);

            // a dirty adult hen
            hen = Spawn("game:chicken-hen", spawn, 8, y, 10);
            // Starts the hen at filth 0.8, so her dirt and grooming state can be followed in Log.
            hen.WatchedAttributes.SetFloat("lwFilth", 0.8f);

            // a muck block near the flock
            var muckType = sapi.World.GetBlock(new AssetLocation("livestockwelfare", "muck-4"));
            // Placed at X+6, Z+11, inside the area that Log counts muck in.
            sapi.World.BlockAccessor.SetBlock(muckType.Id, spawn.Copy().Set(spawn.X + 6, y, spawn.Z + 11));

            // another one whose support is dug out from under it
            BlockPos floatingMuck = spawn.Copy().Set(spawn.X - 20, y, spawn.Z - 10);
            sapi.World.BlockAccessor.SetBlock(muckType.Id, floatingMuck);
            // Breaks the block under the second muck; step 1 logs what stands at its position
            // afterwards. This muck lies outside Log's counting area.
            sapi.World.BlockAccessor.BreakBlock(floatingMuck.DownCopy(), null);

            // Each lamb's lwMotherId should equal the id of the ewe it was spawned on; 0 means no
            // mother was recorded.
            sapi.Logger.Notification("[lwselftest] birth: newborn mother {0} (ewe #{1}), orphan-to-be mother {2} (ewe #{3})",
                newborn.WatchedAttributes.GetLong("lwMotherId", 0), nursingEwe.EntityId,
                orphan.WatchedAttributes.GetLong("lwMotherId", 0), doomedEwe.EntityId);

            // groomable species?
            var hygiene = hen.GetBehavior<EntityBehaviorLivestockHygiene>();
            // Values are null when an animal lacks the hygiene behavior.
            sapi.Logger.Notification("[lwselftest] groomable: hen {0}, chick {1}, ewe {2}",
                hygiene?.CanBeGroomed,
                chick.GetBehavior<EntityBehaviorLivestockHygiene>()?.CanBeGroomed,
                nursingEwe.GetBehavior<EntityBehaviorLivestockHygiene>()?.CanBeGroomed);

            // boiling water beside the hut
            sapi.World.BlockAccessor.SetBlock(
                sapi.World.GetBlock(new AssetLocation("game:boilingwater-still-7")).Id,
                spawn.Copy().Set(spawn.X + 11, y, spawn.Z + 1));

            Log("spawned");

            int step = 0;
            // The listener never unregisters; after the last step each tick returns before
            // advancing time.
            sapi.Event.RegisterGameTickListener(dt =>
            {
                // Steps 1 to 4 run before the Steps guard, so the probes run even when a large
                // LW_SELFTEST_STEPHOURS makes Steps smaller than 4.
                if (++step == 1)
                {
                    // what is left where the muck rested once its ground was dug out
                    sapi.Logger.Notification("[lwselftest] muck after digging out its ground: {0}",
                        sapi.World.BlockAccessor.GetBlock(floatingMuck).Code);
                }
                if (step == 2)
                {
                    HeatTest();
                }
                if (step == 3)
                {
                    NightTest();
                }
                if (step == 4)
                {
                    HydrateOrDiedrateTest();
                }

                // Everything below runs only while step ≤ Steps; with Steps = 4 (96 h steps) the
                // step 5 feeding and step 6 grooming never happen.
                if (step > Steps)
                {
                    return;
                }

                // Time jumps a whole step at once; the following log shows its effect on thirst,
                // dirt, sickness and nursing.
                sapi.World.Calendar.Add(StepHours);
                Log("day +" + step);

                // the first two sick animals
                foreach (var e in watched.Where(e => e.Alive && e.WatchedAttributes.GetBool("lwSick")).Take(2))
                {
                    sapi.Logger.Notification("[lwselftest]   sick #{0}: walkspeed {1:0.00}, lying {2}",
                        e.EntityId, e.Stats.GetBlended("walkspeed"), e.AnimManager.IsAnimationActive("sleep"));
                }

                // Runs after that step's log, so the death first appears in the next step's log.
                if (step == 2)
                {
                    // kill the orphan's mother
                    LivestockUtil.Kill(doomedEwe, LivestockUtil.DiseaseDeathCause);
                }

                // Thirst 0.9 plus an infection on a nursing ewe; later logs show the effect on her
                // and her lamb.
                if (step == 3 && nursingEwe.Alive)
                {
                    // make the nursing ewe thirsty and infected
                    nursingEwe.WatchedAttributes.SetFloat("lwThirst", 0.9f);
                    nursingEwe.GetBehavior<EntityBehaviorLivestockHygiene>()?.Infect();
                }

                if (step == 3 && orphan.Alive)
                {
                    // feed the orphan a held carrot
                    HeldFeedCarrot();
                }

                // hand feed the orphan milk, then flax grain, then milk again
                if (step >= 3 && step <= 5 && orphan.Alive)
                {
                    // Step 3 gives milk, step 4 gives flax grain and step 5 gives milk again; each
                    // call logs the orphan's status before and after feeding.
                    HandFeedOrphan(step == 4 ? "game:grain-flax" : null);
                }

                // Grooms the first living watched animal, usually the first ewe, by 0.25 and logs
                // its filth before and after.
                if (step == 6)
                {
                    var dirty = watched.FirstOrDefault(e => e.Alive)?.GetBehavior<EntityBehaviorLivestockHygiene>();
                    if (dirty != null)
                    {
                        float before = dirty.Filth;
                        dirty.Groom(0.25);
                        sapi.Logger.Notification("[lwselftest] groomed: filth {0:0.00} -> {1:0.00}", before, dirty.Filth);
                    }
                }
            }, 7000);
        }

        // steps a carrot's held use by an adult agent aimed at the orphan
        void HeldFeedCarrot()
        {
            // The orphan is not in watched; the first living adult feeds her, and the cast gives
            // null if that entity is not an EntityAgent.
            var feeder = watched.First(e => e.Alive && e != orphan && e.Code.Path.Contains("adult")) as EntityAgent;
            // Shift is held for the whole use and released at the end together with the hand use.
            feeder.Controls.ShiftKey = true;
            var slot = new DummySlot(new ItemStack(sapi.World.GetItem(new AssetLocation("game:vegetable-carrot")), 5));
            var es = new EntitySelection { Entity = orphan, Position = orphan.Pos.XYZ };
            // The orphan's Nourished value is compared before and after.
            var orphanNursing = orphan.GetBehavior<EntityBehaviorLivestockNursing>();
            float nourishedBefore = orphanNursing.Nourished;

            EnumHandHandling handling = EnumHandHandling.NotHandled;
            slot.Itemstack.Collectible.OnHeldUseStart(slot, feeder, null, es, EnumHandInteract.HeldItemInteract, true, ref handling);
            var steps = new System.Text.StringBuilder();
            float sec = 0;
            // If the carrot's start does not handle the use, phase starts as None and the loop
            // never steps.
            EnumHandInteract phase = handling == EnumHandHandling.NotHandled ? EnumHandInteract.None : EnumHandInteract.HeldItemInteract;
            // Steps in 0.1 s increments until the item returns None or 3 s have passed, so at most
            // about 30 steps; every step appends "seconds:phase" to the log.
            while (phase != EnumHandInteract.None && sec < 3f)
            {
                sec += 0.1f;
                feeder.Controls.HandUse = phase;
                phase = slot.Itemstack.Collectible.OnHeldUseStep(sec, slot, feeder, null, es);
                steps.Append($"{sec:0.0}:{phase} ");
            }
            // The ?. covers a stack emptied during the use.
            slot.Itemstack?.Collectible.OnHeldUseStop(sec, slot, feeder, null, es, EnumHandInteract.HeldItemInteract);

            sapi.Logger.Notification("[lwselftest] held carrot feed: start {0}, steps {1}, nourished {2:0.00} -> {3:0.00}, carrots left {4}",
                handling, steps, nourishedBefore, orphanNursing.Nourished, slot.StackSize);

            feeder.Controls.ShiftKey = false;
            feeder.Controls.HandUse = EnumHandInteract.None;
        }

        /// <summary>
        /// A null code feeds a bucket of milk; any other code feeds four items of that item.
        /// </summary>
        void HandFeedOrphan(string code)
        {
            var orphanNursing = orphan.GetBehavior<EntityBehaviorLivestockNursing>();
            ItemStack stack;
            if (code == null)
            {
                // a pail of milk
                var bucket = (BlockLiquidContainerBase)sapi.World.GetBlock(new AssetLocation("game:woodbucket"));
                stack = new ItemStack(bucket, 1);
                // The bucket is offered 10000 milk items and asked for 10 litres; the bucket
                // decides how much it takes.
                bucket.TryPutLiquid(stack, new ItemStack(sapi.World.GetItem(new AssetLocation("game:milkportion")), 10000), 10f);
            }
            else
            {
                stack = new ItemStack(sapi.World.GetItem(new AssetLocation(code)), 4);
            }
            var slot = new DummySlot(stack);

            var trough = orphan.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager.AllTasks
                .FirstOrDefault(t => t is AiTaskSeekFoodAndEat);
            bool handFeedBehavior = stack.Collectible.CollectibleBehaviors.Any(b => b is CollectibleBehaviorHandFeed);

            // Status, wish and acceptance are read before HandFeed, so the log shows the state
            // before and after the feed.
            string status = orphanNursing.StatusText("en");
            bool wants = orphanNursing.WantsHandFeeding;
            bool accepts = orphanNursing.CanHandFeedWith(stack);
            orphanNursing.HandFeed(slot, orphan as EntityAgent);
            // Read after HandFeed has run.
            bool knewTrough = orphan.WatchedAttributes.GetBool("lwKnowsTrough");

            // Reports what sits in the orphan's left hand after feeding, whether its model has a
            // LeftHand attachment point, and whether the eat animation plays.
            sapi.Logger.Notification("[lwselftest] mouth after feeding: {0}, LeftHand attachment point {1}, eat anim {2}",
                ((EntityAgent)orphan).LeftHandItemSlot?.Itemstack?.Collectible.Code?.ToString() ?? "empty",
                orphan.AnimManager.Animator?.GetAttachmentPointPose("LeftHand") != null ? "found" : "MISSING",
                orphan.AnimManager.IsAnimationActive("eat"));
            // The trough result calls the task manager's private ShouldExecuteTask through
            // reflection; if that method is renamed, GetMethod returns null and the Invoke throws.
            sapi.Logger.Notification("[lwselftest] hand feed {0}: behavior {1}, wants {2}, accepts {3}, knew trough before {4}; {5} -> {6}; left {7}; trough task {8}",
                code ?? "milk", handFeedBehavior, wants, accepts, knewTrough, status,
                orphanNursing.StatusText("en"),
                code != null ? slot.StackSize + " grain" : ((BlockLiquidContainerBase)stack.Collectible).GetCurrentLitres(slot.Itemstack) + " L",
                trough != null ? "allowed " + typeof(AiTaskManager)
                    .GetMethod("ShouldExecuteTask", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(orphan.GetBehavior<EntityBehaviorTaskAI>().TaskManager, new object[] { trough }) : "none");
        }

        // hot weather stress on a flock sheep until she lies down
        void HeatTest()
        {
            // Picks the first living adult of the open-air flock, leaving out the hut sheep; with
            // none alive the probe is skipped.
            var flockSheep = watched.FirstOrDefault(e => e.Alive && e != hutSheep && e.Code.Path.Contains("adult"));
            if (flockSheep == null) return;

            var shelter = flockSheep.GetBehavior<EntityBehaviorLivestockShelter>();
            var hygiene = flockSheep.GetBehavior<EntityBehaviorLivestockHygiene>();
            // The weather attributes are written directly instead of waiting for real weather; the
            // private shelter update below then reads them.
            flockSheep.WatchedAttributes.SetInt("lwWeatherConditions", 328);
            flockSheep.WatchedAttributes.SetFloat("lwWeatherStress", 0.5f);

            // is the trough task still allowed?
            var manager = flockSheep.GetBehavior<EntityBehaviorTaskAI>().TaskManager;
            var troughTask = manager.AllTasks.FirstOrDefault(t => t is AiTaskSeekFoodAndEat);
            // Reads whether the trough task may still start under this heat, through the same
            // private ShouldExecuteTask.
            object troughAllowed = troughTask == null ? "no task" : typeof(AiTaskManager)
                .GetMethod("ShouldExecuteTask", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { troughTask });

            var m = typeof(EntityBehaviorLivestockShelter).GetMethod("UpdateListless", BindingFlags.NonPublic | BindingFlags.Instance);
            int passes = 0;
            // Calls the private UpdateListless until hygiene reports the sheep held still, capped
            // at 500 calls; the count shows how many checks she took to lie down.
            while (!hygiene.IsHeldStill && passes < 500)
            {
                m.Invoke(shelter, new object[] { livestockwelfareModSystem.Config.Weather });
                passes++;
            }
            sapi.Logger.Notification("[lwselftest] heat: status '{0}', trough allowed {1}, lay down after {2} checks (held {3})",
                shelter.StatusText("en"), troughAllowed, passes, hygiene.IsHeldStill);
        }

        // advance to 23:00 and check the conditions of a flock sheep and the hut sheep
        void NightTest()
        {
            double h = sapi.World.Calendar.HourOfDay;
            // Hours until the next 23:00: at 10.0 h, (14 + 23) % 24 = 13; at 23.5 h, 23.5 % 24 =
            // 23.5, which lands on 23:00 of the next day.
            sapi.World.Calendar.Add((float)(((24 - h) + 23) % 24));
            var m = typeof(EntityBehaviorLivestockShelter).GetMethod("CheckConditions", BindingFlags.NonPublic | BindingFlags.Instance);
            // Compares an open-air sheep with the hut sheep at the same hour; a missing flock
            // sheep is skipped.
            foreach (var e in new[] { watched.FirstOrDefault(e => e.Alive && e != hutSheep && e.Code.Path.Contains("adult")), hutSheep })
            {
                if (e == null) continue;
                var shelter = e.GetBehavior<EntityBehaviorLivestockShelter>();
                // Runs the private condition check once on each sheep, so the status text reflects
                // the new hour at once.
                m.Invoke(shelter, new object[] { livestockwelfareModSystem.Config.Weather });
                sapi.Logger.Notification("[lwselftest] night {0:0.0}h: {1}: '{2}'",
                    sapi.World.Calendar.HourOfDay, e == hutSheep ? "hut sheep" : "flock sheep", shelter.StatusText("en"));
            }
        }

        // which waters, including those of the HydrateOrDiedrate mod, count as drinkable or undrinkable
        void HydrateOrDiedrateTest()
        {
            // Both private statics take a barrel; the code here treats a non-null WaterSlot result
            // as drinkable and logs HoldsUndrinkable as it is returned.
            var canDrink = typeof(EntityBehaviorLivestockThirst).GetMethod("WaterSlot", BindingFlags.NonPublic | BindingFlags.Static);
            var undrinkable = typeof(EntityBehaviorLivestockThirst).GetMethod("HoldsUndrinkable", BindingFlags.NonPublic | BindingFlags.Static);

            // a fresh barrel 30 blocks west of spawn
            BlockPos at = spawn.Copy().Set(spawn.X - 30, sapi.World.BlockAccessor.GetTerrainMapheightAt(spawn.Copy().Set(spawn.X - 30, 0, spawn.Z)) + 1, spawn.Z);
            // Placed at its own column's height 30 blocks west, away from the 9-block and 25-block
            // barrels.
            sapi.World.BlockAccessor.SetBlock(sapi.World.GetBlock(new AssetLocation("game:barrel")).Id, at);
            var barrel = sapi.World.BlockAccessor.GetBlockEntity(at) as BlockEntityBarrel;
            if (barrel == null) return;

            string[] waters =
            {
                "hydrateordiedrate:waterportion-fresh-rain-clean",
                "hydrateordiedrate:waterportion-fresh-well-tainted",
                "game:waterportion"
            };
            foreach (var w in waters)
            {
                var water = sapi.World.GetItem(new AssetLocation(w));
                // Items from a mod that is not installed do not resolve; they are logged as not
                // loaded and skipped.
                if (water == null) { sapi.Logger.Notification("[lwselftest] water {0}: not loaded", w); continue; }

                // Each water replaces the previous one in slot 1, the slot PlaceWaterBarrel and
                // BarrelLitres also use for the liquid.
                barrel.Inventory[1].Itemstack = new ItemStack(water, 1000);
                sapi.Logger.Notification("[lwselftest] water {0}: drinkable {1}, undrinkable {2}", w,
                    canDrink.Invoke(null, new object[] { barrel }) != null, undrinkable.Invoke(null, new object[] { barrel }));
            }
        }

        // two thirsty hens beside ponds, and a wild one far away
        void PondTest(BlockPos at)
        {
            // Builds two ponds 12 blocks apart, places a thirsty hen beside each and a wild hen
            // away from them, breaks a muck block, then logs for four ticks.
            var blocks = sapi.World.BlockAccessor;
            var water = sapi.World.GetBlock(new AssetLocation("game:water-still-7"));

            for (int i = 0; i < 2; i++)
            {
                // a 3x3 pond two blocks deep: level with the ground first, one block lower second
                BlockPos corner = at.AddCopy(i * 12, 0, 0);
                int y0 = blocks.GetTerrainMapheightAt(corner) + 1;
                for (int dx = 0; dx < 3; dx++)
                {
                    for (int dz = 0; dz < 3; dz++)
                    {
                        // Relative to y0, the first block above ground: pond 0 is flooded at -2
                        // and -1, so its top is level with the ground; pond 1 is flooded at -3 and
                        // -2, with -1 cleared, so its top is one lower.
                        for (int dy = -3; dy <= 2; dy++)
                        {
                            BlockPos p = corner.AddCopy(dx, 0, dz).Set(corner.X + dx, y0 + dy, corner.Z + dz);
                            bool flooded = i == 0 ? (dy == -2 || dy == -1) : (dy == -3 || dy == -2);
                            // Levels 0 to 2 are cleared to air over both ponds; pond 0's level -3
                            // is left as it was.
                            bool cleared = dy >= 0 || (i == 1 && dy == -1);
                            if (flooded) blocks.SetBlock(water.Id, p);
                            else if (cleared) blocks.SetBlock(0, p);
                        }
                    }
                }

                // a thirsty hen on the bank, just clear of the pond's edge
                var hen = Spawn("game:chicken-hen", corner, 1, y0, 3);
                // The pond spans Z to Z+2, so its far face is at Z+3; half the box width plus 0.01
                // puts the hen's box just past it, so a box 0.6 wide puts her at Z+3.31.
                hen.Pos.Z = corner.Z + 3 + hen.SelectionBox.Width / 2f + 0.01;
                hen.WatchedAttributes.SetFloat("lwThirst", 0.9f);
                pondHens.Add((i == 0 ? "pond level hen" : "pond lower hen", hen));
            }

            // wild bird far from any source
            var wild = Spawn("game:chicken-hen", at.AddCopy(-20, 0, -20), 0, blocks.GetTerrainMapheightAt(at.AddCopy(-20, 0, -20)) + 1, 0);
            // Marked as wild, with thirst 1.0, about 20 blocks from both ponds.
            wild.Attributes.SetString("origin", "wild");
            wild.WatchedAttributes.SetFloat("lwThirst", 1.0f);
            pondHens.Add(("wild hen", wild));

            // broken from the ground: which stacks does a muck-4 drop?
            BlockPos muckPos = at.AddCopy(-6, 0, -6);
            muckPos.Y = blocks.GetTerrainMapheightAt(muckPos) + 1;
            blocks.SetBlock(sapi.World.GetBlock(new AssetLocation("livestockwelfare", "muck-4")).Id, muckPos);
            // Broken without a player; step 1 logs the item entities within 3 blocks of the
            // block's centre as the drops.
            blocks.BreakBlock(muckPos, null);

            int step = 0;
            sapi.Event.RegisterGameTickListener(_ =>
            {
                if (++step == 1)
                {
                    var dropped = sapi.World.GetEntitiesAround(muckPos.ToVec3d().Add(0.5, 0.5, 0.5), 3, 3,
                        e => e is EntityItem).Select(e => ((EntityItem)e).Itemstack?.StackSize + "x " + ((EntityItem)e).Itemstack?.Collectible?.Code);
                    sapi.Logger.Notification("[lwselftest] broken muck-4 dropped: {0}", string.Join(", ", dropped));
                }
                // Four steps in all: step 1 logs the drops and the reach, and step 2 skips 72
                // hours after its log, so steps 3 and 4 show the state after those days.
                if (step > 4) return;

                LogPond(step);
                if (step == 1) CheckPondReach();
                if (step == 2) sapi.World.Calendar.Add(72f); // three days on
            }, 7000);
        }

        // distance from each pond hen's box to the water she would drink from
        void CheckPondReach()
        {
            foreach (var pair in pondHens.Where(p => p.label != "wild hen"))
            {
                var (label, hen) = pair;
                // Each hen searches 16 around her, with a predicate that rejects everything; a
                // null result is logged as no water found.
                var found = hen.GetBehavior<EntityBehaviorLivestockThirst>()?.FindDrinkTarget(16, _ => false);
                if (found == null) { sapi.Logger.Notification("[lwselftest] {0}: no water found", label); continue; }

                var (water, _) = found.Value;
                // The selection box is moved to the hen's world position, so the distances are
                // measured from her box edges, not from her centre.
                var box = hen.SelectionBox.ToDouble().Translate(hen.Pos.X, hen.Pos.Y, hen.Pos.Z);
                double toBottom = box.ShortestDistanceFrom(water.ToVec3d().Add(0.5, 0, 0.5));
                // The bottom point is at the water block's centre at its floor; the surface point
                // is 0.9 above it.
                double toSurface = box.ShortestDistanceFrom(water.ToVec3d().Add(0.5, 0.9, 0.5));

                sapi.Logger.Notification("[lwselftest] {0} at {1:0.00} {2:0.00} {3:0.00}: water {4}, distance to its bottom {5:0.00}, to its surface {6:0.00} (arrived within 1.30)",
                    label, hen.Pos.X, hen.Pos.Y, hen.Pos.Z, water, toBottom, toSurface);
            }
        }

        void LogPond(int step)
        {
            foreach (var (label, hen) in pondHens)
            {
                // Health comes from the "health" tree's currenthealth and logs empty when the tree
                // is missing.
                sapi.Logger.Notification("[lwselftest] {0} #{1} step {2}: alive {3}, thirst {4:0.00}, health {5:0.0}, at {6}",
                    label, hen.EntityId, step, hen.Alive,
                    hen.WatchedAttributes.GetFloat("lwThirst"),
                    (hen.WatchedAttributes["health"] as ITreeAttribute)?.GetFloat("currenthealth"), hen.Pos.AsBlockPos);
            }
        }

        /// <summary>
        /// Spawns a lamb on the mother's exact position with the reproduction origin and generation
        /// 1; spawning hides it from the spawn listener.
        /// </summary>
        Entity SpawnBorn(string code, Entity mother)
        {
            var type = sapi.World.GetEntityType(new AssetLocation(code));
            var e = sapi.World.ClassRegistry.CreateEntity(type);
            e.Pos.SetFrom(mother.Pos);
            e.Attributes.SetString("origin", "reproduction");
            e.WatchedAttributes.SetInt("generation", 1);
            spawning = true;
            sapi.World.SpawnEntity(e);
            spawning = false;
            return e;
        }

        /// <summary>
        /// Stores 100 items per litre, so 50 L becomes 5000 water items; barrelPos is recorded only
        /// once the barrel entity is filled.
        /// </summary>
        void PlaceWaterBarrel(BlockPos pos, int litres)
        {
            var blocks = sapi.World.BlockAccessor;
            blocks.SetBlock(sapi.World.GetBlock(new AssetLocation("game:barrel")).Id, pos);
            var barrel = blocks.GetBlockEntity(pos) as BlockEntityBarrel;
            if (barrel == null)
            {
                sapi.Logger.Warning("[lwselftest] barrel block entity missing");
                return;
            }
            barrel.Inventory[1].Itemstack = new ItemStack(sapi.World.GetItem(new AssetLocation("game:waterportion")), litres * 100);
            // Marks the barrel changed after its slot was written directly, bypassing the
            // inventory.
            barrel.MarkDirty();
            barrelPos = pos;
        }

        float BarrelLitres()
        {
            var barrel = barrelPos == null ? null : sapi.World.BlockAccessor.GetBlockEntity(barrelPos) as BlockEntityBarrel;
            // Converts items back to litres: 5000 items give 50.00; -1 means no barrel was ever
            // placed or its entity is gone.
            return barrel == null ? -1 : barrel.Inventory[1].StackSize / 100f;
        }

        void BuildHut(BlockPos corner)
        {
            // a closed 5x4x5 plank shell around a 3x2x3 hollow
            var plank = sapi.World.GetBlock(new AssetLocation("game:planks-aged-ud"));
            var blocks = sapi.World.BlockAccessor;
            // Floor at dy -1, roof at dy 2, and walls on all four sides with no opening.
            for (int dx = 0; dx <= 4; dx++)
            {
                for (int dy = -1; dy <= 2; dy++)
                {
                    for (int dz = 0; dz <= 4; dz++)
                    {
                        bool interior = dx >= 1 && dx <= 3 && dz >= 1 && dz <= 3 && dy >= 0 && dy <= 1;
                        // Writes every cell, so the hollow is cleared of terrain as well.
                        blocks.SetBlock(interior ? 0 : plank.Id, corner.AddCopy(dx, dy, dz));
                    }
                }
            }
        }

        /// <summary>
        /// Places the entity at the centre of the block offset by dx and dz, with feet at y, and
        /// tags it as player placed.
        /// </summary>
        Entity Spawn(string code, BlockPos at, int dx, int y, int dz)
        {
            var type = sapi.World.GetEntityType(new AssetLocation(code));
            var e = sapi.World.ClassRegistry.CreateEntity(type);
            e.Pos.SetPos(at.X + 0.5 + dx, y, at.Z + 0.5 + dz);
            e.Attributes.SetString("origin", "playerplaced");
            spawning = true;
            sapi.World.SpawnEntity(e);
            spawning = false;
            return e;
        }

        /// <summary>
        /// Writes one snapshot: flock counts, muck near spawn, shelter and thirst for an open-air
        /// and the hut sheep, barrel state, the named animals, and up to four notable watched
        /// animals.
        /// </summary>
        void Log(string label)
        {
            int alive = watched.Count(e => e.Alive);
            int sick = watched.Count(e => e.Alive && e.WatchedAttributes.GetBool("lwSick"));

            int muckBlocks = 0, muckLevels = 0;
            // Counts every block in the livestockwelfare domain from -10 to +14 around spawn,
            // which takes in the muck at X+6, Z+11 but not the floating one at X-20.
            sapi.World.BlockAccessor.WalkBlocks(spawn.AddCopy(-10, -2, -10), spawn.AddCopy(14, 3, 14), (block, x, y, z) =>
            {
                if (block.Code?.Domain != "livestockwelfare") return;
                muckBlocks++;
                // The digit after the last dash is the level: muck-4 adds '4' - '0' = 4.
                muckLevels += block.LastCodePart()[0] - '0';
            }, false);

            sapi.Logger.Notification("[lwselftest] {0}: day {1:0.0}, {2}/{3} alive, {4} sick, muck: {5} blocks / {6} levels",
                label, sapi.World.Calendar.TotalDays, alive, watched.Count, sick, muckBlocks, muckLevels);

            // weather at spawn, and the shelter status of an open-air and the hut sheep
            var climate = sapi.World.BlockAccessor.GetClimateAt(spawn, EnumGetClimateMode.NowValues, 0);
            // The first living watched animal is treated as the open-air sheep; a null hut sheep
            // or a missing shelter behavior skips its line.
            foreach (var (where, e) in new[] { ("open", watched.FirstOrDefault(w => w.Alive)), ("hut", hutSheep) })
            {
                var shelter = e?.GetBehavior<EntityBehaviorLivestockShelter>();
                if (shelter != null)
                {
                    sapi.Logger.Notification("[lwselftest]   weather {0}: {1}°C rain {2:0.00} -> {3}; thirst {4:0.00}, water: {5}",
                        where,
                        climate?.Temperature,
                        climate?.Rainfall,
                        shelter.StatusText("en"),
                        e.GetBehavior<EntityBehaviorLivestockThirst>()?.Thirst,
                        e.GetBehavior<EntityBehaviorLivestockThirst>()?.WaterSourceText("en"));
                }
            }

            // is the barrel still within reach?
            double distance = barrelPos == null ? -1 : watched.Where(e => e.Alive).Select(e => e.Pos.DistanceTo(barrelPos.ToVec3d().Add(0.5, 0, 0.5))).DefaultIfEmpty(-1).Min();
            // DefaultIfEmpty yields -1 for the distance and 0 for thirst when no watched animal is
            // alive.
            float highestThirst = watched.Where(e => e.Alive).Select(e => e.GetBehavior<EntityBehaviorLivestockThirst>()?.Thirst ?? 0).DefaultIfEmpty(0).Max();
            sapi.Logger.Notification("[lwselftest]   barrel water: {0:0.00} L, nearest sheep {1:0.0} blocks away, highest thirst {2:0.00}",
                BarrelLitres(), distance, highestThirst);

            // The named animals are logged even after death, with alive false.
            foreach (var (name, e) in new[] { ("ewe", nursingEwe), ("newborn", newborn), ("orphan", orphan), ("chick", chick), ("hen", hen) })
            {
                if (e == null) continue;
                var tree = e.WatchedAttributes;
                sapi.Logger.Notification("[lwselftest]   {0} {1} #{2}: alive {3}, nursing: {4}, filth {5:0.00}, sick {6}, health {7:0.0}, grow start {8:0.0} h, thirst {9:0.00}",
                    name, e.Code.Path, e.EntityId, e.Alive,
                    e.GetBehavior<EntityBehaviorLivestockNursing>()?.StatusText("en") ?? "-",
                    tree.GetFloat("lwFilth"), tree.GetBool("lwSick"),
                    (tree["health"] as ITreeAttribute)?.GetFloat("currenthealth"),
                    tree.GetTreeAttribute("grow")?.GetDouble("timeSpawned") ?? -1,
                    tree.GetFloat("lwThirst"));
            }

            // first watched animal, plus any male, baby or sick one
            foreach (var e in watched.Where(e => e.Alive && (e == watched[0] || !e.Code.Path.EndsWith("-female") || e.Code.Path.Contains("baby") || e.WatchedAttributes.GetBool("lwSick"))).Take(4))
            {
                var tree = e.WatchedAttributes;
                double ageYears = sapi.World.Calendar.TotalDays - tree.GetDouble("lwBirthTotalDays");
                // Days since lwBirthTotalDays over days per year: 36 days with 12 days per year
                // gives 3.00 y; a missing birth day reads as 0, so the whole calendar age is
                // shown.
                ageYears /= sapi.World.Calendar.DaysPerYear;

                string sickText = tree.GetBool("lwSick").ToString();
                if (tree.GetBool("lwCollapsed")) sickText += " COLLAPSED sleepAnim=" + e.AnimManager.IsAnimationActive("sleep");

                // regenSpeed is shown only when the attribute exists, otherwise "-".
                string outlook = string.Format("lifespan {0:0.00} y, filth {1:0.00}, sick {2}, health {3:0.0}, regenSpeed {4}",
                    tree.GetDouble("lwLifespanYears"), tree.GetFloat("lwFilth"), sickText,
                    (tree["health"] as ITreeAttribute)?.GetFloat("currenthealth"),
                    tree.HasAttribute("regenSpeed") ? tree.GetFloat("regenSpeed").ToString() : "-");

                sapi.Logger.Notification("[lwselftest]   {0} #{1}: age {2:0.00} y, {3}",
                    e.Code.Path, e.EntityId, ageYears, outlook);
            }
        }
    }
}
