using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Server;
using Xunit;

// The mod keeps its settings in static state, so servers run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// A stand-in server started on a fresh data folder with the built mod folder loaded.
public sealed class Harness : IDisposable
{
    public readonly ServerMain Server;
    public readonly string DataPath = Path.Combine(Path.GetTempPath(), "lwtest-" + Guid.NewGuid().ToString("N"));

    public Harness(string settingsJson = null)
    {
        if (settingsJson != null)
        {
            Directory.CreateDirectory(Path.Combine(DataPath, "ModConfig"));
            File.WriteAllText(Path.Combine(DataPath, "ModConfig", "livestockwelfare.json"), settingsJson);
        }
        Server = new ServerMain(DataPath, new[] { ModFolder }, toConsole: false);
        Server.Start();
    }

    /// The mod folder that the mod project's build wrote, of the same configuration as the tests.
    public static string ModFolder
    {
        get
        {
            var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var dir = output;
            while (!File.Exists(Path.Combine(dir.FullName, "livestockwelfare.csproj"))) dir = dir.Parent;
            string configuration = output.Parent.Name;
            return Path.Combine(dir.FullName, "bin", configuration, "mod");
        }
    }

    public ServerWorld World => Server.World;
    public IEnumerable<string> Log => Server.Logger.Lines;

    /// Spawns a player-placed animal standing on the surface at the given offset from spawn.
    public Entity Spawn(string code, double dx = 0, double dz = 0)
    {
        Entity entity = World.CreateEntity(World.GetEntityType(new AssetLocation(code)));
        var spawn = World.DefaultSpawnPosition;
        entity.Pos.SetPos(spawn.X + dx, World.SurfaceY + 1, spawn.Z + dz);
        entity.Attributes.SetString("origin", "playerplaced");
        World.SpawnEntity(entity);
        return entity;
    }

    /// A young one born to the mother where she stands.
    public Entity SpawnBorn(string code, Entity mother)
    {
        Entity young = World.CreateEntity(World.GetEntityType(new AssetLocation(code)));
        young.Pos.SetFrom(mother.Pos);
        young.Attributes.SetString("origin", "reproduction");
        World.SpawnEntity(young);
        return young;
    }

    /// Sets a block at the given offset from the spawn column, dy 0 being the first layer above the soil.
    public BlockPos Place(string code, int dx, int dy, int dz)
    {
        var pos = new BlockPos(512 + dx, World.SurfaceY + 1 + dy, 512 + dz);
        World.BlockAccessor.SetBlock(code == null ? 0 : World.GetBlock(new AssetLocation(code)).Id, pos);
        return pos;
    }

    /// A game day passes at once; the hourly welfare updates then catch it up within 5 seconds.
    public void Day(int days = 1)
    {
        for (int i = 0; i < days; i++)
        {
            World.Calendar.Add(24);
            Server.RunFor(5.5);
        }
    }

    public ServerPlayer Join(ItemStack held = null)
    {
        ServerPlayer player = Server.Api.JoinPlayer("Ann", "en");
        player.Entity.RightHandItemSlot.Itemstack = held;
        return player;
    }

    public ItemStack Stack(string code, int size = 1) => new(World.GetItem(new AssetLocation(code)), size);

    public void Dispose()
    {
        Server.Stop();
        if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
    }
}
