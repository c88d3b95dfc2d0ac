// Working replacements for the smaller mods the project reaches: MoreMountains' counters,
// FeedbackSunnyDifficulty's Calypso difficulty, LagFix's projectile merging, MarkForScrap's
// scrappable rule, LookingGlass' ping stats and ZalvalorDonations' legacy void donation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace MoreMountains
{
    [BepInPlugin("shbones.MoreMountains", "MoreMountains", "1.3.0")]
    public sealed class MoreMountainsPlugin : BaseUnityPlugin { }

    /// <summary>How many crimson and amber shrines were hit this run.</summary>
    public static class ShrineActivationTracker
    {
        public static int crimsonShrinesHit;
        public static int amberShrinesHit;
    }

    /// <summary>How many red and yellow boss drops were given this stage and run.</summary>
    public static class BossDropManager
    {
        public static int NumberRedDropsForStage;
        public static int NumberYellowDropsForStage;
        public static int NumberRedDropsForRun;
        public static int NumberYellowDropsForRun;
    }
}

namespace FeedbackSunnyDifficulty
{
    [BepInPlugin("com.feedbacksunny.difficulty", "FeedbackSunnyDifficulty", "1.0.0")]
    public class Base : BaseUnityPlugin
    {
        public DifficultyDef calypsoDifficultyDef;
        private void Awake()
        {
            calypsoDifficultyDef = new DifficultyDef(4.5f, "CALYPSO_NAME");
            Language.currentLanguage.SetStringByToken("CALYPSO_NAME", "Calypso");
        }
    }
}

namespace LagFix
{
    /// <summary>Merges a projectile fired again by the same owner within a tenth of a second into
    /// the last one: it is not fired.</summary>
    [BepInPlugin("com.proigryfedorov.lagfix", "LagFix", "1.1.0")]
    public sealed class LagFixPlugin : BaseUnityPlugin
    {
        private static readonly Dictionary<(GameObject, GameObject), float> lastFired = new Dictionary<(GameObject, GameObject), float>();
        public static int merged;

        private void Awake() => new Harmony("com.proigryfedorov.lagfix").Patch(AccessTools.Method(typeof(ProjectileManager), nameof(ProjectileManager.FireProjectile)),
            prefix: new HarmonyMethod(typeof(LagFixPlugin), nameof(FireProjectilePrefix)));

        public static bool FireProjectilePrefix(FireProjectileInfo fireProjectileInfo)
        {
            var key = (fireProjectileInfo.projectilePrefab, fireProjectileInfo.owner);
            bool tooSoon = lastFired.TryGetValue(key, out float at) && Time.time - at < 0.1f;
            lastFired[key] = Time.time;
            if (tooSoon) merged++;
            return !tooSoon;
        }
    }
}

namespace MarkForScrap
{
    [BepInPlugin("com.markforscrap", "MarkForScrap", "1.0.0")]
    public sealed class MarkForScrapPlugin : BaseUnityPlugin { }
}

namespace MarkForScrap.Utils
{
    public static class ItemUtils
    {
        /// <summary>Ordinary removable items of the white, green, red and boss tiers, except scrap.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsScrappable(ItemDef itemDef) =>
            itemDef && itemDef.canRemove && !itemDef.hidden && !itemDef.ContainsTag(ItemTag.Scrap) &&
            (itemDef.tier == ItemTier.Tier1 || itemDef.tier == ItemTier.Tier2 || itemDef.tier == ItemTier.Tier3 || itemDef.tier == ItemTier.Boss);
    }
}

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public sealed class LookingGlassPlugin : BaseUnityPlugin
    {
        private void Awake() => PingerController.onPingSet += (pinger, ping) => ItemStatsNameSpace.ItemStats.ItemPinged(ping);
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        /// <summary>The stats text of the last pinged shop item, and which pickup it described.</summary>
        public static string lastPingText;
        public static UniquePickup lastPingedPickup;

        public static void ItemPinged(PingerController.PingInfo newPingInfo)
        {
            ShopTerminalBehavior terminal = newPingInfo.targetGameObject ? newPingInfo.targetGameObject.GetComponent<ShopTerminalBehavior>() : null;
            if (!terminal) return;
            lastPingedPickup = terminal.pickup;
            PickupDef pickup = PickupCatalog.GetPickupDef(terminal.pickup.pickupIndex);
            ItemDef item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            lastPingText = item ? Language.GetString(item.nameToken) + ": " + Language.GetString(item.descriptionToken) : string.Empty;
        }
    }
}

namespace ZalvalorDonations
{
    [BepInPlugin("com.zalvalor.donations", "ZalvalorDonations", "1.0.0")]
    public sealed class ZalvalorPlugin : BaseUnityPlugin
    {
        private void Awake() => SceneManager.sceneLoaded += VoidDonation.SceneLoaded;
    }

    public static class VoidDonation
    {
        /// <summary>Places the old void donation altar in the bazaar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!NetworkServer.active || scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return;
            var altar = new GameObject("LegacyVoidDonation", typeof(NetworkIdentity), typeof(PurchaseInteraction));
            altar.transform.position = new Vector3(-120f, -26f, 5f);
            altar.GetComponent<PurchaseInteraction>().displayNameToken = "LEGACY_VOID_DONATION_NAME";
            NetworkServer.Spawn(altar);
        }
    }
}
