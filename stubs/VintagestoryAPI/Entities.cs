// Stands in for the game's entity classes (Vintagestory.API.Common.Entities and the agents in
// Vintagestory.API.Common): position, attributes, behaviours in the type's order, animations,
// damage and death.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public Vec3d Motion = new();

        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d XYZ => new(X, Y, Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos SetFrom(EntityPos other) { X = other.X; Y = other.Y; Z = other.Z; return this; }

        public double SquareDistanceTo(EntityPos other) => SquareDistanceTo(other.X, other.Y, other.Z);

        public double SquareDistanceTo(double x, double y, double z)
        {
            double dx = X - x, dy = Y - y, dz = Z - z;
            return dx * dx + dy * dy + dz * dz;
        }

        public double DistanceTo(Vec3d point) => Math.Sqrt(SquareDistanceTo(point.X, point.Y, point.Z));

        public double HorDistanceTo(Vec3d point)
        {
            double dx = X - point.X, dz = Z - point.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    /// One side's part of an entity type: its behaviours as listed in the JSON.
    public class EntitySidedProperties
    {
        public JsonObject[] BehaviorsAsJsonObj = Array.Empty<JsonObject>();
    }

    public class EntityClientProperties : EntitySidedProperties
    {
        public Dictionary<string, CompositeTexture> Textures = new();
        public AnimationMetaData[] Animations = Array.Empty<AnimationMetaData>();
        /// Attachment point codes of the entity's shape.
        public string[] AttachmentPoints = Array.Empty<string>();
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public Cuboidf SelectionBox = new(-0.5f, 0, -0.5f, 0.5f, 1, 0.5f);
        public EntityClientProperties Client = new();
        public EntitySidedProperties Server = new();
    }

    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void GetInfoText(StringBuilder infotext) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual ITexPositionSource GetTextureSource(ref EnumHandling handling) => null;
        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => null;
    }

    /// Stat values by category, each a base of 1 plus what was set under its codes.
    public class EntityStats
    {
        readonly Dictionary<string, Dictionary<string, float>> stats = new();

        public void Set(string category, string code, float value)
        {
            if (!stats.TryGetValue(category, out var values)) stats[category] = values = new();
            values[code] = value;
        }

        public float GetBlended(string category) => 1 + (stats.TryGetValue(category, out var values) ? values.Values.Sum() : 0);
    }

    public class Entity
    {
        public IWorldAccessor World;
        public ICoreAPI Api;
        public long EntityId;
        public AssetLocation Code;
        public EntityProperties Properties;
        public EntityPos Pos = new();
        public SyncedTreeAttribute WatchedAttributes = new();
        public SyncedTreeAttribute Attributes = new();
        public EntityStats Stats = new();
        public IAnimationManager AnimManager;
        public EntityDespawnData DespawnReason;
        public List<EntityBehavior> Behaviors = new();
        /// How often the shape was asked to be rebuilt.
        public int ShapeModifiedCount;

        public Cuboidf SelectionBox => Properties?.SelectionBox ?? new Cuboidf();

        public bool Alive
        {
            get => WatchedAttributes.GetInt("entityDead") == 0;
            set => WatchedAttributes.SetInt("entityDead", value ? 0 : 1);
        }

        /// Sets the entity up in a world and builds the side's behaviours from the type's list,
        /// in its order, each initialized with its JSON.
        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long id, Func<Entity, string, EntityBehavior> createBehavior)
        {
            // Behaviours come from the given delegate rather than from the world's class registry
            // as in the game, and a code for which it returns null is skipped.
            Properties = properties;
            Code = properties.Code;
            Api = api;
            World = api.World;
            EntityId = id;
            AnimManager ??= new AnimationManager(this);
            Behaviors.Clear();
            var sided = World.Side == EnumAppSide.Server ? properties.Server : properties.Client;
            foreach (JsonObject json in sided.BehaviorsAsJsonObj)
            {
                EntityBehavior behavior = createBehavior(this, json["code"].AsString());
                if (behavior == null) continue;
                Behaviors.Add(behavior);
                behavior.Initialize(properties, json);
            }
        }

        public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;

        public virtual void AfterInitialized(bool onFirstSpawn)
        {
            foreach (var behavior in Behaviors.ToArray()) behavior.AfterInitialized(onFirstSpawn);
        }

        public virtual void OnEntitySpawn()
        {
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntitySpawn();
        }

        public virtual void OnEntityLoaded()
        {
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityLoaded();
        }

        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityDespawn(despawn);
        }

        public virtual void OnGameTick(float dt)
        {
            foreach (var behavior in Behaviors.ToArray()) behavior.OnGameTick(dt);
        }

        /// Passes the damage through each behaviour in list order; true when some damage is left.
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var behavior in Behaviors.ToArray()) behavior.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }

        public virtual void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            foreach (var behavior in Behaviors.ToArray())
            {
                behavior.OnInteract(byEntity, slot, hitPosition, mode, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
        }

        public virtual string GetInfoText()
        {
            var text = new StringBuilder();
            foreach (var behavior in Behaviors) behavior.GetInfoText(text);
            return text.ToString();
        }

        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            var help = new List<WorldInteraction>();
            foreach (var behavior in Behaviors)
            {
                if (behavior.GetInteractionHelp(world, es, player, ref handled) is { } found) help.AddRange(found);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return help.ToArray();
        }

        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            // This stub only marks the entity dead, stores the reason and, for Death, starts the
            // "die" animation; unlike the game, no behaviour's OnEntityDeath runs and no drops are
            // spawned.
            if (!Alive) return;
            Alive = false;
            DespawnReason = new EntityDespawnData { Reason = reason, DamageSourceForDeath = damageSourceForDeath };
            if (reason == EnumDespawnReason.Death) AnimManager.StartAnimation("die");
        }

        /// The textures the client renders the entity with.
        public ITexPositionSource TextureSource;

        /// The first behaviour's texture source that takes over, else the entity's own textures.
        public virtual ITexPositionSource GetTextureSource()
        {
            ITexPositionSource source = null;
            foreach (var behavior in Behaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                source = behavior.GetTextureSource(ref handling) ?? source;
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return source ?? (Api as ICoreClientAPI)?.Tesselator.GetTextureSource(this);
        }

        /// Asks for the shape to be built again; on the client that asks for the texture source again.
        public virtual void MarkShapeModified()
        {
            ShapeModifiedCount++;
            if (World.Side == EnumAppSide.Client) TextureSource = GetTextureSource();
        }

        public virtual string GetName() => Lang.Get(Code.Domain + ":item-creature-" + Code.Path);
    }
}

namespace Vintagestory.API.Common
{
    public class EntityControls
    {
        public bool ShiftKey;
        public EnumHandInteract HandUse;
        public Vec3d WalkVector = new();

        public void StopAllMovement()
        {
            WalkVector.Set(0, 0, 0);
            HandUse = EnumHandInteract.None;
        }
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new();
        public virtual ItemSlot LeftHandItemSlot { get; set; }
        public virtual ItemSlot RightHandItemSlot { get; set; }
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
    }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }

    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public interface IAnimator
    {
        /// The pose of a named attachment point of the shape, null when the shape has none.
        object GetAttachmentPointPose(string code);
    }

    public interface IAnimationManager
    {
        IAnimator Animator { get; }
        event StartAnimationDelegate OnStartAnimation;
        bool StartAnimation(string code);
        bool StartAnimation(AnimationMetaData animationMeta);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] codes);
    }

    /// Keeps the entity's running animation codes; the attachment points are those of its type's shape.
    public class AnimationManager : IAnimationManager, IAnimator
    {
        readonly Entity entity;
        readonly Dictionary<string, AnimationMetaData> active = new();

        public AnimationManager(Entity entity) { this.entity = entity; }

        public IAnimator Animator => this;
        public event StartAnimationDelegate OnStartAnimation;

        /// <summary>
        /// This stub gives back the matching attachment point code string itself, or null, where
        /// the game's animator gives an AttachmentPointAndPose object holding the point's current
        /// pose.
        /// </summary>
        public object GetAttachmentPointPose(string code) =>
            entity.Properties?.Client?.AttachmentPoints.FirstOrDefault(point => point == code);

        /// Starts an animation the entity's type lists; false when it lists none of that code.
        public bool StartAnimation(string code)
        {
            var meta = entity.Properties?.Client?.Animations.FirstOrDefault(a => a.Code == code);
            return meta != null && StartAnimation(meta);
        }

        public bool StartAnimation(AnimationMetaData animationMeta)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            if (OnStartAnimation != null)
            {
                foreach (StartAnimationDelegate handler in OnStartAnimation.GetInvocationList())
                {
                    handler(ref animationMeta, ref handling);
                    if (handling == EnumHandling.PreventDefault || handling == EnumHandling.PreventSubsequent) return false;
                }
            }
            active[animationMeta.Code] = animationMeta;
            return true;
        }

        public void StopAnimation(string code) => active.Remove(code);

        public bool IsAnimationActive(params string[] codes) => codes.Any(active.ContainsKey);
    }
}
