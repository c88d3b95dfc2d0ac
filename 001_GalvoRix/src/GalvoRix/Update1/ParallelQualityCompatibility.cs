/*
 * Hooks the game's chest spawning, item pickup, cost checks and cauldron routines through Harmony.
 * When the Parallel artifact is on, ordinary small and large chests may be swapped for quality
 * chests. Quality Hex variants are rolled, paid and graded at the cauldron.
 * ParallelQualityCompatibility resolves the artifact's types by name, indexes quality items and
 * chest cards once content loads, asks a fairness core whether to swap each chest and whom to own
 * it, then reports consumed quality pickups back to that core. HexQualityIntegration sets
 * thread-static flags during Hex spawning and reward creation, which the droplet prefix reads. It
 * converts quality Hexes to base Hexes while the cauldron takes items, returns the unspent ones,
 * and keeps the highest grade spent per cauldron state to upgrade one reward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GalvoRix.Patches;

namespace GalvoRix.Update1 {
    /// <summary>
    /// Every hook in this class works only on the server, and only after InitializeContent has
    /// found all the pieces it needs.
    /// </summary>
    internal static class ParallelQualityCompatibility {
        /// <summary>
        /// Item indices of every uncommon, rare, epic and legendary variant across all quality
        /// groups; pickups whose item is outside this set are never recorded as awards.
        /// </summary>
        private static readonly HashSet<ItemIndex> QualityItems = new HashSet<ItemIndex>();
        /// <summary>
        /// Replaced by an instance seeded from the run seed at each server run start; the default
        /// instance is only in use before the first run begins.
        /// </summary>
        private static QualityChestFairnessCore fairness = new QualityChestFairnessCore();
        private static ManualLogSource log;
        /// <summary>
        /// Resolved by name in Install; when either type is missing, Install returns before any
        /// patch or event subscription is made.
        /// </summary>
        private static Type parallelArtifactType;
        private static Type parallelOwnerType;
        private static MethodInfo setOwnerMethod;
        private static SpawnCard qualityChest1;
        private static SpawnCard qualityChest2;
        /// <summary>
        /// True only when both chest cards, at least one quality item and the SetOwner method were
        /// all found; each server hook checks it before doing anything.
        /// </summary>
        private static bool contentReady;

        /// <summary>
        /// Both patches pair a prefix with a postfix, and Harmony carries the prefix's __state
        /// object to the postfix of the same call.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource logger) {
            log = logger;
            parallelArtifactType = AccessTools.TypeByName("ArtifactOfParallel.ParallelArtifact");
            parallelOwnerType = AccessTools.TypeByName("ArtifactOfParallel.ParallelOwner");
            if (parallelArtifactType == null || parallelOwnerType == null) {
                log.LogWarning("Artifact of Parallel integration unavailable: installed API types were not found.");
                return;
            }
            // SetOwner taking a NetworkUser; if it is not found, contentReady stays false and the
            // spawn and pickup hooks stay inactive.
            setOwnerMethod = AccessTools.Method(parallelOwnerType, "SetOwner", new Type[] { typeof(NetworkUser) });
            harmony.Patch(AccessTools.Method(typeof(DirectorCore), "TrySpawnObject"), prefix: new HarmonyMethod(typeof(ParallelQualityCompatibility), nameof(BeforeSpawn)), postfix: new HarmonyMethod(typeof(ParallelQualityCompatibility), nameof(AfterSpawn)));
            harmony.Patch(AccessTools.Method(typeof(GenericPickupController), "AttemptGrant"), prefix: new HarmonyMethod(typeof(ParallelQualityCompatibility), nameof(BeforePickup)), postfix: new HarmonyMethod(typeof(ParallelQualityCompatibility), nameof(AfterPickup)));
            Run.onRunStartGlobal += BeginRun;
            RoR2Application.onLoad += InitializeContent;
            log.LogInfo("Artifact of Parallel Quality chest integration installed (server-authoritative 25% fairness and pickup accounting).");
        }

        internal static void Uninstall() {
            Run.onRunStartGlobal -= BeginRun;
            RoR2Application.onLoad -= InitializeContent;
        }

        /// <summary>
        /// Runs when the game finishes loading and reads ItemQualities' static content through
        /// reflection. Any exception leaves contentReady false, so every hook that checks it does
        /// nothing.
        /// </summary>
        private static void InitializeContent() {
            try {
                var spawnCards = AccessTools.TypeByName("ItemQualities.ItemQualitiesContent+SpawnCards");
                qualityChest1 = AccessTools.Field(spawnCards, "QualityChest1")?.GetValue(null) as SpawnCard;
                qualityChest2 = AccessTools.Field(spawnCards, "QualityChest2")?.GetValue(null) as SpawnCard;
                var groupsType = AccessTools.TypeByName("ItemQualities.ItemQualitiesContent+ItemQualityGroups");
                var groups = AccessTools.Field(groupsType, "AllGroups")?.GetValue(null) as System.Collections.IEnumerable;
                // Clearing first means a repeated load keeps no indices from earlier content.
                QualityItems.Clear();
                if (groups != null) {
                    foreach (var group in groups) {
                        AddQualityIndex(group, "UncommonItemIndex");
                        AddQualityIndex(group, "RareItemIndex");
                        AddQualityIndex(group, "EpicItemIndex");
                        AddQualityIndex(group, "LegendaryItemIndex");
                    }
                }
                // The owner component is added to the prefab itself, so every chest later
                // instantiated from these cards already carries it for AfterSpawn to find.
                AddParallelOwnerToPrefab(qualityChest1);
                AddParallelOwnerToPrefab(qualityChest2);
                contentReady = qualityChest1 != null && qualityChest2 != null && QualityItems.Count > 0 && setOwnerMethod != null;
                log.LogInfo($"Parallel Quality content indexed: {QualityItems.Count} eligible Quality item variants; chest prefabs ready={contentReady}.");
            } catch (Exception ex) {
                contentReady = false;
                log.LogError($"Failed to initialize Artifact of Parallel Quality content: {ex}");
            }
        }

        /// <summary>
        /// Reads a named property of a group by reflection; a missing property, a value that is not
        /// an ItemIndex, or ItemIndex.None adds nothing.
        /// </summary>
        private static void AddQualityIndex(object group, string propertyName) {
            if (AccessTools.Property(group.GetType(), propertyName)?.GetValue(group) is ItemIndex index && index != ItemIndex.None) {
                QualityItems.Add(index);
            }
        }

        private static void AddParallelOwnerToPrefab(SpawnCard card) {
            var prefab = card?.prefab;
            // The check stops a second owner component being added when the prefab already has
            // one, for example on a repeated load.
            if (prefab != null && prefab.GetComponent(parallelOwnerType) == null) {
                prefab.AddComponent(parallelOwnerType);
            }
        }

        /// <summary>
        /// Clients keep their existing fairness core; only the server reseeds it and passes in the
        /// string ids of the users participating at run start.
        /// </summary>
        private static void BeginRun(Run run) {
            if (!NetworkServer.active) {
                return;
            }
            // The run seed is cast to int, so only its low 32 bits seed the core.
            fairness = new QualityChestFairnessCore((int)run.seed);
            fairness.BeginRun(ParticipatingUsers().Select(UserId));
        }

        /// <summary>
        /// Looks up the static Enabled property on each call, so the current artifact state is used
        /// for every spawn; a missing property counts as disabled.
        /// </summary>
        private static bool ParallelEnabled() {
            var enabled = AccessTools.Property(parallelArtifactType, "Enabled");
            return enabled != null && (bool)enabled.GetValue(null);
        }

        /// <summary>
        /// Harmony passes the spawn request as __0. Only chests whose card name matches one of the
        /// two base names, ignoring case, are considered, and a null state tells AfterSpawn to
        /// skip.
        /// </summary>
        private static void BeforeSpawn(DirectorSpawnRequest __0, out SpawnState __state) {
            __state = null;
            var request = __0;
            if (!NetworkServer.active || !contentReady || !ParallelEnabled() || request?.spawnCard == null) {
                return;
            }
            var name = request.spawnCard.name ?? string.Empty;
            var isOne = name.Equals("iscChest1", StringComparison.OrdinalIgnoreCase);
            var isTwo = name.Equals("iscChest2", StringComparison.OrdinalIgnoreCase);
            if (!isOne && !isTwo) {
                return;
            }
            // Every matching spawn asks for a proposal, and the card is replaced only when the
            // proposal says quality; the proposal itself is kept so the same one can be completed
            // after the spawn.
            var proposal = fairness.ProposeChest(qualitySpawnCardAvailable: true);
            __state = new SpawnState { Proposal = proposal, Quality = proposal.IsQuality, Eligible = true };
            if (proposal.IsQuality) {
                // Size is preserved: the small chest card becomes quality chest 1 and the large
                // one quality chest 2.
                request.spawnCard = isOne ? qualityChest1 : qualityChest2;
            }
        }

        /// <summary>
        /// Completes every eligible proposal, including spawns that failed, so the core is told the
        /// outcome of each one it proposed.
        /// </summary>
        private static void AfterSpawn(GameObject __result, SpawnState __state) {
            if (__state == null || !__state.Eligible) {
                return;
            }
            var spawned = __result != null;
            // Quality is reported only when an object actually spawned; a quality proposal whose
            // spawn returned null is completed as not spawned and not quality.
            fairness.CompleteChestSpawn(__state.Proposal, spawned, spawned && __state.Quality);
            if (!spawned || !__state.Quality) {
                return;
            }
            var owner = __result.GetComponent(parallelOwnerType);
            var target = ChooseLeastAwardedUser();
            // A quality chest that has no owner component, or spawns while no participating user
            // can be chosen, is destroyed on the server instead of being left without an owner.
            if (owner == null || target == null) {
                log.LogError("A Quality chest spawned without a usable Parallel owner; destroying it to prevent a shared multiplayer exploit.");
                if (__result) {
                    NetworkServer.Destroy(__result);
                }
                return;
            }
            // Called by reflection with the NetworkUser that the fairness core picked.
            setOwnerMethod.Invoke(owner, new object[] { target });
        }

        /// <summary>
        /// The core works on string ids, so its choice is mapped back to a user by comparing ids;
        /// the result is null when nobody participates or no id matches.
        /// </summary>
        private static NetworkUser ChooseLeastAwardedUser() {
            var users = ParticipatingUsers().ToArray();
            if (users.Length == 0) {
                return null;
            }
            var selected = fairness.ChooseOwner(users.Select(UserId), qualityChest: true);
            return users.FirstOrDefault(x => UserId(x) == selected);
        }

        /// <summary>
        /// Records, before the grant runs, whether the controller was already consumed, so
        /// AfterPickup counts only pickups that this call consumed. Pickups of non-quality items
        /// leave the state null.
        /// </summary>
        private static void BeforePickup(GenericPickupController __instance, CharacterBody body, out PickupState __state) {
            __state = null;
            if (!NetworkServer.active || !contentReady || __instance == null || body == null) {
                return;
            }
            var index = __instance.pickup.pickupIndex;
            var def = PickupCatalog.GetPickupDef(index);
            if (def == null || !QualityItems.Contains(def.itemIndex)) {
                return;
            }
            var identity = __instance.GetComponent<UnityEngine.Networking.NetworkIdentity>();
            // The award id joins the network id, or the local instance id when there is no
            // NetworkIdentity, with the pickup index value, so repeated reports for the same
            // controller and pickup carry the same id.
            var controllerId = identity != null ? identity.netId.ToString() : __instance.GetInstanceID().ToString();
            __state = new PickupState {
                WasConsumed = (bool)AccessTools.Field(typeof(GenericPickupController), "consumed").GetValue(__instance),
                PickupIndex = index, Body = body, AwardId = $"pickup:{controllerId}:{index.value}"
            };
        }

        /// <summary>
        /// An award is recorded only when consumed went from false to true during this grant; a
        /// grant that left the pickup in place records nothing.
        /// </summary>
        private static void AfterPickup(GenericPickupController __instance, PickupState __state) {
            if (__state == null || __state.WasConsumed || __instance == null) {
                return;
            }
            var consumed = (bool)AccessTools.Field(typeof(GenericPickupController), "consumed").GetValue(__instance);
            if (!consumed) {
                return;
            }
            // The recipient is the participating user whose master owns the picking body; a body
            // with no such user is not counted.
            var recipient = ParticipatingUsers().FirstOrDefault(x => x.master == __state.Body.master);
            if (recipient != null) {
                fairness.RecordNewQualityAward(UserId(recipient), __state.AwardId);
            }
        }

        /// <summary>
        /// A user counts only when non-null, participating and owning a master; run start, owner
        /// choice and pickup all use this same filter.
        /// </summary>
        private static IEnumerable<NetworkUser> ParticipatingUsers() => NetworkUser.readOnlyInstancesList.Where(x => x != null && x.isParticipating && x.master != null);
        /// <summary>
        /// Users are compared as these id strings everywhere, matching what the fairness core
        /// receives.
        /// </summary>
        private static string UserId(NetworkUser user) => user.id.ToString();

        /// <summary>
        /// Carries the proposal from BeforeSpawn to AfterSpawn; Eligible marks a spawn whose card
        /// matched a base chest.
        /// </summary>
        private sealed class SpawnState {
            internal QualityChestFairnessCore.ChestProposal Proposal;
            internal bool Quality, Eligible;
        }

        /// <summary>
        /// Snapshot made in BeforePickup and read in AfterPickup of the same grant.
        /// </summary>
        private sealed class PickupState {
            internal bool WasConsumed;
            internal PickupIndex PickupIndex;
            internal CharacterBody Body;
            internal string AwardId;
        }
    }

    /// <summary>
    /// Runs in the cauldron's states and in droplet creation; its grade bookkeeping is keyed by the
    /// cauldron state object that is taking items.
    /// </summary>
    internal static class HexQualityIntegration {
        /// <summary>
        /// Only this cost type is widened by the affordability postfix; every other cost type keeps
        /// the game's result.
        /// </summary>
        private const RoR2.CostTypeIndex HexLifeCostType = (RoR2.CostTypeIndex)18;
        /// <summary>
        /// Maps each base Hex item to its quality group, built from groups whose key starts with
        /// "Hex: ".
        /// </summary>
        private static readonly Dictionary<ItemIndex, ItemQualities.ItemQualityGroup> groupsByBase =
            new Dictionary<ItemIndex, ItemQualities.ItemQualityGroup>();
        /// <summary>
        /// Maps every quality Hex variant to its grade, 0 to 3, as produced by AddGrades; used to
        /// rank what a payment spent.
        /// </summary>
        private static readonly Dictionary<ItemIndex, int> qualityHexGrades =
            new Dictionary<ItemIndex, int>();
        /// <summary>
        /// Base item of every group whose key does not start with "Hex: "; reward options with
        /// these items are the ones BeforeCreateDroplet can upgrade.
        /// </summary>
        private static readonly Dictionary<ItemIndex, ItemQualities.ItemQualityGroup> hallowedGroupsByBase =
            new Dictionary<ItemIndex, ItemQualities.ItemQualityGroup>();
        /// <summary>
        /// Highest grade spent into each cauldron state object, written by both AfterTakeItem and
        /// RecordBazaarScrapGrade.
        /// </summary>
        private static readonly Dictionary<object, int> highestConsumedGrade = new Dictionary<object, int>();
        /// <summary>
        /// Thread-static, so a flag set by a prefix is seen only by calls on the same thread:
        /// grantingHexes covers SpawnHex, and rewardGrade with rewardReplaced cover
        /// CreatePotentialServer.
        /// </summary>
        [ThreadStatic] private static bool grantingHexes;
        [ThreadStatic] private static int? rewardGrade;
        [ThreadStatic] private static bool rewardReplaced;
        private static MethodInfo rollQuality;

        /// <summary>
        /// Only raises the stored grade: stored 1 with grade 3 stores 3, while stored 2 with grade
        /// 1 keeps 2. Null states and negative grades are ignored.
        /// </summary>
        internal static void RecordBazaarScrapGrade(object state, int grade) {
            if (state == null || grade < 0) return;
            var highest = highestConsumedGrade.TryGetValue(state, out var known) ? known : -1;
            if (grade > highest) highestConsumedGrade[state] = grade;
        }

        /// <summary>
        /// All five targets are resolved before any patch is applied, so if one is missing nothing
        /// is patched at all.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony) {
            var spawnHexes = AccessTools.Method(AccessTools.TypeByName(
                "EntityStates.HallowedCauldron.GrantHexes"), "SpawnHex");
            var createDroplet = AccessTools.Method(typeof(RoR2.PickupDropletController),
                nameof(RoR2.PickupDropletController.CreatePickupDroplet),
                new[] { typeof(RoR2.GenericPickupController.CreatePickupInfo), typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3) });
            var drainingType = AccessTools.TypeByName("EntityStates.HallowedCauldron.DrainingItems");
            var takeItem = AccessTools.Method(drainingType, "TakeItemServer");
            var createPotential = AccessTools.Method(drainingType, "CreatePotentialServer");
            rollQuality = AccessTools.Method(AccessTools.TypeByName(
                "ItemQualities.DropTableQualityHandler"), "rollQuality");
            if (spawnHexes == null || createDroplet == null || rollQuality == null || takeItem == null || createPotential == null) {
                VanillaPPHallowedQuality.Plugin.Log.LogError(
                    "Quality Hex integration could not resolve an installed DLC4/ItemQualities trigger.");
                return;
            }
            // Finalizers run even when the patched method throws, so the thread-static flags are
            // reset on that path too.
            harmony.Patch(spawnHexes,
                prefix: new HarmonyMethod(typeof(HexQualityIntegration), nameof(BeforeSpawnHex)),
                finalizer: new HarmonyMethod(typeof(HexQualityIntegration), nameof(AfterSpawnHex)));
            harmony.Patch(createDroplet,
                prefix: new HarmonyMethod(typeof(HexQualityIntegration), nameof(BeforeCreateDroplet)));
            harmony.Patch(takeItem,
                prefix: new HarmonyMethod(typeof(HexQualityIntegration), nameof(BeforeTakeItem)),
                postfix: new HarmonyMethod(typeof(HexQualityIntegration), nameof(AfterTakeItem)));
            harmony.Patch(AccessTools.Method(typeof(RoR2.CostTypeDef), nameof(RoR2.CostTypeDef.IsAffordable),
                new[] { typeof(int), typeof(RoR2.Interactor) }),
                postfix: new HarmonyMethod(typeof(HexQualityIntegration),
                    nameof(IncludeQualityHexesInLifeCost)));
            harmony.Patch(createPotential,
                prefix: new HarmonyMethod(typeof(HexQualityIntegration), nameof(BeforeCreatePotential)),
                finalizer: new HarmonyMethod(typeof(HexQualityIntegration), nameof(AfterCreatePotential)));
            RoR2.RoR2Application.onLoad += IndexGroups;
        }

        internal static void Uninstall() {
            RoR2.RoR2Application.onLoad -= IndexGroups;
            groupsByBase.Clear();
            qualityHexGrades.Clear();
            hallowedGroupsByBase.Clear();
            highestConsumedGrade.Clear();
            grantingHexes = false;
        }

        /// <summary>
        /// Sorts every known quality group by key. Only groupsByBase is cleared here; the grade and
        /// hallowed maps are overwritten key by key.
        /// </summary>
        private static void IndexGroups() {
            groupsByBase.Clear();
            foreach (var pair in VanillaPPHallowedQuality.QualityVariants.Groups) {
                if (pair.Key.StartsWith("Hex: ", StringComparison.Ordinal) && pair.Value != null) {
                    groupsByBase[pair.Value.BaseItemIndex] = pair.Value;
                    AddGrades(pair.Value, qualityHexGrades);
                } else if (pair.Value != null) {
                    hallowedGroupsByBase[pair.Value.BaseItemIndex] = pair.Value;
                }
            }
            VanillaPPHallowedQuality.Plugin.Log.LogInfo("QUALITY_HEX_READY: " + groupsByBase.Count +
                "/14 Hex groups indexed; server roll is 15%.");
        }

        /// <summary>
        /// Marks the time inside SpawnHex, so BeforeCreateDroplet rolls quality only for Hex drops
        /// made during it.
        /// </summary>
        private static void BeforeSpawnHex() { grantingHexes = true; }
        private static Exception AfterSpawnHex(Exception __exception) {
            grantingHexes = false; return __exception;
        }

        /// <summary>
        /// Takes the pickup info by ref so that its changes reach CreatePickupDroplet. First,
        /// during reward creation with a known grade, the first picker option whose item has a
        /// hallowed group is swapped for that group's item of that grade, at most once per
        /// CreatePotentialServer. Second, while Hexes are being granted, the main pickup may be
        /// rerolled into a quality Hex.
        /// </summary>
        private static void BeforeCreateDroplet(ref RoR2.GenericPickupController.CreatePickupInfo __0) {
            ref var info = ref __0;
            if (rewardGrade >= 0 && !rewardReplaced && info.pickerOptions != null) {
                for (var option = 0; option < info.pickerOptions.Length; option++) {
                    var source = RoR2.PickupCatalog.GetPickupDef(info.pickerOptions[option].pickup.pickupIndex);
                    ItemQualities.ItemQualityGroup group;
                    if (source != null && hallowedGroupsByBase.TryGetValue(source.itemIndex, out group)) {
                        // If the group has no item for that tier, None is returned and the loop
                        // moves on to the next option.
                        var item = group.GetItemIndex(ToTier(rewardGrade.Value));
                        if (item != RoR2.ItemIndex.None) {
                            // Options are array elements edited through a copy, so the changed
                            // copy is written back into the array.
                            var picked = info.pickerOptions[option];
                            picked.pickup = new RoR2.UniquePickup(RoR2.PickupCatalog.FindPickupIndex(item));
                            info.pickerOptions[option] = picked;
                            rewardReplaced = true;
                            break;
                        }
                    }
                }
            }
            if (!grantingHexes || RoR2.Run.instance == null || groupsByBase.Count == 0) {
                return;
            }
            var def = RoR2.PickupCatalog.GetPickupDef(info.pickup.pickupIndex);
            ItemQualities.ItemQualityGroup baseGroup;
            if (def == null || !groupsByBase.TryGetValue(def.itemIndex, out baseGroup)) {
                return;
            }
            var rng = RoR2.Run.instance.treasureRng;
            // A 15 percent chance: a draw of 0.15 or more keeps the base Hex. The draw comes from
            // the run's treasure RNG, so every Hex drop advances that stream.
            if (rng.nextNormalizedFloat >= 0.15f) {
                return;
            }
            // ItemQualities' own tier roll is called by reflection with the same RNG; if the group
            // has no item for the rolled tier, the base Hex stays.
            var rolled = (ItemQualities.QualityTier)rollQuality.Invoke(null, new object[] { rng });
            var qualityItem = baseGroup.GetItemIndex(rolled);
            if (qualityItem == RoR2.ItemIndex.None) {
                return;
            }
            info.pickup = new RoR2.UniquePickup(RoR2.PickupCatalog.FindPickupIndex(qualityItem));
        }

        /// <summary>
        /// Records grades 0 to 3 for each tier the group actually has and skips tiers that return
        /// None.
        /// </summary>
        private static void AddGrades(ItemQualities.ItemQualityGroup group,
            Dictionary<RoR2.ItemIndex, int> destination) {
            for (var grade = 0; grade < 4; grade++) {
                var item = group.GetItemIndex(ToTier(grade));
                if (item != RoR2.ItemIndex.None) {
                    destination[item] = grade;
                }
            }
        }

        /// <summary>
        /// Snapshot taken before TakeItemServer: the base Hex counts, plus the count of every
        /// quality Hex that was converted to base.
        /// </summary>
        private sealed class HexPaymentState {
            internal RoR2.Inventory Inventory;
            internal readonly Dictionary<RoR2.ItemIndex, int> OriginalBaseCounts =
                new Dictionary<RoR2.ItemIndex, int>();
            internal readonly Dictionary<RoR2.ItemIndex, int> OriginalQualityCounts =
                new Dictionary<RoR2.ItemIndex, int>();
        }

        /// <summary>
        /// Only turns a false result true, and only for the matching cost type with a positive
        /// cost. It adds base Hexes and all their quality variants in the activator's inventory.
        /// For example, a cost of 3 with one base Hex and two rare variants totals 3 and becomes
        /// affordable.
        /// </summary>
        private static void IncludeQualityHexesInLifeCost(RoR2.CostTypeDef __instance, int cost,
            RoR2.Interactor activator, ref bool __result) {
            if (__result || __instance == null || __instance.costTypeIndex != HexLifeCostType ||
                cost <= 0 || !activator) {
                return;
            }
            var body = activator.GetComponent<RoR2.CharacterBody>();
            var inventory = body ? body.inventory : null;
            if (!inventory) {
                return;
            }
            var total = 0;
            foreach (var pair in groupsByBase) {
                total += inventory.GetItemCountPermanent(pair.Key);
                foreach (var group in new[] { pair.Value }) {
                    for (var grade = 0; grade < 4; grade++) {
                        var quality = group.GetItemIndex(ToTier(grade));
                        if (quality != RoR2.ItemIndex.None) total += inventory.GetItemCountEffective(quality);
                    }
                }
            }
            if (total >= cost) __result = true;
        }

        /// <summary>
        /// Turns each quality Hex into the same number of base Hexes before the cauldron takes
        /// items, so the game's own taking sees only base Hexes. The original counts are kept so
        /// the change can be undone. When no inventory can be read, Inventory stays null and
        /// AfterTakeItem does nothing.
        /// </summary>
        private static void BeforeTakeItem(object __instance, out HexPaymentState __state) {
            __state = new HexPaymentState();
            var inventoryField = AccessTools.Field(__instance.GetType(), "targetInventory");
            var inventory = inventoryField?.GetValue(__instance) as RoR2.Inventory;
            if (!inventory) return;
            __state.Inventory = inventory;
            foreach (var pair in groupsByBase) {
                var baseItem = pair.Key;
                __state.OriginalBaseCounts[baseItem] = inventory.GetItemCountPermanent(baseItem);
                foreach (var group in new[] { pair.Value }) {
                    for (var grade = 0; grade < 4; grade++) {
                        var quality = group.GetItemIndex(ToTier(grade));
                        if (quality == RoR2.ItemIndex.None) continue;
                        var count = inventory.GetItemCountEffective(quality);
                        if (count <= 0) continue;
                        __state.OriginalQualityCounts[quality] = count;
                        inventory.RemoveItemPermanent(quality, count);
                        inventory.GiveItemPermanent(baseItem, count);
                    }
                }
            }
        }

        /// <summary>
        /// Works out how many converted Hexes were really spent and gives back the rest as quality
        /// items, removing the matching base Hexes. Spending is charged to the highest grade first.
        /// Example: 2 base, 1 legendary and 2 uncommon become 5 base; if 3 remain, 2 were spent, so
        /// the legendary and one uncommon are charged, one uncommon is returned, one base is
        /// removed and the grade becomes 3.
        /// </summary>
        private static void AfterTakeItem(object __instance, HexPaymentState __state) {
            var inventory = __state == null ? null : __state.Inventory;
            if (!inventory) return;
            var grade = highestConsumedGrade.TryGetValue(__instance, out var knownGrade)
                ? knownGrade : -1;
            foreach (var pair in groupsByBase) {
                var baseItem = pair.Key;
                var originalBase = __state.OriginalBaseCounts.TryGetValue(baseItem, out var known)
                    ? known : 0;
                var currentTotal = inventory.GetItemCountEffective(baseItem);
                var payments = new List<KeyValuePair<RoR2.ItemIndex, int>>();
                var qualityTotal = 0;
                foreach (var group in new[] { pair.Value }) {
                    for (var candidateGrade = 3;
                        candidateGrade >= 0; candidateGrade--) {
                        var quality = group.GetItemIndex(ToTier(candidateGrade));
                        var count = quality != RoR2.ItemIndex.None &&
                            __state.OriginalQualityCounts.TryGetValue(quality, out var knownCount)
                                ? knownCount : 0;
                        if (count > 0) {
                            payments.Add(new KeyValuePair<RoR2.ItemIndex, int>(quality, count));
                            qualityTotal += count;
                        }
                    }
                }
                // Spent equals original base plus converted minus what remains, clamped between 0
                // and the converted total, so the quality Hexes are charged before any base Hex
                // is.
                var extraSpent = Math.Min(Math.Max(0, originalBase + qualityTotal - currentTotal),
                    qualityTotal);
                var returnedTotal = 0;
                foreach (var payment in payments) {
                    var spend = Math.Min(extraSpent, payment.Value);
                    extraSpent -= spend;
                    var returned = payment.Value - spend;
                    if (returned > 0) { inventory.GiveItemPermanent(payment.Key, returned); returnedTotal += returned; }
                    if (spend > 0 && qualityHexGrades.TryGetValue(payment.Key, out var paymentGrade) &&
                        paymentGrade > grade) {
                        grade = paymentGrade;
                    }
                }
                if (returnedTotal > 0) {
                    inventory.RemoveItemPermanent(baseItem, returnedTotal);
                }
            }
            // A grade is stored only when some quality Hex was charged or an earlier grade was
            // already known.
            if (grade >= 0) highestConsumedGrade[__instance] = grade;
        }

        /// <summary>
        /// Reads itemsTaken by reflection. The stored grade applies only once at least five items
        /// were taken; otherwise rewardGrade is -1 and the droplet upgrade is skipped. For example,
        /// five items with stored grade 2 turns the first eligible reward option Epic.
        /// </summary>
        private static void BeforeCreatePotential(object __instance) {
            var itemsTaken = (int)AccessTools.Field(__instance.GetType(), "itemsTaken").GetValue(__instance);
            rewardGrade = itemsTaken >= 5 && highestConsumedGrade.TryGetValue(__instance, out var grade)
                ? grade : -1;
            rewardReplaced = false;
        }

        /// <summary>
        /// Resets both values even when CreatePotentialServer throws, so later droplets on this
        /// thread are not upgraded.
        /// </summary>
        private static Exception AfterCreatePotential(Exception __exception) {
            rewardGrade = -1; rewardReplaced = false; return __exception;
        }

        /// <summary>
        /// Grade 3 and any value outside 0 to 2 map to Legendary.
        /// </summary>
        private static ItemQualities.QualityTier ToTier(int grade) {
            switch (grade) {
            case 2: return ItemQualities.QualityTier.Epic;
            case 1: return ItemQualities.QualityTier.Rare;
            case 0: return ItemQualities.QualityTier.Uncommon;
            default: return ItemQualities.QualityTier.Legendary;
            }
        }
    }
}
