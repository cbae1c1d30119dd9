// Stands in for the game's dedicated server program:
//   VintagestoryServer --mod <mod folder> [--data <data folder>] [--hours <game hours>] [--seconds <simulated seconds>]
using Vintagestory.Server;

var mods = new List<string>();
string data = Path.Combine(Environment.CurrentDirectory, "serverdata");
double seconds = 0, hours = 0;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--mod": mods.Add(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--seconds": seconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--hours": hours = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        default: Console.Error.WriteLine("Unknown option {0}", args[i]); return 2;
    }
}

var server = new ServerMain(data, mods);
server.Start();
server.RunFor(seconds + hours * 3600 / server.World.GameCalendar.SpeedOfTime);
server.Stop();
return 0;
