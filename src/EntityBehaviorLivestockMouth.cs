/*
 * Gives an animal a one-slot mouth whose item is shown from the left hand slot. The server fills
 * the slot through Hold, stores the inventory in a watched attribute, and empties it once the time
 * runs out or the animal dies. Clients rebuild the slot from that attribute whenever it changes.
 * The end time lives only in memory, so after a reload the server empties a restored mouth on its
 * next tick.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace livestockwelfare
{
    /// <summary>
    /// A one-slot mouth inventory: the animal holds an item for a while. The slot is used as
    /// the left hand slot, and its content is synced to clients through a watched attribute.
    /// </summary>
    public class EntityBehaviorLivestockMouth : EntityBehavior
    {
        public const string Code = "livestockwelfare.mouth";
        private const string MouthAttr = "lwMouth";

        private readonly InventoryGeneric inventory;

        /// <summary>Time at which the mouth empties again.</summary>
        private long emptyAtMs;

        public EntityBehaviorLivestockMouth(Entity entity) : base(entity)
        {
            // The inventory id includes the entity id, and its single slot is an
            // ItemSlotBabyMouth.
            inventory = new InventoryGeneric(1, "lwmouth-" + entity.EntityId, entity.Api,
                (id, inv) => new ItemSlotBabyMouth(inv));

            // The held item is rendered from the left hand slot.
            if (entity is EntityAgent agent) agent.LeftHandItemSlot = inventory[0];
        }

        public override string PropertyName() => Code;

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            // Both sides start from the saved attribute; a missing attribute leaves the mouth
            // empty.
            Load();

            if (entity.World.Side == EnumAppSide.Client)
                entity.WatchedAttributes.RegisterModifiedListener(MouthAttr, Load);
        }

        /// <summary>
        /// Restores the inventory from the watched attribute. On the client it runs again
        /// whenever the attribute changes.
        /// </summary>
        private void Load()
        {
            if (entity.WatchedAttributes.GetTreeAttribute(MouthAttr) is { } tree)
                inventory.FromTreeAttributes(tree);

            // Item and block references read from the tree are resolved against the world before
            // use.
            inventory.ResolveBlocksOrItems();
        }

        public void Hold(ItemStack stack, float seconds)
        {
            // Holds a copy of one item, so the caller's stack size is left unchanged.
            ItemStack snapshot = stack.Clone();
            snapshot.StackSize = 1;
            inventory[0].Itemstack = snapshot;
            emptyAtMs = entity.World.ElapsedMilliseconds + (long)(seconds * 1000f);
            Save();
        }

        /// <summary>Writes the inventory into a new tree set as the watched attribute and marks
        /// it dirty so it is synced.</summary>
        private void Save()
        {
            TreeAttribute tree = new TreeAttribute();
            inventory.ToTreeAttributes(tree);
            // Assigning a new tree and marking the path dirty gets the change saved and synced to
            // clients.
            entity.WatchedAttributes[MouthAttr] = tree;
            entity.WatchedAttributes.MarkPathDirty(MouthAttr);
        }

        public override void OnGameTick(float deltaTime)
        {
            // Only the server empties the mouth, and only when it holds something.
            if (entity.World.Side != EnumAppSide.Server || inventory[0].Empty) return;
            // Empties once the time is up or the animal is dead; an end time of zero after a
            // reload counts as up at once.
            if (entity.World.ElapsedMilliseconds >= emptyAtMs || !entity.Alive)
            {
                inventory[0].Itemstack = null;
                Save();
            }
        }
    }
}
