// Working replacement for ItemQualities: graded variants of items (Uncommon to Legendary) made at
// content load, the catalog queries over them, quality chests, the crystal orb projectile and the
// tier roll.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ItemQualities.Caching;
using ItemQualities.ContentManagement;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemQualities
{
    public enum QualityTier { None = -1, Uncommon = 0, Rare = 1, Epic = 2, Legendary = 3 }
    public enum ItemQualityGroupIndex { Invalid = -1 }

    public class ItemQualityGroup
    {
        internal readonly ItemDef baseItem;
        internal readonly ItemDef[] variants = new ItemDef[4];
        internal ItemQualityGroupIndex index;
        internal ItemQualityGroup(ItemDef baseItem) { this.baseItem = baseItem; }

        public ItemIndex BaseItemIndex => baseItem ? baseItem.itemIndex : ItemIndex.None;
        public ItemIndex UncommonItemIndex => GetItemIndex(QualityTier.Uncommon);
        public ItemIndex RareItemIndex => GetItemIndex(QualityTier.Rare);
        public ItemIndex EpicItemIndex => GetItemIndex(QualityTier.Epic);
        public ItemIndex LegendaryItemIndex => GetItemIndex(QualityTier.Legendary);

        public ItemIndex GetItemIndex(QualityTier tier) =>
            tier >= QualityTier.Uncommon && tier <= QualityTier.Legendary && variants[(int)tier] ? variants[(int)tier].itemIndex : ItemIndex.None;

        /// <summary>Uses this item for the tier instead of the one made from the base.</summary>
        public void SetItemDef(ItemDef itemDef, QualityTier tier)
        {
            if (!itemDef || tier < QualityTier.Uncommon || tier > QualityTier.Legendary) return;
            ItemDef made = variants[(int)tier];
            if (made) QualityContentManager.madeVariants.Remove(made);
            variants[(int)tier] = itemDef;
        }
    }

    public static class QualityCatalog
    {
        internal static readonly List<ItemQualityGroup> groups = new List<ItemQualityGroup>();
        private static Dictionary<ItemIndex, (ItemQualityGroup group, QualityTier tier)> byItem;

        private static Dictionary<ItemIndex, (ItemQualityGroup, QualityTier)> Index()
        {
            if (byItem != null && byItem.Count > 0) return byItem;
            byItem = new Dictionary<ItemIndex, (ItemQualityGroup, QualityTier)>();
            foreach (ItemQualityGroup group in groups)
            {
                if (group.BaseItemIndex == ItemIndex.None) return byItem = null;
                byItem[group.BaseItemIndex] = (group, QualityTier.None);
                for (int tier = 0; tier < 4; tier++)
                    if (group.GetItemIndex((QualityTier)tier) != ItemIndex.None) byItem[group.GetItemIndex((QualityTier)tier)] = (group, (QualityTier)tier);
            }
            return byItem;
        }

        public static QualityTier GetQualityTier(ItemIndex itemIndex) =>
            Index() != null && byItem.TryGetValue(itemIndex, out var entry) ? entry.tier : QualityTier.None;

        /// <summary>The item of that tier in the item's group; None outside a group or for a missing tier.</summary>
        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier qualityTier)
        {
            if (Index() == null || !byItem.TryGetValue(itemIndex, out var entry)) return ItemIndex.None;
            return qualityTier == QualityTier.None ? entry.group.BaseItemIndex : entry.group.GetItemIndex(qualityTier);
        }

        public static ItemQualityGroupIndex FindItemQualityGroupIndex(ItemIndex itemIndex) =>
            Index() != null && byItem.TryGetValue(itemIndex, out var entry) ? entry.group.index : ItemQualityGroupIndex.Invalid;

        public static ItemQualityGroup GetItemQualityGroup(ItemQualityGroupIndex groupIndex) =>
            groupIndex >= 0 && (int)groupIndex < groups.Count ? groups[(int)groupIndex] : null;

        internal static ItemQualityGroup GroupOfBase(ItemIndex itemIndex) =>
            Index() != null && byItem.TryGetValue(itemIndex, out var entry) && entry.tier == QualityTier.None ? entry.group : null;
    }

    public static class ItemQualitiesContent
    {
        public static class SpawnCards
        {
            public static InteractableSpawnCard QualityChest1;
            public static InteractableSpawnCard QualityChest2;
        }
        public static class Prefabs
        {
            /// <summary>The crystal orb a quality kill item throws: it leaves a crystal where it lands.</summary>
            public static GameObject SharedSufferingOrbOnKillProjectile;
            public static GameObject SharedSufferingOrbDeathEffect;
        }
        public static class ItemQualityGroups
        {
            public static ItemQualityGroup[] AllGroups = new ItemQualityGroup[0];
        }
    }

    public static class Configs
    {
        public static class General
        {
            public static ConfigEntry<float> DifficultyCoefficientMultiplier { get; internal set; }
        }
    }

    public static class DropTableQualityHandler
    {
        private static readonly float[] weights = { 60f, 25f, 10f, 5f };

        /// <summary>Rolls a quality tier, Uncommon most often and Legendary least.</summary>
        public static QualityTier rollQuality(Xoroshiro128Plus rng)
        {
            float roll = rng.nextNormalizedFloat * weights.Sum();
            for (int tier = 0; tier < weights.Length; tier++)
            {
                if (roll < weights[tier]) return (QualityTier)tier;
                roll -= weights[tier];
            }
            return QualityTier.Legendary;
        }
    }

    /// <summary>Adds the quality chests next to the normal chests of a stage's categories.</summary>
    public static class CustomInteractableHandler
    {
        public static void tryAddCustomInteractables(DirectorCardCategorySelection dccs)
        {
            for (int i = 0; i < dccs.categories.Length; i++)
            {
                DirectorCard[] cards = dccs.categories[i].cards;
                foreach (var (normal, quality) in new[] { ("iscChest1", ItemQualitiesContent.SpawnCards.QualityChest1), ("iscChest2", ItemQualitiesContent.SpawnCards.QualityChest2) })
                {
                    DirectorCard match = cards.FirstOrDefault(c => c.spawnCard && c.spawnCard.name == normal);
                    if (match != null && quality && !cards.Any(c => c.spawnCard == quality))
                        dccs.AddCard(i, new DirectorCard { spawnCard = quality, selectionWeight = Math.Max(1, match.selectionWeight / 5) });
                }
            }
        }
    }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.2.0")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Configs.General.DifficultyCoefficientMultiplier = Config.Bind("General", "Difficulty Coefficient Multiplier", 1f, "Scales how much held quality items raise the difficulty.");
            foreach (QualityTier tier in new[] { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary })
                LanguageAPI.Add("QUALITY_" + tier.ToString().ToUpperInvariant() + "_MODIFIER", "{0} <sprite name=\"Quality" + tier + "\">");
            ContentManager.collectContentPackProviders += add => add(new QualityContentManager());
            SceneDirector.onGenerateInteractableCardSelection += (director, dccs) => CustomInteractableHandler.tryAddCustomInteractables(dccs);
            new Harmony("com.Gorakh.ItemQualities").Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.GetItemCountEffective), new[] { typeof(ItemIndex) }),
                postfix: new HarmonyMethod(typeof(ItemQualitiesPlugin), nameof(CountVariantsAsBase)));
        }

        /// <summary>A held variant counts as its base item in effective counts.</summary>
        private static void CountVariantsAsBase(Inventory __instance, ItemIndex itemIndex, ref int __result)
        {
            ItemQualityGroup group = QualityCatalog.GroupOfBase(itemIndex);
            if (group == null) return;
            for (int tier = 0; tier < 4; tier++)
            {
                ItemIndex variant = group.GetItemIndex((QualityTier)tier);
                if (variant != ItemIndex.None) __result += __instance.GetItemCountPermanent(variant);
            }
        }
    }
}

namespace ItemQualities.Caching
{
    public static class CacheFileHelper
    {
        public static string GetCacheFolderPath(string cacheName) => Path.Combine(Paths.CachePath, "ItemQualities", cacheName);

        internal static void WriteCache(string cacheName, string fileName, IEnumerable<string> lines)
        {
            string folder = GetCacheFolderPath(cacheName);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, fileName), lines);
        }
    }
}

namespace ItemQualities.ContentManagement
{
    public class QualityContentLoadArgs
    {
        private readonly List<ItemQualityGroup> created;
        internal QualityContentLoadArgs(List<ItemQualityGroup> created, IProgress<float> progressReceiver) { this.created = created; ProgressReceiver = progressReceiver; }
        public IProgress<float> ProgressReceiver { get; }

        /// <summary>A group of four graded items made from the base item.</summary>
        public ItemQualityGroup CreateItemQualityGroup(ItemDef baseItem) => QualityContentManager.CreateGroup(baseItem, created);
    }

    public sealed class QualityContentManager : IContentPackProvider
    {
        public delegate IEnumerator LoadContentAsyncDelegate(QualityContentLoadArgs args);
        public static event LoadContentAsyncDelegate LoadContentAsync;
        internal static readonly List<ItemDef> madeVariants = new List<ItemDef>();
        private static readonly ItemTier[] gradedTiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3 };
        /// <summary>Game items the mod has no quality behaviour for: they get no grades.</summary>
        private static readonly string[] ungradedItems = { "ExtraLifeVoid" };

        public string identifier => "ItemQualities";

        internal static ItemQualityGroup CreateGroup(ItemDef baseItem, List<ItemQualityGroup> created)
        {
            var group = new ItemQualityGroup(baseItem) { index = (ItemQualityGroupIndex)QualityCatalog.groups.Count };
            for (int tier = 0; tier < 4; tier++)
            {
                var quality = (QualityTier)tier;
                ItemDef variant = ScriptableObject.CreateInstance<ItemDef>();
                variant.name = baseItem.name + quality;
                variant.tier = baseItem.tier;
                variant.tags = baseItem.tags.ToArray();
                variant.canRemove = baseItem.canRemove;
                variant.hidden = baseItem.hidden;
                variant.pickupIconSprite = baseItem.pickupIconSprite;
                string token = "ITEM_" + variant.name.ToUpperInvariant();
                variant.nameToken = token + "_NAME";
                variant.pickupToken = token + "_PICKUP";
                variant.descriptionToken = token + "_DESC";
                string modifier = "QUALITY_" + quality.ToString().ToUpperInvariant() + "_MODIFIER";
                LanguageAPI.Add(variant.nameToken, Language.GetStringFormatted(modifier, Language.GetString(baseItem.nameToken)));
                LanguageAPI.Add(variant.pickupToken, Language.GetString(baseItem.pickupToken));
                LanguageAPI.Add(variant.descriptionToken, Language.GetString(baseItem.descriptionToken) + "\n\n<sprite name=\"Quality" + quality + "\"> Quality bonus: stronger by " + (tier + 1) * 25 + "%.");
                group.variants[tier] = variant;
                madeVariants.Add(variant);
            }
            QualityCatalog.groups.Add(group);
            created.Add(group);
            return group;
        }

        /// <summary>Grades the game's ordinary items, then runs every mod's load to its end.</summary>
        public IEnumerator LoadStaticContentAsync(ContentPack contentPack)
        {
            var created = new List<ItemQualityGroup>();
            foreach (ItemDef item in GameWorld.allGameItems.Where(i => gradedTiers.Contains(i.tier) && !i.ContainsTag(ItemTag.Scrap) && !ungradedItems.Contains(i.name)).ToArray())
                CreateGroup(item, created);
            foreach (LoadContentAsyncDelegate handler in LoadContentAsync?.GetInvocationList() ?? new Delegate[0])
            {
                float progress = 0f;
                IEnumerator load = handler(new QualityContentLoadArgs(created, new Progress<float>(p => progress = p)));
                while (load.MoveNext()) if (load.Current is IEnumerator wait) while (wait.MoveNext()) { }
            }
            CreateQualityChests();
            CreateCrystalOrb();
            contentPack.itemDefs.AddRange(madeVariants);
            ItemQualitiesContent.ItemQualityGroups.AllGroups = QualityCatalog.groups.ToArray();
            CacheFileHelper.WriteCache("ItemGroups", "groups.txt", QualityCatalog.groups.Select(g => g.baseItem.name));
            yield break;
        }

        private static void CreateCrystalOrb()
        {
            GameObject projectile = GameWorld.Prefab("QualitySharedSufferingOrbOnKillProjectile", typeof(ProjectileController), typeof(ProjectileInstantiateDeployableOnImpact));
            projectile.GetComponent<ProjectileController>().ghostPrefab = GameWorld.Prefab("QualitySharedSufferingOrbGhost");
            projectile.GetComponent<ProjectileInstantiateDeployableOnImpact>().deployablePrefab = GameWorld.Prefab("QualitySharedSufferingOrb");
            ItemQualitiesContent.Prefabs.SharedSufferingOrbOnKillProjectile = projectile;
            ItemQualitiesContent.Prefabs.SharedSufferingOrbDeathEffect = GameWorld.Prefab("SharedSufferingOrbDeathEffect");
        }

        private static void CreateQualityChests()
        {
            foreach (var (name, cost, normal) in new[] { ("QualityChest1", 20, GameWorld.chest1Card), ("QualityChest2", 40, GameWorld.chest2Card) })
            {
                GameObject prefab = GameWorld.Prefab(name, typeof(PurchaseInteraction), typeof(ChestBehavior));
                PurchaseInteraction purchase = prefab.GetComponent<PurchaseInteraction>();
                PurchaseInteraction normalPurchase = normal.prefab.GetComponent<PurchaseInteraction>();
                purchase.displayNameToken = name.ToUpperInvariant() + "_NAME";
                purchase.contextToken = normalPurchase.contextToken;
                purchase.costType = normalPurchase.costType;
                purchase.cost = normalPurchase.cost;
                LanguageAPI.Add(purchase.displayNameToken, name == "QualityChest1" ? "Quality Chest" : "Large Quality Chest");
                prefab.GetComponent<ChestBehavior>().dropTable = ScriptableObject.CreateInstance<QualityDropTable>();
                purchase.onPurchase.AddPersistentListener(prefab.GetComponent<ChestBehavior>(), "Open");
                var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
                card.name = "isc" + name;
                card.prefab = prefab;
                card.directorCreditCost = cost;
                if (name == "QualityChest1") ItemQualitiesContent.SpawnCards.QualityChest1 = card;
                else ItemQualitiesContent.SpawnCards.QualityChest2 = card;
            }
        }
    }

    /// <summary>A quality chest's drop: an ordinary item at a rolled quality tier.</summary>
    public class QualityDropTable : PickupDropTable
    {
        protected override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
        {
            ItemQualityGroup[] groups = QualityCatalog.groups.Where(g => g.baseItem.tier == ItemTier.Tier1 || g.baseItem.tier == ItemTier.Tier2).ToArray();
            if (groups.Length == 0) return UniquePickup.none;
            ItemQualityGroup group = groups[rng.RangeInt(0, groups.Length)];
            return new UniquePickup(PickupCatalog.FindPickupIndex(group.GetItemIndex(DropTableQualityHandler.rollQuality(rng))));
        }
    }
}
