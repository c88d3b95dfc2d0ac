/*
 * Registers graded quality variants of the expansion's hallowed items and hexes and connects their
 * text and stat lookups to the game. At startup the plugin hooks QualityVariants.Load into the
 * quality content loader. Load finds each base item by its asset address, loads it and creates a
 * quality group, which is kept in the shared Groups map. ApplyCatalogMetadata needs the item
 * catalog and language strings to be ready; it rewrites each variant's name, description and
 * pickup text per grade and marks hallowed and void-tier items removable. Stat code then reads
 * Groups through Bonus, Highest and HighestGrade, and an optional one-time inventory self-test
 * starts on the first player body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ItemQualities;
using ItemQualities.ContentManagement;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace VanillaPPHallowedQuality
{
    /// <summary>
    /// Plugin entry point; both dependencies are hard, so the plugin does not load unless the
    /// quality framework and the stats API are present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.pelvelia.VanillaPPHallowedQuality", Name = "Vanilla++ Hallowed Quality", Version = "0.1.0";
        /// <summary>
        /// Shared logger, set first in Awake because QualityVariants and other helpers write
        /// through Plugin.Log.
        /// </summary>
        internal static ManualLogSource Log;
        private ConfigEntry<bool> smokeTest;
        /// <summary>
        /// Latches after the first qualifying body so the self-test coroutine is started at most
        /// once per plugin instance.
        /// </summary>
        private bool smokeStarted;
        /// <summary>
        /// One Harmony instance owns every patch installed here, so the single UnpatchSelf in
        /// OnDestroy removes them all together.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            // Assigned before any hook is subscribed, so any later callback that logs through
            // Plugin.Log finds the logger set.
            Log = Logger;
            Effects.RegisterContent();
            GalvoRix.Update1.ScrapRuntimeRegistry.Register(Logger);
            // Defaults to false, so the self-test only runs when a user turns it on in the config
            // file.
            smokeTest = Config.Bind("Development", "RunInventorySmokeTestOnce", false, "Isolated solo development profile only: add/remove all 52 variants on the first player body and log base-count compatibility.");
            QualityContentManager.LoadContentAsync += QualityVariants.Load;
            RecalculateStatsAPI.GetStatCoefficients += Effects.OnStats;
            RoR2Application.onLoad += Effects.OnLoaded;
            RoR2Application.onLoad += GalvoRix.Update1.Update1TestCommands.VerifyRegistration;
            CharacterBody.onBodyStartGlobal += Effects.OnBodyStart;
            CharacterBody.onBodyStartGlobal += OnSmokeBodyStart;
            harmony = new Harmony("com.pelvelia.VanillaPPHallowedQuality.effects");
            // The MarkForScrap install is wrapped in its own try, so a failure there is logged and
            // Effects, hex and cauldron patches still install afterwards.
            try
            {
                GalvoRix.Update1.MarkForScrapCompatibility.Install(harmony);
            }
            catch (Exception error)
            {
                Logger.LogError("MarkForScrap compatibility isolated after install failure: " + error);
            }
            Effects.Install(harmony);
            GalvoRix.Update1.HexQualityIntegration.Install(harmony);
            GalvoRix.Update1.BazaarScrapCauldronIntegration.Install(harmony);
            Logger.LogInfo("Vanilla++ Hallowed Quality: registering 13 items with Quality.");
        }

        /// <summary>
        /// Runs for every body that starts, but does nothing unless the self-test is enabled, this
        /// is the server, the body exists and a player controls it.
        /// </summary>
        private void OnSmokeBodyStart(CharacterBody body)
        {
            if (smokeStarted || !smokeTest.Value || !NetworkServer.active || !body || !body.isPlayerControlled) return;
            // Set before the coroutine starts, so another player body starting in the same frame
            // cannot launch a second run.
            smokeStarted = true;
            StartCoroutine(LiveInventorySmokeTest.Run(body));
        }

        /// <summary>
        /// Undoes Awake in mirror form: each event handler is removed by the same method reference
        /// it was added with, the helpers uninstall, and Harmony patches are removed last.
        /// </summary>
        private void OnDestroy()
        {
            QualityContentManager.LoadContentAsync -= QualityVariants.Load;
            RecalculateStatsAPI.GetStatCoefficients -= Effects.OnStats;
            RoR2Application.onLoad -= Effects.OnLoaded;
            RoR2Application.onLoad -= GalvoRix.Update1.Update1TestCommands.VerifyRegistration;
            CharacterBody.onBodyStartGlobal -= Effects.OnBodyStart;
            CharacterBody.onBodyStartGlobal -= OnSmokeBodyStart;
            Effects.Uninstall();
            GalvoRix.Update1.BazaarScrapCauldronIntegration.Uninstall();
            GalvoRix.Update1.HexQualityIntegration.Uninstall();
            GalvoRix.Update1.ScrapRuntimeRegistry.Uninstall();
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Holds the loaded base items and their quality groups, and turns a key plus an inventory into
    /// per-grade bonus values.
    /// </summary>
    internal static class QualityVariants
    {
        /// <summary>
        /// Keyed by the display key, such as "Corpse Lily", and filled only by Add; the lookup
        /// methods return their empty result for a key with no group.
        /// </summary>
        internal static readonly Dictionary<string, ItemQualities.ItemQualityGroup> Groups = new Dictionary<string, ItemQualities.ItemQualityGroup>();
        private static readonly Dictionary<string, ItemDef> baseItems = new Dictionary<string, ItemDef>();
        /// <summary>
        /// Every successfully loaded handle is stored here; a failed handle is released in Add
        /// instead.
        /// </summary>
        private static readonly List<AsyncOperationHandle<ItemDef>> handles = new List<AsyncOperationHandle<ItemDef>>();
        /// <summary>
        /// Each key maps to four bonus sentences ordered Uncommon, Rare, Epic, Legendary, matching
        /// the tiers array index q in ApplyCatalogMetadata; a key with no entry in Groups is
        /// skipped there.
        /// </summary>
        private static readonly Dictionary<string,string[]> bonusDescriptions = new Dictionary<string,string[]>{{"Corpse Lily",new[]{"Blighted enemies explode on death for 60% base damage.","Blighted enemies explode on death for 90% base damage.","Blighted enemies explode on death for 120% base damage.","Blighted enemies explode on death for 160% base damage."}},{"Dream Crucible",new[]{"Triggering its restoration reduces all skill cooldowns by 0.5 seconds.","Triggering its restoration reduces all skill cooldowns by 0.75 seconds.","Triggering its restoration reduces all skill cooldowns by 1 second.","Triggering its restoration reduces all skill cooldowns by 1.5 seconds."}},{"Earthbound Vessel",new[]{"While airborne, gain +3% critical chance and +5% attack speed.","While airborne, gain +5% critical chance and +8% attack speed.","While airborne, gain +8% critical chance and +12% attack speed.","While airborne, gain +12% critical chance and +18% attack speed."}},{"Infernal Mark",new[]{"Malignant Attraction reduces affected enemy damage by 5%.","Malignant Attraction reduces affected enemy damage by 10%.","Malignant Attraction reduces affected enemy damage by 15%.","Malignant Attraction reduces affected enemy damage by 20%."}},{"Nightmare Demon",new[]{"Its death blast inflicts a 20% slow for 3 seconds.","Its death blast inflicts a 30% slow for 3 seconds.","Its death blast inflicts a 40% slow for 3 seconds.","Its death blast inflicts a 50% slow for 3 seconds."}},{"Ritual Helmet",new[]{"Ritual impact releases a shockwave for 80% base damage.","Ritual impact releases a shockwave for 120% base damage.","Ritual impact releases a shockwave for 160% base damage.","Ritual impact releases a shockwave for 220% base damage."}},{"Sanguine Chalice",new[]{"Bleed damage grants up to 3 Blood Frenzy stacks; each grants 6% attack speed.","Bleed damage grants up to 3 Blood Frenzy stacks; each grants 10% attack speed.","Bleed damage grants up to 3 Blood Frenzy stacks; each grants 15% attack speed.","Bleed damage grants up to 3 Blood Frenzy stacks; each grants 22% attack speed."}},{"Stained Scimitar",new[]{"Each active ghost blade reduces incoming damage by 4%, up to 3 blades.","Each active ghost blade reduces incoming damage by 7%, up to 3 blades.","Each active ghost blade reduces incoming damage by 10%, up to 3 blades.","Each active ghost blade reduces incoming damage by 14%, up to 3 blades."}},{"Totem of Avarice",new[]{"Midas Touch deals 8% additional damage.","Midas Touch deals 12% additional damage.","Midas Touch deals 18% additional damage.","Midas Touch deals 25% additional damage."}},{"Vengeful Spirit",new[]{"Defeating your spirit grants 0.4 seconds of invulnerability, with a 10-second cooldown.","Defeating your spirit grants 0.6 seconds of invulnerability, with a 10-second cooldown.","Defeating your spirit grants 0.8 seconds of invulnerability, with a 10-second cooldown.","Defeating your spirit grants 1 second of invulnerability, with a 10-second cooldown."}},{"Vile Censer",new[]{"Its initial hit creates a 4-second plague cloud dealing 35% base damage each second.","Its initial hit creates a 4-second plague cloud dealing 50% base damage each second.","Its initial hit creates a 4-second plague cloud dealing 70% base damage each second.","Its initial hit creates a 4-second plague cloud dealing 100% base damage each second."}},{"Mycelium Cap",new[]{"Landing creates an 80% damage eruption and grants 15% movement speed for 4 seconds.","Landing creates a 120% damage eruption and grants 20% movement speed for 4 seconds.","Landing creates a 160% damage eruption and grants 25% movement speed for 4 seconds.","Landing creates a 220% damage eruption and grants 35% movement speed for 4 seconds."}},{"Whispering Fragment",new[]{"25% chance to summon an additional wisp.","50% chance to summon an additional wisp.","75% chance to summon an additional wisp.","100% chance to summon an additional wisp."}}};
        /// <summary>
        /// These strings must match keys in Load's map exactly, since they are looked up in Groups
        /// to find the hex quality groups.
        /// </summary>
        private static readonly string[] hexKeys = new[]{"Hex: Curse","Hex: Roaming Disable","Hex: Slippery Ground","Hex: Increased Difficulty","Hex: Random Debuff","Hex: Blindness","Hex: Hamstring","Hex: Out of Radius","Hex: Mountain","Hex: Lower Healing","Hex: Haunting","Hex: Mimicry","Hex: Barrier on Kill","Hex: Share Items"};
        /// <summary>
        /// Loader coroutine: it forwards each Add step so the content loader waits on every asset
        /// load in turn, then registers scrap groups and reports completion.
        /// </summary>
        internal static IEnumerator Load(QualityContentLoadArgs args)
        {
            // Maps each display key to the internal asset name, which Add uses to find the asset
            // address; the display key becomes the Groups and baseItems key.
            Dictionary<string, string> internalNames = new Dictionary<string, string>{{"Corpse Lily","BlightZone"},{"Dream Crucible","LowHealthOrbSpawner"},{"Earthbound Vessel","RechargeableJump"},{"Infernal Mark","CausticPheromones"},{"Nightmare Demon","DreamDemon"},{"Ritual Helmet","SprintDamage"},{"Sanguine Chalice","SanguineChalice"},{"Stained Scimitar","GhostBlades"},{"Totem of Avarice","GoldenGoose"},{"Vengeful Spirit","VengefulSpirit"},{"Vile Censer","VileCenser"},{"Mycelium Cap","MushShot"},{"Whispering Fragment","WispOnKill"},{"Hex: Curse","HexCurse"},{"Hex: Roaming Disable","RoamingItemDisable"},{"Hex: Slippery Ground","SlipperyGround"},{"Hex: Increased Difficulty","IncreasedDifficulty"},{"Hex: Random Debuff","RandomDebuffOnInteract"},{"Hex: Blindness","Blindness"},{"Hex: Hamstring","WeakAssHamstring"},{"Hex: Out of Radius","OutOfTPRadius"},{"Hex: Mountain","HexMountain"},{"Hex: Lower Healing","LowerHealing"},{"Hex: Haunting","HexHaunting"},{"Hex: Mimicry","Mimicry"},{"Hex: Barrier on Kill","BarrierEnemiesOnKill"},{"Hex: Share Items","ShareItemsWithEnemies"}};
            foreach (KeyValuePair<string, string> pair in internalNames)
            {
                // Add's iterator is driven by hand and each yielded value is passed up, so the
                // outer loader waits on the async handle that Add yields.
                IEnumerator iterator = Add(args, pair.Key, pair.Value);
                while (iterator.MoveNext()) yield return iterator.Current;
            }
            // Add already throws on any failed load, so this check only catches a base item that
            // has since been destroyed; Unity's bool conversion treats a destroyed object as
            // false.
            if (!baseItems["Corpse Lily"]) throw new InvalidOperationException("Hallowed item tier reference was not loaded.");
            GalvoRix.Update1.ScrapRuntimeRegistry.RegisterQualityGroups(args);
            args.ProgressReceiver.Report(1f);
        }
        private static IEnumerator Add(QualityContentLoadArgs args, string key, string internalName)
        {
            string address = null;
            // Every string key in every locator is scanned; the same address listed by several
            // locators is accepted, but two different matching addresses are treated as an error.
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
                foreach (object raw in locator.Keys)
                {
                    string s = raw as string;
                    // A match must lie under "RoR2/DLC4/" and end with "/" plus the exact internal
                    // name and ".asset", so "VileCenser" cannot match an asset such as
                    // "BigVileCenser.asset".
                    if (s != null && s.StartsWith("RoR2/DLC4/", StringComparison.Ordinal) && s.EndsWith("/" + internalName + ".asset", StringComparison.Ordinal))
                    {
                        if (address != null && address != s) throw new InvalidOperationException("Ambiguous item address: " + internalName);
                        address = s;
                    }
                }
            if (address == null) throw new InvalidOperationException("Missing installed DLC4 item address: " + internalName);
            AsyncOperationHandle<ItemDef> handle = Addressables.LoadAssetAsync<ItemDef>(address);
            yield return handle;
            // On failure the handle is released before throwing, so no failed load stays in the
            // handles list.
            if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result) { Addressables.Release(handle); throw new InvalidOperationException("Failed loading Hallowed item: " + address); }
            handles.Add(handle);
            baseItems[key] = handle.Result;
            // The quality framework creates the graded variants from the loaded base item; the
            // returned group is what Bonus, Highest and HighestGrade look up.
            Groups[key] = args.CreateItemQualityGroup(handle.Result);
            Plugin.Log.LogInfo("Registered variants: " + key + " from " + address);
        }
        /// <summary>
        /// Needs the item catalog and localized strings to be ready, because it reads base text
        /// through Language.GetString and overwrites the variant tokens with LanguageAPI.Add.
        /// </summary>
        internal static void ApplyCatalogMetadata()
        {
            QualityTier[] tiers = { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary };
            foreach (KeyValuePair<string, string[]> entry in bonusDescriptions)
            {
                if (!Groups.TryGetValue(entry.Key, out ItemQualities.ItemQualityGroup group) || group == null) continue;
                ItemDef baseItem = ItemCatalog.GetItemDef(group.BaseItemIndex);
                // Only the hallowed item bases and variants are marked removable here; the hex
                // loop below leaves canRemove unchanged.
                if (baseItem) baseItem.canRemove = true;
                string tokenDescription = baseItem ? Language.GetString(baseItem.descriptionToken) : string.Empty;
                string tokenPickup = baseItem ? Language.GetString(baseItem.pickupToken) : string.Empty;
                // If the catalog has no base def, the display key is used as the name and the base
                // description and pickup stay empty.
                string baseName = baseItem ? Language.GetString(baseItem.nameToken) : entry.Key;
                for (int q = 0; q < tiers.Length; q++)
                {
                    ItemDef variant = ItemCatalog.GetItemDef(group.GetItemIndex(tiers[q]));
                    if (!variant) continue;
                    variant.canRemove = true;
                    // A blank base description adds no leading blank lines, so the variant text
                    // then starts directly with the grade sprite.
                    string baseDescription = string.IsNullOrWhiteSpace(tokenDescription) ? string.Empty : tokenDescription + "\n\n";
                    string basePickup = string.IsNullOrWhiteSpace(tokenPickup) ? string.Empty : tokenPickup + "\n";
                    string grade = "<sprite name=\"Quality" + tiers[q] + "\">";
                    LanguageAPI.Add(variant.nameToken, baseName + " " + grade);
                    // Example: Corpse Lily at Rare has q = 1, so the description ends with the
                    // Rare sprite and "Quality bonus: Blighted enemies explode on death for 90%
                    // base damage."
                    LanguageAPI.Add(variant.descriptionToken, baseDescription + grade + " <style=cIsUtility>Quality bonus: " + entry.Value[q] + "</style>");
                    // Pickup text uses a general Quality sprite, while the name and description
                    // use the sprite for the specific grade.
                    LanguageAPI.Add(variant.pickupToken, basePickup + "<sprite name=\"Quality\"> " + entry.Value[q]);
                }
            }
            string[] hexNames = new[]{"Uncommon","Rare","Epic","Legendary"};
            foreach (string key in hexKeys)
            {
                if (!Groups.TryGetValue(key, out ItemQualities.ItemQualityGroup group) || group == null) continue;
                ItemDef baseItem = ItemCatalog.GetItemDef(group.BaseItemIndex);
                string tokenDescription = baseItem ? Language.GetString(baseItem.descriptionToken) : string.Empty;
                string tokenPickup = baseItem ? Language.GetString(baseItem.pickupToken) : string.Empty;
                string baseName = baseItem ? Language.GetString(baseItem.nameToken) : key;
                for (int q = 0; q < tiers.Length; q++)
                {
                    ItemDef variant = ItemCatalog.GetItemDef(group.GetItemIndex(tiers[q]));
                    if (!variant) continue;
                    // Every hex shares the same bonus sentence; only the grade name from
                    // hexNames[q] changes, and hexNames follows the same order as tiers.
                    string bonus = "If this is among five Hexes consumed by a regular post-Teleporter Hallowed Shrine, one existing Hallowed reward option is guaranteed to become " + hexNames[q] + " Quality. The highest consumed Quality grade is used.";
                    string baseDescription = string.IsNullOrWhiteSpace(tokenDescription) ? string.Empty : tokenDescription + "\n\n";
                    string basePickup = string.IsNullOrWhiteSpace(tokenPickup) ? string.Empty : tokenPickup + "\n";
                    string grade = "<sprite name=\"Quality" + tiers[q] + "\">";
                    LanguageAPI.Add(variant.nameToken, baseName + " " + grade);
                    LanguageAPI.Add(variant.descriptionToken, baseDescription + grade + " <style=cIsUtility>Quality bonus: " + bonus + "</style>");
                    LanguageAPI.Add(variant.pickupToken, basePickup + "<sprite name=\"Quality\"> " + bonus);
                }
            }
            GalvoRix.Update1.ScrapRuntimeRegistry.ApplyCatalogMetadata();
            // Sets canRemove on the three void item tiers but not on the void boss tier.
            foreach (ItemDef item in ItemCatalog.allItemDefs) if (item && (item.tier == ItemTier.VoidTier1 || item.tier == ItemTier.VoidTier2 || item.tier == ItemTier.VoidTier3)) item.canRemove = true;
            Plugin.Log.LogInfo("QUALITY_METADATA_READY: descriptions applied to 52 Hallowed item variants and 56 Quality Hex variants.");
            Plugin.Log.LogInfo("HALLOWED_VOID_SCRAPPABLE: 13 Hallowed groups and non-boss Void tiers enabled for marking/removal.");
        }
        /// <summary>
        /// Adds effective count times value over all four grades. Example: 2 Uncommon and 1 Epic
        /// with values 5, 10, 15, 20 give 2×5 + 1×15 = 25.
        /// </summary>
        internal static float Bonus(Inventory inventory, string key, float uncommon, float rare, float epic, float legendary)
        {
            if (inventory == null || !Groups.TryGetValue(key, out ItemQualities.ItemQualityGroup group) || group == null) return 0f;
            return inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Uncommon)) * uncommon +
                   inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Rare)) * rare +
                   inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Epic)) * epic +
                   inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Legendary)) * legendary;
        }
        /// <summary>
        /// Returns the value for the best grade held, whatever the counts; 3 Uncommon plus 1 Rare
        /// returns the rare value, not a sum.
        /// </summary>
        internal static float Highest(Inventory inventory, string key, float uncommon, float rare, float epic, float legendary)
        {
            if (inventory == null || !Groups.TryGetValue(key, out ItemQualities.ItemQualityGroup group) || group == null) return 0f;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Legendary)) > 0) return legendary;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Epic)) > 0) return epic;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Rare)) > 0) return rare;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Uncommon)) > 0) return uncommon;
            return 0f;
        }
        /// <summary>
        /// Returns 0 to 3 in the same order as the bonus description arrays, so the result can
        /// index them; -1 means no variant is held or the key has no group.
        /// </summary>
        internal static int HighestGrade(Inventory inventory, string key)
        {
            if (inventory == null || !Groups.TryGetValue(key, out ItemQualities.ItemQualityGroup group) || group == null) return -1;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Legendary)) > 0) return 3;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Epic)) > 0) return 2;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Rare)) > 0) return 1;
            if (inventory.GetItemCountEffective(group.GetItemIndex(QualityTier.Uncommon)) > 0) return 0;
            return -1;
        }
    }
}
