// Stands in for the game's asset loading: the content roots (the stand-in content and each mod's
// assets/), JSON patches applied to the type files, variant groups and "ByType" properties, the
// block, item and entity types built from them, and the translations.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.Server
{
    /// <summary>
    /// Reads the content roots and each mod's assets straight from disk, applies the JSON patches
    /// to the parsed type files in memory, expands each file into its variants with ByType
    /// properties and {group} placeholders resolved, and then registers blocks, items and entity
    /// types in the server world, so LoadTypes runs the whole path from folders to world types in
    /// one call.
    /// </summary>
    public class Asset : IAsset
    {
        public AssetLocation Location { get; init; }
        public byte[] Data { get; init; }
    }

    public class AssetManager : IAssetManager
    {
        static readonly string[] TypeFolders = { "blocktypes", "itemtypes", "entities" };
        readonly List<string> roots;
        readonly ServerAPI api;

        /// Each root holds one folder per domain; later roots are the mods'.
        public AssetManager(ServerAPI api, List<string> roots) { this.api = api; this.roots = roots; }

        IEnumerable<(string Domain, string Folder)> DomainFolders =>
            roots.Where(Directory.Exists).SelectMany(root => Directory.GetDirectories(root)).Select(dir => (Path.GetFileName(dir), dir));

        /// Reads a JSON asset; the game's JSON may hold comments, also before the first value.
        static JToken ParseFile(string file)
        {
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(file)));
            do reader.Read(); while (reader.TokenType == JsonToken.Comment);
            return JToken.Load(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
        }

        public IAsset TryGet(AssetLocation location)
        {
            foreach (string root in Enumerable.Reverse(roots))
            {
                string file = Path.Combine(root, location.Domain, location.Path);
                if (File.Exists(file)) return new Asset { Location = location, Data = File.ReadAllBytes(file) };
            }
            return null;
        }

        public void LoadLanguages()
        {
            foreach (var (domain, folder) in DomainFolders)
            {
                string langFolder = Path.Combine(folder, "lang");
                if (!Directory.Exists(langFolder)) continue;
                foreach (string file in Directory.GetFiles(langFolder, "*.json"))
                    foreach (var (key, value) in (JObject)ParseFile(file))
                        Lang.Load(Path.GetFileNameWithoutExtension(file), key.Contains(':') ? key : domain + ":" + key, (string)value);
            }
        }

        /// Reads every type file, applies all patches, then builds the types in the world.
        public void LoadTypes()
        {
            var files = new Dictionary<AssetLocation, JToken>();
            foreach (var (domain, folder) in DomainFolders)
                foreach (string category in TypeFolders)
                {
                    string dir = Path.Combine(folder, category);
                    if (!Directory.Exists(dir)) continue;
                    foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
                        files[new AssetLocation(domain, Path.GetRelativePath(folder, file).Replace('\\', '/'))] = ParseFile(file);
                }

            foreach (var (domain, folder) in DomainFolders)
            {
                string dir = Path.Combine(folder, "patches");
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    int applied = 0;
                    foreach (JObject patch in ((JArray)ParseFile(file)).Cast<JObject>())
                        if (JsonPatch.Apply(patch, files, api.Logger, domain + ":patches/" + Path.GetFileName(file))) applied++;
                    api.Logger.Notification("Applied {0} patches of {1}:patches/{2}", applied, domain, Path.GetFileName(file));
                }
            }

            var world = api.ServerWorld;
            if (world.BlocksById.Count == 0) world.AddBlock(new Block { Code = new AssetLocation("game:air"), SideSolid = new bool[6], CollisionBoxes = Array.Empty<Cuboidf>(), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999 });
            foreach (var (location, json) in files.OrderBy(f => f.Key.ToString(), StringComparer.Ordinal))
            {
                string category = location.Path.Split('/')[0];
                foreach (var (code, variant) in Variants(location.Domain, (JObject)json))
                {
                    switch (category)
                    {
                        case "blocktypes": world.AddBlock(BuildBlock(code, variant)); break;
                        case "itemtypes": world.Collectibles.Add(BuildItem(code, variant)); break;
                        default: world.EntityTypes.Add(BuildEntity(code, variant)); break;
                    }
                }
            }
            world.SoilId = world.GetBlock(new AssetLocation("game:soil"))?.Id ?? 0;
            foreach (CollectibleObject collectible in world.Collectibles) collectible.OnLoaded(api);
            api.Logger.Notification("Loaded {0} block types, {1} item types, {2} entity types", world.BlocksById.Count,
                world.Collectibles.OfType<Item>().Count(), world.EntityTypes.Count);
        }

        /// One JSON per variant, in variant group order (code-state-state), with its ByType
        /// properties resolved and {group} placeholders filled.
        static IEnumerable<(AssetLocation Code, JObject Json)> Variants(string domain, JObject json)
        {
            var states = new List<List<(string Group, string State)>> { new() };
            foreach (JToken group in json["variantgroups"] ?? new JArray())
                states = states.SelectMany(done => group["states"].Select(state => done.Append(((string)group["code"], (string)state)).ToList())).ToList();
            foreach (var combination in states)
            {
                string path = string.Join("-", new[] { (string)json["code"] }.Concat(combination.Select(c => c.State)));
                var code = new AssetLocation(domain, path);
                yield return (code, (JObject)Resolve(json.DeepClone(), code, combination));
            }
        }

        static JToken Resolve(JToken token, AssetLocation code, List<(string Group, string State)> states)
        {
            switch (token)
            {
                case JObject obj:
                    foreach (JProperty property in obj.Properties().ToArray())
                    {
                        if (!property.Name.EndsWith("ByType")) { property.Value = Resolve(property.Value, code, states); continue; }
                        string name = property.Name[..^"ByType".Length];
                        property.Remove();
                        JProperty match = ((JObject)property.Value).Properties().FirstOrDefault(p =>
                            WildcardUtil.Match(new[] { p.Name }, p.Name.Contains(':') ? code.ToString() : code.Path));
                        if (match != null) obj[name] = Resolve(match.Value.DeepClone(), code, states);
                    }
                    return obj;
                case JArray array:
                    for (int i = 0; i < array.Count; i++) array[i] = Resolve(array[i], code, states);
                    return array;
                case JValue { Type: JTokenType.String } value:
                    string text = (string)value;
                    foreach (var (group, state) in states) text = text.Replace("{" + group + "}", state);
                    return new JValue(text);
                default:
                    return token;
            }
        }

        static JsonObject Obj(JToken token) => new(token);

        void ReadCollectible(CollectibleObject collectible, AssetLocation code, JObject json)
        {
            collectible.Code = code;
            collectible.Attributes = Obj(json["attributes"]);
            collectible.NutritionProps = json["nutritionProps"]?.ToObject<FoodNutritionProperties>();
            if (json["tool"] != null) collectible.Tool = Enum.Parse<EnumTool>((string)json["tool"], true);
        }

        CollectibleBehavior[] CollectibleBehaviors(CollectibleObject collectible, JToken list) =>
            (list ?? new JArray()).Select(b =>
            {
                CollectibleBehavior behavior = api.Registry.CreateCollectibleBehavior(collectible, (string)b["name"]);
                behavior?.Initialize(Obj(b["properties"] ?? new JObject()));
                return behavior;
            }).Where(b => b != null).ToArray();

        Item BuildItem(AssetLocation code, JObject json)
        {
            Item item = api.Registry.CreateItem((string)json["class"]);
            ReadCollectible(item, code, json);
            item.CollectibleBehaviors = CollectibleBehaviors(item, json["behaviors"]);
            return item;
        }

        Block BuildBlock(AssetLocation code, JObject json)
        {
            Block block = api.Registry.CreateBlock((string)json["class"]);
            ReadCollectible(block, code, json);
            block.EntityClass = (string)json["entityClass"];
            block.LiquidCode = (string)json["liquidCode"];
            block.Replaceable = (int?)json["replaceable"] ?? 0;
            block.BlockMaterial = json["blockmaterial"] != null ? Enum.Parse<EnumBlockMaterial>((string)json["blockmaterial"], true) : EnumBlockMaterial.Stone;
            // Only sidesolid.all is read here, and the same value goes to all six sides; the game
            // also takes per-side entries, which this stub ignores.
            bool solid = (bool?)json["sidesolid"]?["all"] ?? true;
            block.SideSolid = Enumerable.Repeat(solid, 6).ToArray();
            // Any collisionbox that is not null gives a full cube in this stub, whereas the game
            // builds the box from the coordinates it is given.
            block.CollisionBoxes = json.ContainsKey("collisionbox") && json["collisionbox"].Type == JTokenType.Null
                ? Array.Empty<Cuboidf>() : new[] { new Cuboidf(0, 0, 0, 1, 1, 1) };
            if (json["drops"] is JArray drops)
                block.Drops = drops.Select(d => (new AssetLocation((string)d["code"]),
                    (string)d["type"] == "item" ? EnumItemClass.Item : EnumItemClass.Block, (int?)d["quantity"]?["avg"] ?? 1)).ToArray();
            block.CollectibleBehaviors = CollectibleBehaviors(block, json["collectibleBehaviors"]);
            block.BlockBehaviors = (json["behaviors"] ?? new JArray()).Select(b =>
            {
                BlockBehavior behavior = api.Registry.CreateBlockBehavior(block, (string)b["name"]);
                behavior?.Initialize(Obj(b["properties"] ?? new JObject()));
                return behavior;
            }).Where(b => b != null).ToArray();
            return block;
        }

        static EntityProperties BuildEntity(AssetLocation code, JObject json)
        {
            JToken client = json["client"] ?? new JObject(), server = json["server"] ?? new JObject();
            float width = (float?)json["selectionBoxSize"]?["x"] ?? 1, height = (float?)json["selectionBoxSize"]?["y"] ?? 1;
            var type = new EntityProperties
            {
                Code = code,
                Class = (string)json["class"],
                Attributes = Obj(json["attributes"]),
                SelectionBox = new Cuboidf(-width / 2, 0, -width / 2, width / 2, height, width / 2),
                Server = new EntitySidedProperties { BehaviorsAsJsonObj = (server["behaviors"] ?? new JArray()).Select(Obj).ToArray() },
                Client = new EntityClientProperties
                {
                    BehaviorsAsJsonObj = (client["behaviors"] ?? new JArray()).Select(Obj).ToArray(),
                    Animations = (client["animations"] ?? new JArray()).Select(a => new AnimationMetaData { Code = (string)a["code"], Animation = (string)a["animation"] }.Init()).ToArray(),
                    AttachmentPoints = client["attachmentPoints"]?.ToObject<string[]>() ?? Array.Empty<string>(),
                },
            };
            foreach (var (key, texture) in (JObject)(client["textures"] ?? new JObject()))
            {
                type.Client.Textures[key] = new CompositeTexture
                {
                    Base = new AssetLocation((string)texture["base"]),
                    Alternates = texture["alternates"]?.Select(a => new CompositeTexture { Base = new AssetLocation((string)a["base"]) }).ToArray(),
                };
            }
            return type;
        }
    }

    /// The game's JSON patch operations on the type files: add, addmerge, replace and remove at a
    /// JSON pointer path, where "/-" appends to an array.
    public static class JsonPatch
    {
        public static bool Apply(JObject patch, Dictionary<AssetLocation, JToken> files, ILogger logger, string source)
        {
            // Only op, path, file and value are read; the game's side, condition and dependsOn
            // fields on a patch are ignored by this stub.
            string op = (string)patch["op"], path = (string)patch["path"], fileCode = (string)patch["file"];
            var file = new AssetLocation(fileCode.EndsWith(".json") ? fileCode : fileCode + ".json");
            if (!files.TryGetValue(file, out JToken root))
            {
                logger.Error("Patch in {0}: file {1} not found", source, file);
                return false;
            }

            string[] parts = path.Split('/').Skip(1).Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToArray();
            JToken parent = root;
            foreach (string part in parts[..^1])
                parent = parent is JArray a && int.TryParse(part, out int i) && i < a.Count ? a[i] : parent is JObject o ? o[part] : null;
            string last = parts[^1];
            JToken value = patch["value"]?.DeepClone();

            // Operations the game also knows, such as move, copy or addeach, fall through to false
            // here and are logged as failures.
            bool ok = (op, parent) switch
            {
                ("add", JArray array) => Insert(array, last, value),
                ("add", JObject obj) => Set(obj, last, value),
                ("addmerge", JObject obj) => obj[last] is JContainer existing && value is JContainer ? Merge(existing, value) : Set(obj, last, value),
                ("addmerge", JArray array) => Insert(array, last, value),
                ("replace", JObject obj) when obj.ContainsKey(last) => Set(obj, last, value),
                ("replace", JArray array) when int.TryParse(last, out int i) && i < array.Count => Replace(array, i, value),
                ("remove", JObject obj) => obj.Remove(last),
                ("remove", JArray array) when int.TryParse(last, out int i) && i < array.Count => Remove(array, i),
                _ => false,
            };
            if (!ok) logger.Error("Patch in {0}: {1} {2} failed on {3}", source, op, path, file);
            return ok;
        }

        static bool Insert(JArray array, string at, JToken value)
        {
            if (at == "-") array.Add(value);
            else if (int.TryParse(at, out int i) && i <= array.Count) array.Insert(i, value);
            else return false;
            return true;
        }

        static bool Set(JObject obj, string key, JToken value) { obj[key] = value; return true; }
        static bool Replace(JArray array, int i, JToken value) { array[i] = value; return true; }
        static bool Remove(JArray array, int i) { array.RemoveAt(i); return true; }

        static bool Merge(JContainer existing, JToken value)
        {
            if (existing is JArray array) foreach (JToken item in (JArray)value) array.Add(item);
            else ((JObject)existing).Merge(value);
            return true;
        }
    }
}
