// Stands in for the game's dedicated server: loads the stand-in content and the mod folders, runs
// the start-up sequence in the game's order and then the loop in fixed steps of simulated time.
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public class ServerMain
    {
        public readonly ServerAPI Api;
        public readonly Logger Logger = new();
        /// Simulated milliseconds per step of the loop.
        public int StepMs = 100;
        readonly List<string> modFolders;

        public ServerWorld World => Api.ServerWorld;

        /// The stand-in client is the same program with a client API: its world is the client's.
        public ServerMain(string dataPath, IEnumerable<string> modFolders, bool toConsole = true, EnumAppSide side = EnumAppSide.Server)
        {
            Logger.ToConsole = toConsole;
            Api = side == EnumAppSide.Client ? new ClientAPI(dataPath, Logger) : new ServerAPI(dataPath, Logger);
            this.modFolders = modFolders.ToList();
        }

        /// The folder that holds the stand-in game content.
        public static string ContentRoot => Path.Combine(AppContext.BaseDirectory, "gamecontent");

        void RegisterGameClasses()
        {
            var registry = Api.Registry;
            registry.Blocks["Block"] = typeof(Block);
            registry.Blocks["BlockBarrel"] = typeof(BlockLiquidContainerBase);
            registry.Blocks["BlockBucket"] = typeof(BlockLiquidContainerBase);
            registry.Blocks["BlockGroundStorage"] = typeof(BlockGroundStorage);
            registry.Items["Item"] = typeof(Item);
            registry.Entities["EntityAgent"] = typeof(EntityAgent);
            registry.Entities["EntityPlayer"] = typeof(EntityPlayer);
            registry.Entities["EntityItem"] = typeof(EntityItem);
            registry.BlockEntities["Barrel"] = typeof(BlockEntityBarrel);
            registry.BlockEntities["Trough"] = typeof(BlockEntityTrough);
            registry.BlockEntities["GroundStorage"] = typeof(BlockEntityGroundStorage);
            registry.EntityBehaviors["health"] = typeof(EntityBehaviorHealth);
            registry.EntityBehaviors["taskai"] = typeof(EntityBehaviorTaskAI);
            registry.EntityBehaviors["emotionstates"] = typeof(EntityBehaviorEmotionStates);
            registry.EntityBehaviors["multiply"] = typeof(EntityBehaviorMultiply);
            registry.EntityBehaviors["grow"] = typeof(EntityBehaviorGrow);
            AiTaskRegistry.Register<AiTaskSeekFoodAndEat>("seekfoodandeat");
        }

        /// Creates the mod systems of a mod folder: its modinfo.json and the ModSystems in its dlls.
        IEnumerable<ModSystem> LoadMod(string folder)
        {
            var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
            var mod = new Mod { Info = info, Logger = Logger, SourcePath = folder };
            Logger.Notification("Loading mod {0} {1} from {2}", info.ModID, info.Version, folder);
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(dll);
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                {
                    var system = (ModSystem)Activator.CreateInstance(type);
                    system.Mod = mod;
                    yield return system;
                }
            }
        }

        /// The game's start-up: mod systems, ShouldLoad, Start, assets with patches,
        /// AssetsFinalize, StartServerSide, then the run phases.
        public void Start()
        {
            Lang.Clear();
            RegisterGameClasses();
            var systems = new List<ModSystem> { new RoomRegistry { Mod = new Mod { Info = new ModInfo { ModID = "game" }, Logger = Logger } } };
            foreach (string folder in modFolders) systems.AddRange(LoadMod(folder));
            Api.ModSystems.AddRange(systems.Where(s => s.ShouldLoad(Api.Side)).OrderBy(s => s.ExecuteOrder()));
            foreach (ModSystem system in Api.ModSystems) Logger.Notification("Mod system {0} loaded", system.GetType().Name);

            foreach (ModSystem system in Api.ModSystems) system.Start(Api);

            Api.AssetManager = new AssetManager(Api, new[] { ContentRoot }.Concat(modFolders.Select(f => Path.Combine(f, "assets"))).ToList());
            Api.AssetManager.LoadLanguages();
            Api.AssetManager.LoadTypes();

            foreach (ModSystem system in Api.ModSystems) system.AssetsFinalize(Api);
            if (Api is ClientAPI client)
            {
                client.BakeEntityTextures();
                foreach (ModSystem system in Api.ModSystems) system.StartClientSide(client);
                Logger.Notification("Client running");
                return;
            }
            foreach (ModSystem system in Api.ModSystems) system.StartServerSide(Api);

            Api.ServerEvents.EnterPhase(EnumServerRunPhase.GameReady);
            Api.ServerEvents.EnterPhase(EnumServerRunPhase.RunGame);
            Logger.Notification("Server running");
        }

        /// One step: time and calendar advance, due callbacks and listeners run, then every loaded entity ticks.
        public void Step()
        {
            float dt = StepMs / 1000f;
            World.ElapsedMilliseconds += StepMs;
            World.GameCalendar.Tick(dt);
            Api.ServerEvents.Tick();
            World.TickEntities(dt);
        }

        /// Runs the loop for the given simulated seconds, as fast as it can.
        public void RunFor(double seconds)
        {
            for (long end = World.ElapsedMilliseconds + (long)(seconds * 1000); World.ElapsedMilliseconds < end;) Step();
        }

        /// What the server does while a player holds the use button with the held item aimed at an
        /// entity: start, then a step each loop step until the item ends the use or the player lets
        /// go after the given seconds, then stop. False when the item did not take the use.
        public bool HeldUse(Player player, Entity target, float seconds)
        {
            EntityAgent byEntity = player.Entity;
            ItemSlot slot = byEntity.RightHandItemSlot;
            var selection = new EntitySelection { Entity = target, Position = target.Pos.XYZ };
            player.CurrentEntitySelection = selection;
            EnumHandHandling handling = EnumHandHandling.NotHandled;
            slot.Itemstack?.Collectible.OnHeldUseStart(slot, byEntity, null, selection, EnumHandInteract.HeldItemInteract, true, ref handling);
            if (handling == EnumHandHandling.NotHandled) return false;

            byEntity.Controls.HandUse = EnumHandInteract.HeldItemInteract;
            float used = 0;
            for (EnumHandInteract phase = EnumHandInteract.HeldItemInteract; phase != EnumHandInteract.None && used < seconds;)
            {
                Step();
                used += StepMs / 1000f;
                phase = slot.Itemstack?.Collectible.OnHeldUseStep(used, slot, byEntity, null, selection) ?? EnumHandInteract.None;
            }
            slot.Itemstack?.Collectible.OnHeldUseStop(used, slot, byEntity, null, selection, EnumHandInteract.HeldItemInteract);
            byEntity.Controls.HandUse = EnumHandInteract.None;
            return true;
        }

        public void Stop()
        {
            Api.ServerEvents.EnterPhase(EnumServerRunPhase.Shutdown);
            foreach (ModSystem system in Api.ModSystems) system.Dispose();
            Logger.Notification("Server stopped");
        }
    }
}
