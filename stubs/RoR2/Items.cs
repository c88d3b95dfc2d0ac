// Stand-in for the game's item, pickup and buff definitions, their catalogs and the inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the item, pickup and buff catalogs and the inventory with flat arrays and a
    /// dictionary, with indices following the order passed to the setters. Unlike the game, the
    /// inventory keeps only permanent stacks, never fills the temporary count, and sends nothing to
    /// clients.
    /// </summary>
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, Cursed, Hex }
    public enum ItemTag { Any, Damage, Healing, Utility, WorldUnique, Scrap, AIBlacklist }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken;
        public ItemTier tier = ItemTier.NoTier;
        public ItemTag[] tags = new ItemTag[0];
        public bool canRemove = true;
        public bool hidden;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public bool ContainsTag(ItemTag tag) => tags != null && tags.Contains(tag);
    }

    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = new ItemDef[0];
        public static IEnumerable<ItemDef> allItemDefs => itemDefs;
        public static int itemCount => itemDefs.Length;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string itemName) =>
            itemDefs.FirstOrDefault(d => d.name == itemName)?.itemIndex ?? ItemIndex.None;

        /// <summary>Stand-in for the catalog's init: indices in the order given.</summary>
        internal static void SetItemDefs(IList<ItemDef> defs)
        {
            itemDefs = defs.ToArray();
            for (int i = 0; i < itemDefs.Length; i++) itemDefs[i].itemIndex = (ItemIndex)i;
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex.none";
    }

    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex;
        public override bool Equals(object obj) => obj is UniquePickup p && Equals(p);
        public override int GetHashCode() => pickupIndex.GetHashCode();
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public GameObject displayPrefab;
        public Sprite iconSprite;
        public Texture iconTexture;
    }

    /// <summary>One pickup per item, with the same index.</summary>
    public static class PickupCatalog
    {
        private static PickupDef[] pickupDefs = new PickupDef[0];
        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Length ? pickupDefs[pickupIndex.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            ItemCatalog.GetItemDef(itemIndex) != null ? new PickupIndex((int)itemIndex) : PickupIndex.none;

        internal static void Init()
        {
            // Only items become pickups here, whereas the game's catalog also lists equipment and
            // other pickups, so pickup and item indices need not match there.
            pickupDefs = ItemCatalog.allItemDefs.Select(item => new PickupDef
            {
                pickupIndex = new PickupIndex((int)item.itemIndex), internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex,
                nameToken = item.nameToken, displayPrefab = item.pickupModelPrefab, iconSprite = item.pickupIconSprite,
                iconTexture = item.pickupIconSprite ? item.pickupIconSprite.texture : null,
            }).ToArray();
        }
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = new BuffDef[0];
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) => buffDefs.FirstOrDefault(b => b.name == buffName)?.buffIndex ?? BuffIndex.None;
        internal static void SetBuffDefs(IList<BuffDef> defs)
        {
            buffDefs = defs.ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public static event Action<Inventory> onInventoryChangedGlobal;
        public event Action onInventoryChanged;

        public struct ItemStackValues { public int permanentStacks, temporaryStacks, totalStacks; }
        public struct ItemAndStackValues
        {
            public ItemIndex itemIndex;
            public ItemStackValues stackValues;
            public static ItemAndStackValues Create() => new ItemAndStackValues { itemIndex = ItemIndex.None };
            public ItemAndStackValues WithItemIndex(ItemIndex index) { ItemAndStackValues copy = this; copy.itemIndex = index; return copy; }
        }

        public int GetItemCountPermanent(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;

        /// <summary>The count that item effects read: the permanent stacks here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!NetworkServer.active || count <= 0 || ItemCatalog.GetItemDef(itemIndex) == null) return;
            int before = GetItemCountPermanent(itemIndex);
            permanentStacks[itemIndex] = before + count;
            if (before == 0) itemAcquisitionOrder.Add(itemIndex);
            Changed();
        }
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) GiveItemPermanent(itemDef.itemIndex, count); }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!NetworkServer.active || count <= 0) return;
            int left = GetItemCountPermanent(itemIndex) - count;
            if (left < 0) left = 0;
            if (left == 0) { permanentStacks.Remove(itemIndex); itemAcquisitionOrder.Remove(itemIndex); }
            else permanentStacks[itemIndex] = left;
            Changed();
        }
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count); }

        private void Changed()
        {
            onInventoryChanged?.Invoke();
            onInventoryChangedGlobal?.Invoke(this);
        }
    }
}
