// Stands in for the game's blocks, items, stacks, slots, inventories and block entities
// (Vintagestory.API.Common): held-use dispatch to the collectible's behaviours, neighbour changes
// to the block's behaviours, stacks saved to and read from attribute trees.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }

    public class FoodNutritionProperties
    {
        public EnumFoodCategory FoodCategory;
        public float Satiety;
    }

    public class WaterTightContainableProps
    {
        public float ItemsPerLitre = 1;
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        public CompositeTexture[] Alternates;
        public BakedCompositeTexture Baked;
    }

    public class BakedCompositeTexture
    {
        public AssetLocation BakedName;
        public BakedCompositeTexture[] BakedVariants;
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public FoodNutritionProperties NutritionProps;
        public EnumTool? Tool;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

        public abstract EnumItemClass ItemClass { get; }

        public string LastCodePart(int posFromRight = 0)
        {
            string[] parts = Code.Path.Split('-');
            return parts[Math.Max(0, parts.Length - 1 - posFromRight)];
        }

        public virtual void OnLoaded(ICoreAPI api) { }

        /// <summary>
        /// Only the interact use is passed on here. The game also passes an attack use on to the
        /// collectible's attack handlers.
        /// </summary>
        public virtual void OnHeldUseStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumHandInteract useType, bool firstEvent, ref EnumHandHandling handling)
        {
            if (useType == EnumHandInteract.HeldItemInteract)
                OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        /// The use goes on while the interaction is held: returns the use type, or None once it ends.
        public virtual EnumHandInteract OnHeldUseStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            EnumHandInteract useType = byEntity.Controls.HandUse;
            if (useType != EnumHandInteract.HeldItemInteract) return EnumHandInteract.None;
            return OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel) ? useType : EnumHandInteract.None;
        }

        public virtual void OnHeldUseStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumHandInteract useType)
        {
            if (useType == EnumHandInteract.HeldItemInteract)
                OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
        }

        /// <summary>
        /// Only the behaviours act here. In the game, when no behaviour prevents the default, a
        /// collectible with nutrition properties starts being eaten.
        /// </summary>
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            foreach (var behavior in CollectibleBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                behavior.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling, ref handled);
                if (handled == EnumHandling.PreventSubsequent) return;
            }
        }

        /// True while a behaviour that took the step wants to go on; a step no behaviour takes ends the use.
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            bool result = true, taken = false;
            foreach (var behavior in CollectibleBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                bool wants = behavior.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref handled);
                if (handled == EnumHandling.PassThrough) continue;
                taken = true;
                result &= wants;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return taken && result;
        }

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            foreach (var behavior in CollectibleBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                behavior.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref handled);
                if (handled == EnumHandling.PreventSubsequent) return;
            }
        }

        /// The third-person animation while the item is used: a behaviour's choice, else "interact".
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity)
        {
            foreach (var behavior in CollectibleBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                string animation = behavior.GetHeldTpUseAnimation(activeHotbarSlot, forEntity, ref handled);
                if (handled != EnumHandling.PassThrough) return animation;
            }
            return "interact";
        }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            var help = new List<WorldInteraction>();
            foreach (var behavior in CollectibleBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                if (behavior.GetHeldInteractionHelp(inSlot, ref handled) is { } found) help.AddRange(found);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return help.ToArray();
        }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public bool[] SideSolid = new bool[6];
        public Cuboidf[] CollisionBoxes;
        public EnumBlockMaterial BlockMaterial;
        public int Replaceable;
        public string EntityClass;
        public string LiquidCode;
        /// Codes of the stacks the block drops, with their sizes; itself once when none are given.
        public (AssetLocation Code, EnumItemClass Class, int Size)[] Drops;

        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public bool IsLiquid() => LiquidCode != null;

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Drops == null) return new[] { new ItemStack(this) };
            var stacks = new List<ItemStack>();
            foreach (var (code, itemClass, size) in Drops)
            {
                CollectibleObject dropped = itemClass == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code);
                int quantity = (int)(size * dropQuantityMultiplier);
                if (dropped != null && quantity > 0) stacks.Add(new ItemStack(dropped, quantity));
            }
            return stacks.ToArray();
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;
                behavior.OnNeighbourBlockChange(world, pos, neibpos, ref handled);
                if (handled == EnumHandling.PreventSubsequent) return;
            }
        }
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;

        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }

        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity, ref EnumHandling bhHandling) => null;
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => Array.Empty<WorldInteraction>();
    }

    public abstract class BlockBehavior
    {
        public Block block;

        protected BlockBehavior(Block block) { this.block = block; }

        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handling) { }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        /// Code and class read from a tree, until resolved against a world.
        AssetLocation unresolvedCode;
        EnumItemClass unresolvedClass;

        ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
        public ItemStack(Item item, int stackSize = 1) : this((CollectibleObject)item, stackSize) { }
        public ItemStack(Block block, int stackSize = 1) : this((CollectibleObject)block, stackSize) { }

        public EnumItemClass Class => Collectible?.ItemClass ?? unresolvedClass;

        public ItemStack Clone() => new()
        {
            Collectible = Collectible,
            StackSize = StackSize,
            Attributes = (ITreeAttribute)Attributes.Clone(),
            unresolvedCode = unresolvedCode,
            unresolvedClass = unresolvedClass,
        };

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetString("code", (Collectible?.Code ?? unresolvedCode).ToString());
            tree.SetInt("class", (int)Class);
            tree.SetInt("stacksize", StackSize);
            tree["attributes"] = Attributes.Clone();
        }

        public static ItemStack FromTreeAttributes(ITreeAttribute tree) => new()
        {
            unresolvedCode = new AssetLocation(tree.GetString("code")),
            unresolvedClass = (EnumItemClass)tree.GetInt("class"),
            StackSize = tree.GetInt("stacksize"),
            Attributes = (ITreeAttribute)(tree.GetTreeAttribute("attributes")?.Clone() ?? new TreeAttribute()),
        };

        /// Looks the code read from a tree up in the world; false when the world has no such collectible.
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            if (Collectible != null) return true;
            Collectible = unresolvedClass == EnumItemClass.Block ? world.GetBlock(unresolvedCode) : world.GetItem(unresolvedCode);
            return Collectible != null;
        }

        public override string ToString() => $"{StackSize}x {(Collectible?.Code ?? unresolvedCode)}";
    }

    public class ItemSlot
    {
        public InventoryBase Inventory { get; }
        public virtual ItemStack Itemstack { get; set; }

        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// Takes up to the given count out of the stack, emptying the slot when none is left.
        public virtual ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            ItemStack taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        public virtual void MarkDirty() => Inventory?.DidModifyItemSlot(this);

        public virtual void OnBeforeRender(Client.ItemRenderInfo renderInfo) { }
    }

    /// A slot that belongs to no inventory.
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null) { Itemstack = stack; }
    }

    public abstract class InventoryBase : IEnumerable<ItemSlot>
    {
        public string InventoryID { get; }
        public ICoreAPI Api { get; }
        /// Slots marked dirty since the inventory was made.
        public readonly List<ItemSlot> DirtySlots = new();

        protected InventoryBase(string inventoryId, ICoreAPI api) { InventoryID = inventoryId; Api = api; }

        protected abstract ItemSlot[] Slots { get; }
        public int Count => Slots.Length;
        public ItemSlot this[int index] => Slots[index];

        /// <summary>
        /// Only records the slot here. The game's inventory also raises its slot-modified event.
        /// </summary>
        public virtual void DidModifyItemSlot(ItemSlot slot) => DirtySlots.Add(slot);

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", Count);
            var slots = new TreeAttribute();
            for (int i = 0; i < Count; i++)
            {
                if (Slots[i].Itemstack == null) continue;
                var stack = new TreeAttribute();
                Slots[i].Itemstack.ToTreeAttributes(stack);
                slots[i.ToString()] = stack;
            }
            tree["slots"] = slots;
        }

        public void FromTreeAttributes(ITreeAttribute tree)
        {
            ITreeAttribute slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++)
            {
                Slots[i].Itemstack = slots?.GetTreeAttribute(i.ToString()) is { } stack ? ItemStack.FromTreeAttributes(stack) : null;
            }
        }

        /// Resolves the stacks read from a tree; a stack whose collectible is unknown is dropped.
        public void ResolveBlocksOrItems()
        {
            if (Api?.World == null) return;
            foreach (var slot in Slots)
                if (slot.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(Api.World)) slot.Itemstack = null;
        }

        public IEnumerator<ItemSlot> GetEnumerator() => ((IEnumerable<ItemSlot>)Slots).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InventoryGeneric : InventoryBase
    {
        readonly ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }

        protected override ItemSlot[] Slots => slots;
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        /// How often the block entity was marked changed.
        public int DirtyCount;

        /// <summary>
        /// Only stores the API here. The game's block entity also initializes its behaviours at
        /// this point.
        /// </summary>
        public virtual void Initialize(ICoreAPI api) { Api = api; }
        /// <summary>
        /// Only counts the call here. The game marks the block entity so that it is saved and its
        /// data is sent to clients.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false) => DirtyCount++;
    }
}

namespace Vintagestory.API.Client
{
    public class ItemRenderInfo
    {
        public Common.ModelTransform Transform;
    }
}
