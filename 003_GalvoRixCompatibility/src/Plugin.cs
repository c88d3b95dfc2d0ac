/*
 * Hooks this mod into game startup. Awake installs the IL and Harmony patches at once, Loaded runs
 * the steps that need the game's catalogs, and OnDestroy removes all of them. The scrap exclusion
 * works in two parts: a set of item indices is built from a reflected registry and a name test,
 * then an IL hook strips those indices from the candidate list of TryCloverVoidUpgrades. A Harmony
 * prefix on the statistics scanner's Record method drops chest entries owned by another player
 * whom the local player cannot see. When a command-line flag is present, a coroutine checks the
 * catalog results, logs a pass count or the first failure, and quits the game.
 */
#pragma warning disable 1591
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API.Utils;
using RoR2;
using UnityEngine;
using ArtifactOfParallel;
using ItemQualities;
using Quality = ItemQualities.QualityTier;

namespace GalvoRix.Compatibility
{
    /// <summary>
    /// Hard dependencies must be present because Awake and Loaded reach into their types directly.
    /// The network attribute requires every peer to run this mod at the same version.
    /// </summary>
    [BepInPlugin(Id, "Vanilla++ Multiplayer Quality Performance", "0.1.4")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.pelvelia.VanillaPPHallowedQuality", BepInDependency.DependencyFlags.HardDependency)]
    // Provides the required chest-ownership integration.
    [BepInDependency("kaitorque.ArtifactOfParallel", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.proigryfedorov.lagfix", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.pelvelia.MultiplayerQualityPerformance";
        /// <summary>
        /// Shared so the static helper classes can log. It is set in Awake and is null before that.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The one Harmony instance under this plugin's Id. Every Harmony patch goes through it, so
        /// UnpatchSelf in OnDestroy removes them all together.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            harmony = new Harmony(Id);
            // Runs first so the cache-path postfix is in place before the other installs. It does
            // nothing unless the validation flag is present.
            RuntimeValidation.Prepare(harmony);
            ScrapProtection.Install();
            ParallelChests.Install(harmony);
            HallowedDescriptions.Install(harmony);
            Performance.Install(harmony, Config);
            // Catalog-dependent work waits for onLoad, because item indices, quality groups and
            // spawn cards are looked up from the game's catalogs.
            RoR2Application.onLoad += Loaded;
        }
        private void Loaded()
        {
            // Must come before validation, which reads ExcludedCount. If it throws, the later
            // steps in Loaded do not run.
            ScrapProtection.BuildCatalog();
            ParallelChests.Register();
            HallowedDescriptions.Register();
            // Installed here and found by name, so the statistics tracker's assembly only needs to
            // be loaded by the time the game finishes loading.
            StageDebriefCompatibility.Install(harmony);
            Logger.LogInfo("VPP_COMPAT_READY: Benthic scrap exclusion installed.");
            if (RuntimeValidation.Enabled)
                StartCoroutine(RuntimeValidation.Run());
        }
        private void OnDestroy()
        {
            // Unsubscribing first stops Loaded from running after teardown. UnpatchSelf comes last
            // and removes the Harmony patches made under this Id.
            RoR2Application.onLoad -= Loaded;
            ScrapProtection.Uninstall();
            ParallelChests.Uninstall();
            Performance.Uninstall();
            HallowedDescriptions.Uninstall();
            StageDebriefCompatibility.Uninstall();
            harmony.UnpatchSelf();
        }
    }

    internal static class Policies
    {
        /// <summary>
        /// values is indexed 0..3 by quality grade, and counts must have at least four entries when
        /// given. With no counts it returns values[grade]. In highest mode it returns the value of
        /// the highest grade that has a nonzero count, and falls back to values[grade] if all
        /// counts are zero. Otherwise it sums counts times values: values {1,2,3,4} with counts
        /// {2,0,1,0} gives 2*1 + 1*3 = 5.
        /// </summary>
        internal static float QualityValue(float[] values, int grade, int[] counts, bool highest)
        {
            if (counts == null) return values[grade];
            if (highest)
            {
                for (int i = 3; i >= 0; i--)
                    if (counts[i] > 0) return values[i];
                return values[grade];
            }
            float total = 0f;
            for (int i = 0; i < 4; i++) total += counts[i] * values[i];
            return total;
        }

        /// <summary>
        /// A quarter of all chests, rounded, with a floor of 1. Math.Round rounds halves to even by
        /// default, so 6 normal and 4 quality gives 10/4 = 2.5, which becomes 2. Zero chests gives
        /// 1.
        /// </summary>
        internal static int ChestWeightUnit(int normal, int quality) =>
            Math.Max(1, (int)Math.Round(((double)normal + quality) / 4.0));

        /// <summary>
        /// Ceiling of count divided by four: 8 gives 2, and 9 gives 2 + 1 = 3. Zero or negative
        /// counts give 0.
        /// </summary>
        internal static int RequiredQualityChestCount(int personalEligibleChestCount) =>
            personalEligibleChestCount <= 0 ? 0 :
            personalEligibleChestCount / 4 + (personalEligibleChestCount % 4 != 0 ? 1 : 0);

        /// <summary>
        /// 9 eligible chests need 3 quality chests, so 1 existing leaves a deficit of 2. A negative
        /// existing count is treated as 0, and a surplus yields 0 rather than a negative value.
        /// </summary>
        internal static int QualityChestQuotaDeficit(int personalEligibleChestCount, int existingQualityChestCount) =>
            Math.Max(0, RequiredQualityChestCount(personalEligibleChestCount) - Math.Max(0, existingQualityChestCount));

        /// <summary>
        /// Integer share that drops the remainder: 10 chests across 3 players gives 3 each.
        /// </summary>
        internal static int EqualChestCountPerPlayer(int totalEligibleChestCount, int playerCount)
        {
            if (totalEligibleChestCount <= 0 || playerCount <= 0) return 0;
            return totalEligibleChestCount / playerCount;
        }

        /// <summary>
        /// 10 chests across 3 players leaves 1. With no players the whole count is returned (7
        /// stays 7), and a negative total gives 0.
        /// </summary>
        internal static int EqualChestRemainder(int totalEligibleChestCount, int playerCount)
        {
            if (totalEligibleChestCount <= 0 || playerCount <= 0) return Math.Max(0, totalEligibleChestCount);
            return totalEligibleChestCount % playerCount;
        }

        // Remote generic chests are intentionally absent from a player's local
        // interactable tracker. Only remote private chests may bypass enabled
        // statistics filters as authoritative multiplayer information.
        internal static bool ShouldIncludeStageLootEntry(
            bool isChestCategory, bool isPrivate, bool hasOwner, bool ownerVisibleToLocalPlayer) =>
            !isChestCategory || !isPrivate || !hasOwner || ownerVisibleToLocalPlayer;

        // Benthic adds void and hallowed scrap under a vanilla base name.
        // Require that distinguishing marker and retain ordinary loot names.
        internal static bool ProtectedScrapName(string name) =>
            name != null && name.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0 &&
            (name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0 ||
             name.IndexOf("Hallowed", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    internal static class RuntimeValidation
    {
        /// <summary>
        /// Re-reads the command line on each access. The flag must appear as its own argument,
        /// matched exactly.
        /// </summary>
        internal static bool Enabled => Environment.GetCommandLineArgs().Contains("--vpp-validate");

        internal static void Prepare(Harmony harmony)
        {
            // Redirect the quality cache only for validation runs; normal sessions retain their path.
            if (!Enabled) return;
            Type helper = AccessTools.TypeByName("ItemQualities.Caching.CacheFileHelper");
            harmony.Patch(AccessTools.Method(helper, "GetCacheFolderPath"), postfix:
                new HarmonyMethod(typeof(RuntimeValidation), nameof(TestCache)));
        }
        private static void TestCache(string cacheName, ref string __result)
        {
            // Replaces the folder the quality library returns with a per-cache subfolder under the
            // loader's cache path. CreateDirectory does nothing if the folder already exists.
            __result = Path.Combine(Paths.CachePath, "VppValidationQuality", cacheName);
            Directory.CreateDirectory(__result);
        }

        internal static IEnumerator Run()
        {
            // Counts passed assertions. The first failing Assert throws, the catch logs it and the
            // pass count is never logged, but the game still quits afterwards.
            int passed = 0;
            try
            {
                // Ten is the number of names checked just below: two scrap kinds times five tiers.
                Assert(ScrapProtection.ExcludedCount >= 10, "all registered scrap forms discovered", ref passed);
                foreach (string type in new[] { "Void", "Hallowed" })
                    foreach (string tier in new[] { "Normal", "Uncommon", "Rare", "Epic", "Legendary" })
                    {
                        var index = ItemCatalog.FindItemIndex($"VanillaPP_{type}_Standard_{tier}");
                        Assert(index != ItemIndex.None && ScrapProtection.IsExcluded(index), $"protect {type} {tier}", ref passed);
                    }
                Assert(!ScrapProtection.IsExcluded(RoR2Content.Items.Hoof.itemIndex), "ordinary item remains eligible", ref passed);
                Assert(!ScrapProtection.IsExcluded(RoR2Content.Items.ScrapWhite.itemIndex), "vanilla white scrap unchanged", ref passed);
                // IsPrivate is reached by reflection on the ownership library's PrivatePrefabs
                // type, through the assembly of ParallelOwner, and is invoked as a static method
                // with the spawn card.
                MethodInfo qualityPrivate = AccessTools.Method(
                    typeof(ParallelOwner).Assembly.GetType("ArtifactOfParallel.PrivatePrefabs"), "IsPrivate");
                foreach (var card in new[] { ItemQualitiesContent.SpawnCards.QualityChest1, ItemQualitiesContent.SpawnCards.QualityChest2 })
                {
                    // Unity's bool conversion makes a null or destroyed card fail the assertion
                    // instead of throwing on card.prefab.
                    Assert(card && card.prefab.GetComponents<ParallelOwner>().Length == 1,
                        "one native owner per Quality chest prefab", ref passed);
                    Assert((bool)qualityPrivate.Invoke(null, new object[] { card }), "Quality chest enters native private allocation", ref passed);
                }
                // Each listed base item must resolve to a variant at all four grades 0..3, with a
                // localized description and name that pass the formatting checks.
                foreach (string vanilla in new[] { "BlightZone", "LowHealthOrbSpawner", "RechargeableJump", "CausticPheromones", "DreamDemon", "SprintDamage", "SanguineChalice", "GhostBlades", "GoldenGoose", "VengefulSpirit", "VileCenser", "MushShot", "WispOnKill" })
                    for (int grade = 0; grade < 4; grade++)
                    {
                        var quality = (Quality)grade;
                        ItemDef definition = ItemCatalog.GetItemDef(QualityCatalog.GetItemIndexOfQuality(
                            ItemCatalog.FindItemIndex(vanilla), quality));
                        Assert(definition, $"registered Hallowed variant {vanilla}", ref passed);
                        string description = Language.GetString(definition.descriptionToken);
                        Assert(description.Contains("<sprite name=\"Quality\">") && !description.Contains("Quality bonus:"),
                            $"native formatting {vanilla}", ref passed);
                        Assert(!description.Contains("{0}"), $"base description expanded {vanilla}", ref passed);
                        // quality is converted to its enum name, so each grade's name must contain
                        // "Quality" followed by that tier's name.
                        Assert(Language.GetString(definition.nameToken).Contains("Quality" + quality), $"native grade marker {vanilla}", ref passed);
                    }
                Plugin.Log.LogInfo("VPP_RUNTIME_PASS: " + passed +
                    " startup/catalog assertions. Gameplay, HUD rendering, performance and remote clients are NOT covered by this check.");
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); }
            // The wait uses real time, so a zero timeScale does not stall it. Application.Quit
            // runs whether or not every assertion passed.
            yield return new WaitForSecondsRealtime(2f);
            Application.Quit();
        }
        private static void Assert(bool condition, string message, ref int passed)
        {
            // Throwing aborts the rest of Run's try block at the first failure.
            if (!condition) throw new InvalidOperationException("VPP_RUNTIME_FAIL: " + message);
            passed++;
        }
    }

    internal static class ScrapProtection
    {
        /// <summary>
        /// Holds the indices of protected scrap plus all of their quality variants. It is rebuilt
        /// by BuildCatalog and read by the IL delegate on every upgrade call. Before BuildCatalog
        /// runs it is empty, so the filter removes nothing.
        /// </summary>
        private static readonly HashSet<ItemIndex> excluded = new HashSet<ItemIndex>();
        internal static void BuildCatalog()
        {
            excluded.Clear();
            // Read the registry by name rather than relying on plugin
            // execution order. The exact registry names isolate Void and Hallowed
            // Scrap while leaving regular items eligible.
            Dictionary<string, ItemDef> registered = (Dictionary<string, ItemDef>)AccessTools
                .Field(AccessTools.TypeByName("GalvoRix.Update1.ScrapRuntimeRegistry"), "definitions")
                .GetValue(null);
            // An item is excluded if its definition is in the registry, or if its name passes the
            // Scrap plus Void or Hallowed test.
            var scrap = new HashSet<ItemDef>(registered.Values);
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                string itemName = item.name;
                if (!scrap.Contains(item) && !Policies.ProtectedScrapName(itemName)) continue;
                excluded.Add(item.itemIndex);
                // Every grade's variant in the item's quality group is excluded too, so upgraded
                // copies are filtered as well. Items with no group, and grades that resolve to
                // None, are skipped.
                ItemQualityGroup group = QualityCatalog.GetItemQualityGroup(QualityCatalog.FindItemQualityGroupIndex(item.itemIndex));
                if (group == null) continue;
                for (int grade = 0; grade < 4; grade++)
                {
                    ItemIndex variant = group.GetItemIndex((Quality)grade);
                    if (variant != ItemIndex.None) excluded.Add(variant);
                }
            }
            // Each registered definition found in allItemDefs adds at least its own index. A
            // smaller set means some registered items were not found in the catalog, and the
            // exception then stops Loaded.
            if (excluded.Count < registered.Count) throw new InvalidOperationException("Bloom protection did not resolve every registered scrap item");
            Plugin.Log.LogInfo("BLOOM_EXCLUDED: " + string.Join(", ", excluded.Select(i => ItemCatalog.GetItemDef(i).name)));
        }

        internal static bool IsExcluded(ItemIndex item) => excluded.Contains(item);
        internal static int ExcludedCount => excluded.Count;

        internal static void Install() { IL.RoR2.CharacterMaster.TryCloverVoidUpgrades += FilterCandidates; }
        internal static void Uninstall() { IL.RoR2.CharacterMaster.TryCloverVoidUpgrades -= FilterCandidates; }
        /// <summary>
        /// Finds the first new List&lt;ItemIndex&gt; built right after itemAcquisitionOrder is
        /// loaded; once that newobj runs, the copied list sits on the stack. The emitted delegate
        /// takes the list, removes excluded indices in place and returns the same list, so the
        /// stack keeps its shape and the later upgrade code sees only eligible items. If the
        /// pattern is not found, it throws before emitting anything.
        /// </summary>
        private static void FilterCandidates(ILContext il)
        {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdfld<Inventory>(nameof(Inventory.itemAcquisitionOrder)),
                x => x.MatchNewobj<List<ItemIndex>>()))
                throw new InvalidOperationException("Bloom candidate-list hook did not match; no inventory changes made.");
            c.EmitDelegate(new Func<List<ItemIndex>, List<ItemIndex>>(items =>
            {
                // Each removal check is a set lookup, so filtering costs one pass over the list.
                items.RemoveAll(excluded.Contains);
                return items;
            }));
        }
    }

    internal static class StageDebriefCompatibility
    {
        /// <summary>
        /// Maps Unity instance IDs to interactions. It is rebuilt at most once per frame, so many
        /// Record calls in the same frame share one scene scan.
        /// </summary>
        private static readonly Dictionary<int, PurchaseInteraction> purchaseInteractionsById =
            new Dictionary<int, PurchaseInteraction>();
        /// <summary>
        /// The Loot field of the record type passed as Record's first argument. It is used to
        /// delete an entry that was already stored.
        /// </summary>
        private static FieldInfo stageLootField;
        /// <summary>
        /// Starts at -1 so the first lookup always rebuilds, since frameCount is never negative.
        /// </summary>
        private static int cachedFrame = -1;
        /// <summary>
        /// Guards against a second install. After Uninstall it makes the prefix pass every call
        /// through until the Harmony patch itself is removed.
        /// </summary>
        private static bool installed;

        internal static void Install(Harmony harmony)
        {
            if (installed || harmony == null) return;
            try
            {
                var scannerType = AccessTools.TypeByName("StageDebrief.Tracking.LootScanner");
                if (scannerType == null)
                {
                    Plugin.Log.LogInfo("StageDebrief is not loaded; per-player chest statistics are unavailable.");
                    return;
                }
                // Matches a static Record with five parameters: the instance ID as an int at
                // position 1, a string at 3 and a bool at 4. Position 2 is compared as text to
                // "Chests".
                var record = AccessTools.GetDeclaredMethods(scannerType)
                    .FirstOrDefault(method =>
                    {
                        var parameters = method.GetParameters();
                        return method.Name == "Record"
                            && method.IsStatic
                            && parameters.Length == 5
                            && parameters[1].ParameterType == typeof(int)
                            && parameters[3].ParameterType == typeof(string)
                            && parameters[4].ParameterType == typeof(bool);
                    });
                if (record == null)
                {
                    Plugin.Log.LogWarning("StageDebrief LootScanner.Record signature was not found; per-player chest statistics are disabled.");
                    return;
                }
                stageLootField = AccessTools.Field(record.GetParameters()[0].ParameterType, "Loot");
                if (stageLootField == null)
                {
                    Plugin.Log.LogWarning("StageDebrief StageRecord.Loot was not found; per-player chest statistics are disabled.");
                    return;
                }
                harmony.Patch(record, prefix: new HarmonyMethod(
                    typeof(StageDebriefCompatibility), nameof(FilterForeignPrivateChest)));
                installed = true;
                Plugin.Log.LogInfo("STAGEDEBRIEF_PERSONAL_CHEST_FILTER_READY");
            }
            catch (Exception ex)
            {
                // Clears a field that may have been set before the failure. installed stays false,
                // so the prefix lets every entry through.
                stageLootField = null;
                Plugin.Log.LogWarning("StageDebrief per-player chest filter could not be installed: " + ex.Message);
            }
        }

        internal static void Uninstall()
        {
            // Resetting installed makes the prefix return true for every call. Clearing the cache
            // drops its references to scene objects.
            installed = false;
            cachedFrame = -1;
            purchaseInteractionsById.Clear();
            stageLootField = null;
        }

        // Return false only for remote private chests. Every other entry
        // retains the original StageDebrief behavior.
        private static bool FilterForeignPrivateChest(object[] __args)
        {
            // Returning true runs the original Record. Any argument shape the prefix does not
            // recognize keeps the original behavior.
            if (!installed || __args == null || __args.Length < 5) return true;
            bool isChestCategory = string.Equals(__args[2]?.ToString(), "Chests", StringComparison.Ordinal);
            if (!isChestCategory) return true;
            if (!(__args[1] is int instanceId)) return true;
            PurchaseInteraction interaction = FindPurchaseInteraction(instanceId);
            if (interaction == null) return true;
            ParallelOwner owner = interaction.GetComponent<ParallelOwner>();
            bool isPrivate = owner != null && owner.IsPrivate;
            bool hasOwner = owner != null && owner.HasOwner;
            // A chest with no ParallelOwner counts as visible, as well as public and unowned.
            bool ownerVisible = owner == null || owner.IsVisibleToLocalPlayer();
            // Since the category is already Chests, an entry is dropped only when it is private,
            // owned, and not visible to the local player.
            if (Policies.ShouldIncludeStageLootEntry(isChestCategory, isPrivate, hasOwner, ownerVisible))
                return true;
            // Drop an entry StageDebrief may already have recorded for this chest.
            RemoveExistingLootEntry(__args[0], instanceId);
            // false skips the original Record, so the chest is not recorded again.
            return false;
        }

        private static PurchaseInteraction FindPurchaseInteraction(int instanceId)
        {
            // The destroyed-object check skips interactions whose Unity object is gone. An ID not
            // found in the scan returns null, and the entry is then kept.
            if (cachedFrame != Time.frameCount)
            {
                cachedFrame = Time.frameCount;
                purchaseInteractionsById.Clear();
                foreach (PurchaseInteraction interaction in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                    if (interaction) purchaseInteractionsById[interaction.GetInstanceID()] = interaction;
            }
            return purchaseInteractionsById.TryGetValue(instanceId, out PurchaseInteraction value) ? value : null;
        }

        private static void RemoveExistingLootEntry(object stageRecord, int interactionId)
        {
            if (stageRecord == null || stageLootField == null) return;
            try
            {
                // Loot is handled as an IDictionary keyed by interaction ID. If it is some other
                // type, nothing is removed. Exceptions are only logged, and Record is still
                // skipped.
                if (stageLootField.GetValue(stageRecord) is System.Collections.IDictionary loot
                    && loot.Contains(interactionId))
                    loot.Remove(interactionId);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not filter a foreign private chest from StageDebrief: " + ex.Message);
            }
        }
    }
}
