/*
 * Places three reusable roulette chests (Boss, Void and Hallowed) in bazaar scenes, charges each
 * player items of the chest's family, and puts the spun reward straight into the payer's
 * inventory. On the server, a bazaar scene load advances the visit serial and spawns the chests;
 * the custom cost types check and take payment; InteractionPrefix limits each player to one use
 * per visit; the GenerateEntriesServer and GeneratePickup patches fill the wheel from the family's
 * pool; EjectPrefix delivers the result; and the Opened patch returns the chest to Idle. Purchase
 * counts in runPurchases drive rising prices and are stored with the run save. Clients receive
 * cost and roll messages so prompts, holograms and the spinning display match the server. The same
 * code also removes duplicate or dead shopkeepers and old donation objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using ProperSave;
using ItemQualities;
using Object = UnityEngine.Object;
using Run = RoR2.Run;

namespace GalvoRix.BazaarGambler
{
    internal static partial class GamblerRuntime
    {
        /// <summary>
        /// Address of the base-game roulette chest that BuildPrefabs loads and clones into the
        /// three family variants.
        /// </summary>
        private const string PrefabKey = "RoR2/Base/CasinoChest/CasinoChest.prefab";
        /// <summary>
        /// Key under which GatherSaveData stores, and OnLoadingEnded reads, the progression data in
        /// the run save.
        /// </summary>
        private const string SaveDataKey = "GalvoRix.BazaarGambler.Progression.v1";

        /// <summary>
        /// Only the per-player purchase counts are saved. Visit uses, active users and roll data
        /// start empty after a load.
        /// </summary>
        public sealed class GamblerSaveData { public Dictionary<string, int> Purchases { get; set; } = new Dictionary<string, int>(); }

        private static BazaarGamblerPlugin plugin;
        private static ManualLogSource log;
        /// <summary>
        /// Fallback map from a controller's instance ID to its family, filled at spawn.
        /// TryGetFamily uses it only when the chest has no GamblerMarker.
        /// </summary>
        private static readonly Dictionary<int, GamblerFamily> families = new Dictionary<int, GamblerFamily>();
        /// <summary>
        /// Chest instance ID to the master who paid. PayGamblerCost sets the entry and EjectPrefix
        /// consumes it, so the reward goes to the payer and others are locked out while the wheel
        /// spins.
        /// </summary>
        private static readonly Dictionary<int, CharacterMaster> activeUsers = new Dictionary<int, CharacterMaster>();
        /// <summary>
        /// Purchase count per "family:progressionKey". NextCost turns it into a price, and it is
        /// the only state saved with the run.
        /// </summary>
        private static readonly Dictionary<string, int> runPurchases = new Dictionary<string, int>();
        /// <summary>
        /// Keys of the form "visitSerial:family:visitUserKey". Because the serial changes on every
        /// bazaar load, earlier entries stop matching and each player gets one use per family per
        /// visit.
        /// </summary>
        private static readonly HashSet<string> visitUses = new HashSet<string>();
        /// <summary>
        /// Per-inventory cache of eligible payment counts, indexed by family. OnInventoryChanged
        /// drops an entry whenever that inventory changes.
        /// </summary>
        private static readonly Dictionary<Inventory, int[]> eligiblePaymentCounts = new Dictionary<Inventory, int[]>();
        /// <summary>
        /// Holds the controller whose entries are being generated. GeneratePickupPrefix only
        /// overrides drops while this controller, its pool and the quality slots are set.
        /// </summary>
        private static RouletteChestController generatingController;
        private static List<PickupIndex> generatingPool;
        private static readonly HashSet<int> generatingQualitySlots = new HashSet<int>();
        /// <summary>
        /// Counts GeneratePickup calls during one generation pass. Each call gets the next index,
        /// which is checked against generatingQualitySlots.
        /// </summary>
        private static int generatingEntryIndex;
        private static readonly GameObject[] prefabs = new GameObject[3];
        private static readonly CostTypeDef[] costTypes = new CostTypeDef[3];
        /// <summary>
        /// Incremented on the server at every bazaar scene load. It is the first part of every
        /// visit-use key.
        /// </summary>
        private static int visitSerial;
        /// <summary>
        /// Client-side copies of the next price and the used flag per family, filled by
        /// ReceiveCostSync. Prompts and holograms use them when this peer is not the server.
        /// </summary>
        private static readonly int[] localNextCosts = new int[3];
        private static readonly bool[] localVisitUses = new bool[3];

        /// <summary>
        /// Re-enables every given collider on all peers. Only the server then reopens the purchase,
        /// reapplies the family cost type and makes the chest pingable again.
        /// </summary>
        internal static void MaintainSharedInteraction(GamblerMarker marker, List<Collider> colliders)
        {
            if (!marker) return;

            foreach (Collider collider in colliders)
            {
                if (!collider) continue;
                // Both the collider's game object and the component are turned on, so a collider
                // disabled either way becomes usable again.
                collider.gameObject.SetActive(true);
                collider.enabled = true;
            }

            if (!NetworkServer.active) return;

            PurchaseInteraction interaction = marker.GetComponent<PurchaseInteraction>();
            if (interaction)
            {
                interaction.available = true;
                interaction.Networkavailable = true;
                // The cost type is indexed by family number, matching the slot order AddCostTypes
                // uses (Boss 0, Void 1, Hallowed 2).
                interaction.costType = costTypes[(int)marker.Family].costTypeIndex;
            }

            NetworkIdentity identity = marker.GetComponent<NetworkIdentity>();
            if (identity) identity.isPingable = true;
        }

        /// <summary>
        /// Hooks every event and patch the feature needs. Uninstall must remove the same event
        /// handlers. The local prices start at StartingCost, with a floor of 1.
        /// </summary>
        internal static void Install(BazaarGamblerPlugin owner, Harmony harmony, ManualLogSource logger)
        {
            plugin = owner; log = logger;
            for (int index = 0; index < localNextCosts.Length; index++) localNextCosts[index] = Math.Max(1, BazaarGamblerPlugin.StartingCost.Value);
            // Both message types are registered here, before any scene can send them.
            NetworkingAPI.RegisterMessageType<GamblerCostSyncMessage>();
            NetworkingAPI.RegisterMessageType<GamblerRollSyncMessage>();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Run.onRunDestroyGlobal += OnRunDestroyed;
            SaveFile.OnGatherSaveData += GatherSaveData;
            Loading.OnLoadingEnded += OnLoadingEnded;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
            CharacterBody.onBodyStartGlobal += OnBodyStarted;
            Inventory.onInventoryChangedGlobal += OnInventoryChanged;
            // The prefabs are built once the game finishes loading. SpawnAfterSceneReady also
            // builds them on demand if this has not happened yet.
            RoR2Application.onLoad += BuildPrefabs;
            CostTypeCatalog.modHelper.getAdditionalEntries += AddCostTypes;

            // These patches target private members by name, and each prefix or postfix below is
            // written against that member's parameters.
            harmony.Patch(AccessTools.Method(typeof(RouletteChestController), "GenerateEntriesServer"),
                prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(GenerateEntriesPrefix)),
                postfix: new HarmonyMethod(typeof(GamblerRuntime), nameof(GenerateEntriesPostfix)));
            // Only the GeneratePickup overload that takes a Xoroshiro128Plus is patched, so the
            // rng passed to the prefix is the same one the original would use.
            harmony.Patch(AccessTools.Method(typeof(PickupDropTable), nameof(PickupDropTable.GeneratePickup), new[] { typeof(Xoroshiro128Plus) }),
                prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(GeneratePickupPrefix)));
            harmony.Patch(AccessTools.Method(typeof(RouletteChestController), "FixedUpdate"),
                postfix: new HarmonyMethod(typeof(GamblerRuntime), nameof(RouletteFixedUpdatePostfix)));
            // Both HandleInteractionServer overloads get the same gate: the paid overload forwards
            // its activator to InteractionPrefix.
            harmony.Patch(AccessTools.Method(typeof(RouletteChestController), "HandleInteractionServer", new[] { typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(InteractionPrefix)));
            harmony.Patch(AccessTools.Method(typeof(RouletteChestController), "HandleInteractionServer",
                new[] { typeof(CostTypeDef.PayCostContext), typeof(CostTypeDef.PayCostResults) }),
                prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(PaidInteractionPrefix)));
            harmony.Patch(AccessTools.Method(typeof(RouletteChestController), nameof(RouletteChestController.EjectPickupServer)),
                prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(EjectPrefix)));
            harmony.Patch(AccessTools.Method(AccessTools.TypeByName("RoR2.RouletteChestController+Opened"), "OnEnter"),
                postfix: new HarmonyMethod(typeof(GamblerRuntime), nameof(OpenedPostfix)));

            // The prompt and hologram patches are applied only when those methods are found.
            // Without them, chests still work but show the stock text and cost.
            MethodInfo contextString = AccessTools.Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.GetContextString), new[] { typeof(Interactor) });
            if (contextString != null) harmony.Patch(contextString, prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(ContextStringPrefix)));
            MethodInfo hologramUpdate = AccessTools.Method(typeof(PurchaseInteraction), "UpdateHologramContent", new[] { typeof(GameObject), typeof(Transform) });
            if (hologramUpdate != null) harmony.Patch(hologramUpdate, postfix: new HarmonyMethod(typeof(GamblerRuntime), nameof(HologramPostfix)));

            // When a certain optional type from another assembly is loaded, its SceneLoaded method
            // gets a prefix that returns false, so the original body never runs.
            Type voidDonation = AccessTools.TypeByName("ZalvalorDonations.VoidDonation");
            MethodInfo oldSceneLoaded = voidDonation == null ? null : AccessTools.Method(voidDonation, "SceneLoaded");
            if (oldSceneLoaded != null)
                harmony.Patch(oldSceneLoaded, prefix: new HarmonyMethod(typeof(GamblerRuntime), nameof(BlockLegacyVoidSpawn)));
        }

        /// <summary>
        /// Removes the same handlers Install added and empties the shared dictionaries. Harmony
        /// patches are left in place here.
        /// </summary>
        internal static void Uninstall()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Run.onRunDestroyGlobal -= OnRunDestroyed;
            SaveFile.OnGatherSaveData -= GatherSaveData;
            Loading.OnLoadingEnded -= OnLoadingEnded;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeath;
            CharacterBody.onBodyStartGlobal -= OnBodyStarted;
            Inventory.onInventoryChangedGlobal -= OnInventoryChanged;
            RoR2Application.onLoad -= BuildPrefabs;
            CostTypeCatalog.modHelper.getAdditionalEntries -= AddCostTypes;
            families.Clear(); activeUsers.Clear(); runPurchases.Clear(); visitUses.Clear(); eligiblePaymentCounts.Clear(); clientRolls.Clear(); Array.Clear(clientFamilyRolls, 0, clientFamilyRolls.Length);
        }

        /// <summary>
        /// Ends all per-run state: progression, visit uses, cached counts and roll sequences.
        /// Client-side prices go back to StartingCost.
        /// </summary>
        private static void OnRunDestroyed(Run run)
        {
            runPurchases.Clear(); visitUses.Clear(); activeUsers.Clear(); eligiblePaymentCounts.Clear(); clientRolls.Clear(); Array.Clear(clientFamilyRolls, 0, clientFamilyRolls.Length);
            for (int index = 0; index < localNextCosts.Length; index++) { localNextCosts[index] = Math.Max(1, BazaarGamblerPlugin.StartingCost.Value); localVisitUses[index] = false; }
        }

        /// <summary>
        /// Runs only on the server. It stores a copy of runPurchases, so purchases made after
        /// saving do not change the object already handed to the save.
        /// </summary>
        private static void GatherSaveData(Dictionary<string, object> data)
        {
            if (!NetworkServer.active || data == null) return;
            data[SaveDataKey] = new GamblerSaveData { Purchases = new Dictionary<string, int>(runPurchases) };
            log.LogInfo("Saved Gambler progression entries=" + runPurchases.Count + ".");
        }

        /// <summary>
        /// Replaces runPurchases with the saved counts, skipping empty keys and negative values. It
        /// then re-sends prices one second later so clients match the restored counts.
        /// </summary>
        private static void OnLoadingEnded(SaveFile save)
        {
            if (!NetworkServer.active || save == null) return;
            GamblerSaveData data = save.TryGetModdedData<GamblerSaveData>(SaveDataKey);
            runPurchases.Clear();
            if (data?.Purchases != null)
                foreach (KeyValuePair<string, int> purchase in data.Purchases)
                    if (!string.IsNullOrEmpty(purchase.Key) && purchase.Value >= 0) runPurchases[purchase.Key] = purchase.Value;
            log.LogInfo("Restored Gambler progression entries=" + runPurchases.Count + ".");
            if (plugin) plugin.StartCoroutine(SyncAllPlayerCostsAfterLoad());
        }

        private static IEnumerator SyncAllPlayerCostsAfterLoad() { yield return new WaitForSeconds(1f); if (NetworkServer.active) SyncAllPlayerCosts(); }

        private static void SyncAllPlayerCosts()
        {
            // Each connected user gets three messages, one per family, carrying the next price and
            // whether that user already used that family on this visit.
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.master || user.connectionToClient == null) continue;
                for (int family = 0; family < 3; family++)
                {
                    GamblerFamily gamblerFamily = (GamblerFamily)family;
                    // The visit key uses the current serial and the connection-based user key,
                    // matching the keys PayGamblerCost adds.
                    bool used = visitUses.Contains(visitSerial + ":" + gamblerFamily + ":" + VisitUserKey(user.master));
                    new GamblerCostSyncMessage(gamblerFamily, NextCost(gamblerFamily, user.master), used).Send(user.connectionToClient);
                }
            }
        }

        /// <summary>
        /// Client handler for the cost message. Out-of-range family numbers are ignored, and prices
        /// are kept at 1 or more.
        /// </summary>
        internal static void ReceiveCostSync(int family, int nextCost, bool usedThisVisit)
        {
            if (family < 0 || family >= localNextCosts.Length) return;
            localNextCosts[family] = Math.Max(1, nextCost);
            localVisitUses[family] = usedThisVisit;
        }

        /// <summary>
        /// Pickups and EndTimes are parallel arrays. Entry i is shown until run time EndTimes[i] is
        /// reached.
        /// </summary>
        private sealed class ClientRollSequence { internal int[] Pickups; internal float[] EndTimes; }
        private static readonly Dictionary<uint, ClientRollSequence> clientRolls = new Dictionary<uint, ClientRollSequence>();
        private static readonly ClientRollSequence[] clientFamilyRolls = new ClientRollSequence[3];

        /// <summary>
        /// Rejects missing, empty or mismatched arrays. The latest sequence per family is always
        /// kept as a fallback, and it is also stored by network ID when the ID is non-zero, so
        /// RouletteFixedUpdatePostfix can prefer the exact chest.
        /// </summary>
        internal static void ReceiveRollSync(uint netId, int family, int[] pickups, float[] endTimes)
        {
            if (family < 0 || family >= clientFamilyRolls.Length || pickups == null || endTimes == null || pickups.Length == 0 || pickups.Length != endTimes.Length) return;
            ClientRollSequence sequence = new ClientRollSequence { Pickups = pickups, EndTimes = endTimes };
            clientFamilyRolls[family] = sequence;
            if (netId != 0) clientRolls[netId] = sequence;
        }

        private static void OnInventoryChanged(Inventory inventory)
        {
            if (inventory) eligiblePaymentCounts.Remove(inventory);
        }

        /// <summary>
        /// Counts items that could pay for a family. When the cache is empty, one pass over the
        /// item catalog fills all three families at once. For example, 2 Boss scrap plus 1
        /// removable Boss-tier item gives a Boss count of 3.
        /// </summary>
        private static int EligiblePaymentCount(Inventory inventory, GamblerFamily family)
        {
            if (!inventory) return 0;
            if (!eligiblePaymentCounts.TryGetValue(inventory, out int[] counts))
            {
                counts = new int[3];
                foreach (ItemDef item in ItemCatalog.allItemDefs)
                {
                    if (!item) continue;
                    int owned = inventory.GetItemCountPermanent(item.itemIndex);
                    if (owned <= 0) continue;
                    for (int candidateFamily = 0; candidateFamily < counts.Length; candidateFamily++)
                    {
                        GamblerFamily candidate = (GamblerFamily)candidateFamily;
                        // Family scrap counts even when it cannot be removed. Other family items
                        // count only if they can be removed, matching what SelectPayment will
                        // take.
                        if (IsFamilyScrap(item, candidate) || (item.canRemove && MatchesFamily(item, candidate))) counts[candidateFamily] += owned;
                    }
                }
                eligiblePaymentCounts[inventory] = counts;
            }
            return counts[(int)family];
        }

        /// <summary>
        /// Starts the fade-out for a shopkeeper killed in a bazaar scene. A body qualifies when its
        /// object name contains "Shopkeeper" or its name token contains "NEWT", ignoring case.
        /// </summary>
        private static void OnCharacterDeath(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimBody) return;
            CharacterBody body = report.victimBody;
            Scene scene = body.gameObject.scene;
            if (!scene.IsValid() || scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return;
            string name = body.name ?? string.Empty;
            string token = body.baseNameToken ?? string.Empty;
            if (name.IndexOf("Shopkeeper", StringComparison.OrdinalIgnoreCase) < 0
                && token.IndexOf("NEWT", StringComparison.OrdinalIgnoreCase) < 0) return;
            plugin.StartCoroutine(FadeDeadShopkeeper(body));
        }

        /// <summary>
        /// Each time a shopkeeper body starts on the server, a cleanup runs after a short delay so
        /// any earlier shopkeepers can be dropped.
        /// </summary>
        private static void OnBodyStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !IsBazaarShopkeeper(body)) return;
            plugin.StartCoroutine(CleanupReplacedShopkeepers(body));
        }

        /// <summary>
        /// Same scene and name test as OnCharacterDeath, in reusable form. Null bodies and
        /// non-bazaar scenes give false.
        /// </summary>
        private static bool IsBazaarShopkeeper(CharacterBody body)
        {
            if (!body) return false;
            Scene scene = body.gameObject.scene;
            if (!scene.IsValid() || scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return false;
            string name = body.name ?? string.Empty;
            string token = body.baseNameToken ?? string.Empty;
            return name.IndexOf("Shopkeeper", StringComparison.OrdinalIgnoreCase) >= 0
                || token.IndexOf("NEWT", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IEnumerator CleanupReplacedShopkeepers(CharacterBody newest)
        {
            // Waits 0.75 s so the new body has finished starting before all shopkeepers are
            // compared.
            yield return new WaitForSeconds(0.75f);
            RemoveSupersededShopkeepers();
        }

        /// <summary>
        /// Keeps one shopkeeper and destroys the rest across the network. Living bodies come first,
        /// then the highest full combined health. For example, a dead body with 2000 health loses
        /// to a living one with 500.
        /// </summary>
        private static void RemoveSupersededShopkeepers()
        {
            if (!NetworkServer.active) return;
            CharacterBody[] candidates = UnityEngine.Object
                .FindObjectsOfType<CharacterBody>()
                .Where(IsBazaarShopkeeper)
                .ToArray();
            if (candidates.Length <= 1) return;

            CharacterBody keeper = candidates
                .OrderByDescending(body => body.healthComponent && body.healthComponent.alive)
                .ThenByDescending(body => body.healthComponent ? body.healthComponent.fullCombinedHealth : 0f)
                .FirstOrDefault();
            foreach (CharacterBody body in candidates)
            {
                if (!body || body == keeper) continue;
                // Colliders are switched off before the network destroy, so nothing can hit or use
                // the body in the meantime.
                foreach (Collider collider in body.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                NetworkServer.Destroy(body.gameObject);
                log.LogInfo("NEWT_DUPLICATE_REMOVED: removed superseded Bazaar Newt body.");
            }
        }

        /// <summary>
        /// Turns off hurtbox and other colliders, then fades the renderers over 1.5 s. The body is
        /// destroyed only if it is dead or forceRemove is set.
        /// </summary>
        private static IEnumerator FadeDeadShopkeeper(CharacterBody body, bool forceRemove = false)
        {
            if (!body) yield break;

            foreach (HurtBox hurtBox in body.GetComponentsInChildren<HurtBox>(true))
            {
                Collider hurtCollider = hurtBox.GetComponent<Collider>();
                if (hurtCollider) hurtCollider.enabled = false;
            }
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true)) collider.enabled = false;

            Renderer[] renderers = body.GetComponentsInChildren<Renderer>(true);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Stops early if the body is destroyed during the fade. The loop advances one frame
            // per yield.
            for (float elapsed = 0f; body && elapsed < 1.5f; elapsed += Time.deltaTime)
            {
                // SmoothStep eases the fade. At 0.75 s, t is 0.5, the step is 0.5 and opacity is
                // 0.5; at 1.5 s, opacity reaches 0.
                float opacity = 1f - Mathf.SmoothStep(0f, 1f, elapsed / 1.5f);
                foreach (Renderer renderer in renderers)
                {
                    if (!renderer) continue;
                    // Reading the existing property block first keeps any other per-renderer
                    // overrides while "_Fade" is changed.
                    renderer.GetPropertyBlock(block);
                    block.SetFloat("_Fade", opacity);
                    renderer.SetPropertyBlock(block);
                }
                yield return null;
            }
            if (body && (forceRemove || !body.healthComponent || !body.healthComponent.alive))
            {
                NetworkServer.Destroy(body.gameObject);
                log.LogInfo("NEWT_TANK_CORPSE_CLEANED: faded and removed superseded Bazaar Newt body.");
            }
        }

        /// <summary>
        /// Acts only for scene names containing "bazaar". Every peer clears cached rolls and visit
        /// flags; the server also starts a new visit and schedules spawning and price syncing.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode _)
        {
            if (scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return;
            clientRolls.Clear(); Array.Clear(clientFamilyRolls, 0, clientFamilyRolls.Length);
            for (int index = 0; index < localVisitUses.Length; index++) localVisitUses[index] = false;
            // Incrementing visitSerial on the server makes all earlier visit-use keys stale.
            // Prices sync at 1.25 s, after the spawn that starts at 1 s.
            if (NetworkServer.active) { visitSerial++; plugin.StartCoroutine(SpawnAfterSceneReady()); plugin.StartCoroutine(SyncCostsAfterSceneReady()); }
        }
        private static IEnumerator SyncCostsAfterSceneReady() { yield return new WaitForSeconds(1.25f); if (NetworkServer.active) SyncAllPlayerCosts(); }

        /// <summary>
        /// Runs on the server one second after the bazaar loads. It clears old donation objects,
        /// makes sure the prefabs exist, places the three chests in a row at the configured anchor,
        /// and spawns them on the network.
        /// </summary>
        private static IEnumerator SpawnAfterSceneReady()
        {
            yield return new WaitForSeconds(1f);
            if (!NetworkServer.active) yield break;
            RemoveLegacyInteractables();
            if (!prefabs[0]) BuildPrefabs();
            if (!prefabs[0]) { log.LogError("Could not prepare native Adaptive Chest variants: " + PrefabKey); yield break; }
            Vector3 anchor = new Vector3(BazaarGamblerPlugin.AnchorX.Value, BazaarGamblerPlugin.AnchorY.Value, BazaarGamblerPlugin.AnchorZ.Value);
            Quaternion rotation = Quaternion.Euler(0f, BazaarGamblerPlugin.Yaw.Value, 0f);
            Vector3 rowDirection = Quaternion.Euler(0f, BazaarGamblerPlugin.RowYaw.Value, 0f) * Vector3.right;
            Vector3 inward = Vector3.forward;
            // Counts distinct client connections that have a master. With none, nothing spawns.
            int connectedPlayers = NetworkUser.readOnlyInstancesList
                .Where(user => user && user.master && user.connectionToClient != null)
                .Select(user => user.connectionToClient.connectionId).Distinct().Count();
            if (connectedPlayers == 0) { log.LogError("No connected player masters were available for Gambler spawning."); yield break; }

            Vector3[] positions = new Vector3[3];
            for (int index = 0; index < 3; index++)
            {
                // Chest i sits at anchor + rowDirection × Spacing × i, pushed forward by
                // WallClearance.
                Vector3 candidate = anchor + rowDirection * (BazaarGamblerPlugin.Spacing.Value * index) + inward * BazaarGamblerPlugin.WallClearance.Value;
                // Casts down from 8 units above each spot, up to 30 units against world geometry.
                // When nothing is hit, the anchor height is used.
                positions[index] = Physics.Raycast(candidate + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask)
                    ? new Vector3(candidate.x, hit.point.y, candidate.z)
                    : new Vector3(candidate.x, anchor.y, candidate.z);
            }
            // All three chests are raised to the highest of the three ground heights. For example,
            // heights 1.2, 1.5 and 1.0 put every chest at 1.5.
            float level = positions.Max(position => position.y);
            for (int index = 0; index < 3; index++)
            {
                positions[index].y = level;
                GamblerFamily family = (GamblerFamily)index;
                GameObject chest = Object.Instantiate(prefabs[index], positions[index], rotation);
                chest.name = "VPP_" + family + "Gambler";
                GamblerMarker marker = chest.GetComponent<GamblerMarker>();
                // An empty OwnerKey marks the chest as shared. InteractionPrefix and
                // PayGamblerCost only restrict use when the key is non-empty.
                if (marker) { marker.Family = family; marker.OwnerKey = string.Empty; }
                RouletteChestController controller = chest.GetComponent<RouletteChestController>();
                PurchaseInteraction interaction = chest.GetComponent<PurchaseInteraction>();
                NetworkIdentity identity = chest.GetComponent<NetworkIdentity>();
                // A clone missing the controller, purchase interaction or network identity is
                // destroyed and skipped.
                if (!controller || !interaction || !identity) { Object.Destroy(chest); continue; }
                families[controller.GetInstanceID()] = family;
                interaction.costType = CostTypeIndex.None;
                // The last assignment sets the family's custom cost type, and the price starts at
                // StartingCost (at least 1).
                interaction.costType = costTypes[index].costTypeIndex;
                interaction.cost = Math.Max(1, BazaarGamblerPlugin.StartingCost.Value);
                interaction.displayNameToken = "VPP_GAMBLER_" + family.ToString().ToUpperInvariant() + "_NAME";
                NetworkServer.Spawn(chest);
                log.LogInfo("Shared Gambler spawn family=" + family + " netId=" + identity.netId + " position=" + chest.transform.position);
            }
            log.LogInfo("Spawned one shared three-Gambler row with separate progression for " + connectedPlayers + " connected players on Bazaar visit " + visitSerial + ".");
        }

        /// <summary>
        /// Before the wheel builds its entries, this prepares the family pool and picks which entry
        /// indexes must be quality items. GeneratePickupPrefix reads that state. With an empty
        /// pool, nothing is prepared and generation runs unchanged.
        /// </summary>
        private static void GenerateEntriesPrefix(RouletteChestController __instance)
        {
            if (!TryGetFamily(__instance, out GamblerFamily family)) return;
            generatingPool = BuildPool(family); if (generatingPool.Count == 0) { log.LogWarning(family + " Gambler has no eligible rewards."); generatingPool = null; return; }
            generatingController = __instance;
            // The number of guaranteed quality entries is clamped between 0 and the wheel's
            // maxEntries.
            int guaranteed = Math.Min(Math.Max(0, BazaarGamblerPlugin.MaxQualityEntries.Value), __instance.maxEntries);
            generatingQualitySlots.Clear(); generatingEntryIndex = 0;
            // Quality slots are taken from index 5 onward (or the last index on short wheels). The
            // window is then split evenly into one band per guaranteed slot.
            int firstQualitySlot = Math.Min(5, Math.Max(0, __instance.maxEntries - 1));
            int qualityWindow = Math.Max(0, __instance.maxEntries - firstQualitySlot);
            int guaranteedSlots = Math.Min(guaranteed, qualityWindow);
            for (int slot = 0; slot < guaranteedSlots; slot++)
            {
                // Worked example: maxEntries 10 and 2 guaranteed slots give first 5 and window 5.
                // Slot 0 picks from 5–6 and slot 1 from 7–9, since the upper bound of RangeInt is
                // excluded.
                int minimum = firstQualitySlot + slot * qualityWindow / guaranteedSlots;
                int maximum = firstQualitySlot + (slot + 1) * qualityWindow / guaranteedSlots;
                // Using at least minimum + 1 as the upper bound keeps the range non-empty when a
                // band has width 0. Picks that land on the same index merge in the HashSet.
                generatingQualitySlots.Add(RoR2.Run.instance.treasureRng.RangeInt(minimum, Math.Max(minimum + 1, maximum)));
            }
        }

        /// <summary>
        /// After the wheel of the chest being generated has its entries, sends that roll (network id,
        /// family, each entry's pickup value and end time) to every client, then clears the
        /// generation state so later drop-table calls run unchanged.
        /// </summary>
        private static void GenerateEntriesPostfix(RouletteChestController __instance)
        {
            if (generatingController != __instance) return;
            try
            {
                if (TryGetFamily(__instance, out GamblerFamily family) && entriesField.GetValue(__instance) is Array entries && entries.Length > 0)
                {
                    int[] pickups = new int[entries.Length];
                    float[] endTimes = new float[entries.Length];
                    for (int index = 0; index < entries.Length; index++)
                    {
                        object entry = entries.GetValue(index);
                        pickups[index] = ((UniquePickup)AccessTools.Field(entry.GetType(), "pickup").GetValue(entry)).pickupIndex.value;
                        endTimes[index] = ((Run.FixedTimeStamp)AccessTools.Field(entry.GetType(), "endTime").GetValue(entry)).t;
                    }
                    NetworkIdentity identity = __instance.GetComponent<NetworkIdentity>();
                    plugin.StartCoroutine(SendRollSequenceRepeated(identity ? identity.netId.Value : 0, family, pickups, endTimes));
                }
            }
            finally
            {
                generatingController = null; generatingPool = null; generatingQualitySlots.Clear(); generatingEntryIndex = 0;
            }
        }

        /// <summary>
        /// Sends the roll to each client connection once. Users sharing a connection are grouped by
        /// connection ID, so that connection gets a single message.
        /// </summary>
        private static void SendRollSequenceToEveryClient(uint netId, GamblerFamily family, int[] pickups, float[] endTimes)
        {
            foreach (NetworkConnection connection in NetworkUser.readOnlyInstancesList
                .Where(user => user && user.connectionToClient != null)
                .Select(user => user.connectionToClient)
                .GroupBy(c => c.connectionId)
                .Select(group => group.First()))
                new GamblerRollSyncMessage(netId, family, pickups, endTimes).Send(connection);
        }

        /// <summary>
        /// Sends the same sequence three times: immediately, after 0.2 s and after a further 0.55
        /// s, all in real time. The later sends stop if the server has shut down.
        /// </summary>
        private static IEnumerator SendRollSequenceRepeated(uint netId, GamblerFamily family, int[] pickups, float[] endTimes)
        {
            SendRollSequenceToEveryClient(netId, family, pickups, endTimes);
            yield return new WaitForSecondsRealtime(0.20f);
            if (NetworkServer.active) SendRollSequenceToEveryClient(netId, family, pickups, endTimes);
            yield return new WaitForSecondsRealtime(0.55f);
            if (NetworkServer.active) SendRollSequenceToEveryClient(netId, family, pickups, endTimes);
        }

        /// <summary>
        /// Replaces drops only for the controller being generated, and only when its own drop table
        /// is asking. Every other drop table call runs the original.
        /// </summary>
        private static bool GeneratePickupPrefix(PickupDropTable __instance, Xoroshiro128Plus rng, ref UniquePickup __result)
        {
            if (!generatingController || generatingPool == null || generatingPool.Count == 0 || __instance != generatingController.dropTable) return true;
            // The post-increment means the first call checks index 0, the next index 1, and so on.
            bool requires = generatingQualitySlots.Contains(generatingEntryIndex++);
            // Quality slots both allow and require a quality item. Other slots pass false for
            // both, so WeightedChoice prefers plain items for them.
            PickupIndex selected = WeightedChoice(generatingPool, rng, requires, requires);
            __result = new UniquePickup(selected);
            return false;
        }
        /// <summary>
        /// While a family wheel is spinning, this keeps the displayed pickup in line with the
        /// server's roll. A synced sequence is used when one exists; otherwise the controller's own
        /// time-based choice is used.
        /// </summary>
        private static void RouletteFixedUpdatePostfix(RouletteChestController __instance)
        {
            if (!__instance || !__instance.pickupDisplay || !TryGetFamily(__instance, out GamblerFamily family)) return;
            // isCycling is read by reflection. When it is false, the display is left alone.
            object cyclingBoxed = AccessTools.Property(typeof(RouletteChestController), "isCycling").GetValue(__instance, null);
            if (!(bool)cyclingBoxed) return;
            try
            {
                UniquePickup selected;
                NetworkIdentity identity = __instance.GetComponent<NetworkIdentity>();
                uint identityKey = identity ? identity.netId.Value : 0;
                // A sequence stored for this chest's network ID wins. Otherwise the latest
                // sequence for the family is used.
                if (!clientRolls.TryGetValue(identityKey, out ClientRollSequence sequence))
                    sequence = clientFamilyRolls[(int)family];
                if (sequence != null)
                {
                    float now = Run.FixedTimeStamp.now.t;
                    // The shown entry is the first whose end time is still ahead. For example,
                    // with end times 1.0, 1.5 and 2.2, time 1.7 shows entry 2, and any time past
                    // 2.2 also shows the last entry.
                    int selectedIndex = sequence.EndTimes.Length - 1;
                    for (int index = 0; index < sequence.EndTimes.Length; index++)
                        if (now < sequence.EndTimes[index]) { selectedIndex = index; break; }
                    selected = new UniquePickup(new PickupIndex(sequence.Pickups[selectedIndex]));
                }
                else
                {
                    selected = (UniquePickup)getPickupForTime.Invoke(__instance, new object[] { Run.FixedTimeStamp.now });
                }
                // The pickup is set only when it is valid and differs from what is shown, so the
                // display is not reset every physics tick.
                if (selected.pickupIndex != PickupIndex.none && __instance.pickupDisplay.GetPickupIndex() != selected.pickupIndex)
                    __instance.pickupDisplay.SetPickup(ref selected);
            }
            catch (Exception exception)
            {
                log.LogWarning("Gambler client display repair failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Replaces the interaction prompt for family chests. It shows either a used-this-visit
        /// notice or the next price. The server reads its own records; clients read the synced
        /// local values.
        /// </summary>
        private static bool ContextStringPrefix(PurchaseInteraction __instance, Interactor __0, ref string __result)
        {
            RouletteChestController controller = __instance ? __instance.GetComponent<RouletteChestController>() : null;
            if (!controller || !TryGetFamily(controller, out GamblerFamily family)) return true;
            CharacterBody activatorBody = __0 ? __0.GetComponent<CharacterBody>() : null;
            CharacterMaster activator = activatorBody ? activatorBody.master : null;
            if (!activator) return true;
            // On clients, only the local player's synced flag and price exist, so the interactor
            // found above is used only by the server branch.
            bool used = NetworkServer.active ? visitUses.Contains(visitSerial + ":" + family + ":" + VisitUserKey(activator)) : localVisitUses[(int)family];
            int nextCost = NetworkServer.active ? NextCost(family, activator) : localNextCosts[(int)family];
            __result = used ? family + " Gambler — already used this visit" : family + " Gambler — " + nextCost + " eligible items";
            return false;
        }

        /// <summary>
        /// Sets the hologram to the viewer's price and the family cost type. The server computes
        /// the price when the viewer has a master; otherwise the synced local price is shown. The
        /// value is always at least 1.
        /// </summary>
        private static void HologramPostfix(PurchaseInteraction __instance, GameObject hologramContentObject, Transform viewer)
        {
            RouletteChestController controller = __instance ? __instance.GetComponent<RouletteChestController>() : null;
            CostHologramContent content = hologramContentObject ? hologramContentObject.GetComponent<CostHologramContent>() : null;
            if (!controller || !content || !TryGetFamily(controller, out GamblerFamily family)) return;
            CharacterBody viewerBody = viewer ? viewer.GetComponentInParent<CharacterBody>() : null;
            CharacterMaster master = viewerBody ? viewerBody.master : null;
            int cost = NetworkServer.active && master ? NextCost(family, master) : localNextCosts[(int)family];
            content.displayValue = Math.Max(1, cost);
            content.costType = costTypes[(int)family].costTypeIndex;
        }
        /// <summary>
        /// Server gate in front of the chest's interaction handler. Returning false blocks the use.
        /// Blocked cases: no activator inventory, a non-owner of an owned chest, anyone but the
        /// payer during a spin or while a reward is pending, and a player who already used this
        /// family this visit.
        /// </summary>
        private static bool InteractionPrefix(RouletteChestController __instance, Interactor __0)
        {
            if (!TryGetFamily(__instance, out GamblerFamily family)) return true;
            Interactor interactor = __0;
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            CharacterMaster activator = body ? body.master : null;
            if (!activator || !activator.inventory) return false;
            GamblerMarker placement = __instance.GetComponent<GamblerMarker>();
            if (placement && !string.IsNullOrEmpty(placement.OwnerKey) && placement.OwnerKey != VisitUserKey(activator)) return false;

            int chest = __instance.GetInstanceID();
            // During a spin, only the master recorded in activeUsers may interact.
            bool cycling = (bool)AccessTools.Property(typeof(RouletteChestController), "isCycling").GetValue(__instance, null);
            if (cycling)
            {
                return activeUsers.TryGetValue(chest, out CharacterMaster cyclingActivator) && cyclingActivator == activator;
            }
            // An entry can outlive the spin until EjectPrefix removes it, so the payer check runs
            // again here.
            if (activeUsers.TryGetValue(chest, out CharacterMaster active)) return active == activator;

            string userKey = VisitUserKey(activator);
            string visitKey = visitSerial + ":" + family + ":" + userKey;
            if (visitUses.Contains(visitKey)) return false;
            string progressionKey = family + ":" + ProgressionUserKey(activator);
            runPurchases.TryGetValue(progressionKey, out int used);
            // The price comes out as at least 1, so a player who has not used this family this
            // visit is let through to the normal handler.
            int cost = Math.Max(1, BazaarGamblerPlugin.StartingCost.Value + used * BazaarGamblerPlugin.CostStep.Value);
            return cost > 0;
        }

        private static bool PaidInteractionPrefix(RouletteChestController __instance, CostTypeDef.PayCostContext __0) => InteractionPrefix(__instance, __0.activator);

        /// <summary>
        /// For family chests, the original eject never runs. The chosen item goes straight into the
        /// payer's inventory and the chest is freed. Without a recorded payer, nothing is given.
        /// </summary>
        private static bool EjectPrefix(RouletteChestController __instance, UniquePickup pickup)
        {
            int chest = __instance.GetInstanceID();
            if (!TryGetFamily(__instance, out GamblerFamily family)) return true;
            if (!activeUsers.TryGetValue(chest, out CharacterMaster activator) || !activator || !activator.inventory) return false;
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // Only item pickups are granted, one permanent stack. Other pickup kinds are skipped,
            // and the payer entry is still removed.
            if (pickupDef != null && pickupDef.itemIndex != ItemIndex.None) activator.inventory.GiveItemPermanent(pickupDef.itemIndex, 1);
            activeUsers.Remove(chest);
            return false;
        }

        /// <summary>
        /// After a family chest enters its Opened state, a restore is scheduled so the same chest
        /// can be used again.
        /// </summary>
        private static void OpenedPostfix(object __instance)
        {
            EntityState state = __instance as EntityState;
            RouletteChestController controller = state != null && state.outer ? state.outer.gameObject.GetComponent<RouletteChestController>() : null;
            if (!controller || !TryGetFamily(controller, out _)) return;
            plugin.StartCoroutine(RestoreAfterOpen(state.outer, controller));
        }
        /// <summary>
        /// Restores the chest's look after 0.35 s. The server also reopens the purchase, reapplies
        /// the cost type, makes it pingable and forces the Idle state.
        /// </summary>
        private static IEnumerator RestoreAfterOpen(EntityStateMachine stateMachine, RouletteChestController controller)
        {
            yield return new WaitForSeconds(0.35f);
            if (!stateMachine || !controller) yield break;
            GameObject gameObject = controller.gameObject;
            GamblerMarker presentation = gameObject.GetComponent<GamblerMarker>();
            if (presentation) presentation.RestorePresentation();
            if (!NetworkServer.active) yield break;
            PurchaseInteraction interaction = gameObject.GetComponent<PurchaseInteraction>();
            // The cost type comes from the chest's own marker. Without a marker it becomes None.
            if (interaction) { interaction.available = true; interaction.Networkavailable = true; interaction.costType = presentation ? costTypes[(int)presentation.Family].costTypeIndex : CostTypeIndex.None; }
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            if (identity) identity.isPingable = true;
            Type idleType = AccessTools.TypeByName("RoR2.RouletteChestController+Idle");
            // Idle is created by reflection from its nested type name, so the wheel can be spun
            // again in the same visit.
            stateMachine.SetNextState((EntityState)Activator.CreateInstance(idleType));
            yield return new WaitForSeconds(0.25f);
            // The look is restored a second time after the Idle state has started.
            if (presentation) presentation.RestorePresentation();
        }

        /// <summary>
        /// The marker's family takes priority. The instance-ID map is only a fallback. A false
        /// result always reports Boss as the family.
        /// </summary>
        private static bool TryGetFamily(RouletteChestController controller, out GamblerFamily family)
        {
            family = GamblerFamily.Boss;
            if (!controller) return false;
            GamblerMarker marker = controller.GetComponent<GamblerMarker>();
            if (marker) { family = marker.Family; return true; }
            return families.TryGetValue(controller.GetInstanceID(), out family);
        }

        /// <summary>
        /// Collects every visible, removable, non-scrap item that matches the family. Quality
        /// variants are included because MatchesFamily judges them by their base item.
        /// </summary>
        private static List<PickupIndex> BuildPool(GamblerFamily family)
        {
            List<PickupIndex> pool = new List<PickupIndex>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                if (!item || item.hidden || !item.canRemove || IsScrap(item) || !MatchesFamily(item, family)) continue;
                PickupIndex pickup = PickupCatalog.FindPickupIndex(item.itemIndex);
                if (pickup != PickupIndex.none) pool.Add(pickup);
            }
            // A check only: any Void-tier item found in the Boss pool is logged as an error, and
            // the pool is returned unchanged.
            if (family == GamblerFamily.Boss)
            {
                foreach (PickupIndex pickup in pool)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
                    ItemDef item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
                    if (item && item.tier.ToString().IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0)
                        log.LogError("INVALID Boss pool member: " + item.name + " (" + item.tier + ")");
                }
            }
            return pool;
        }

        /// <summary>
        /// Groups the pool into five grades (0 = no quality, 1–4 = quality) and rolls a grade using
        /// the configured weights, skipping empty grades. It then picks an item evenly within that
        /// grade. When a grade is required but none has weight, it falls back to plain items.
        /// </summary>
        private static PickupIndex WeightedChoice(List<PickupIndex> pool, Xoroshiro128Plus rng, bool allowQuality = true, bool requireQuality = false)
        {
            const int tierCount = 5;
            List<PickupIndex>[] tiers = new List<PickupIndex>[tierCount];
            for (int index = 0; index < tierCount; index++) tiers[index] = new List<PickupIndex>();
            foreach (PickupIndex candidate in pool)
            {
                PickupDef pickupDef = PickupCatalog.GetPickupDef(candidate);
                ItemDef item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
                int grade = item == null ? 0 : QualityGrade(item.itemIndex);
                tiers[Math.Max(0, Math.Min(4, grade))].Add(candidate);
            }
            float[] weights = { Mathf.Max(0, BazaarGamblerPlugin.NormalWeight.Value), Mathf.Max(0, BazaarGamblerPlugin.UncommonWeight.Value),
                Mathf.Max(0, BazaarGamblerPlugin.RareWeight.Value), Mathf.Max(0, BazaarGamblerPlugin.EpicWeight.Value), Mathf.Max(0, BazaarGamblerPlugin.LegendaryWeight.Value) };
            if (!allowQuality)
            {
                // With quality not allowed, a plain item is picked if any exists; otherwise any
                // pool item is picked.
                return tiers[0].Count > 0 ? tiers[0][rng.RangeInt(0, tiers[0].Count)] : pool[rng.RangeInt(0, pool.Count)];
            }
            float total = 0f;
            int minimumTier = requireQuality ? 1 : 0;
            for (int index = 0; index < tierCount; index++) if (tiers[index].Count > 0) total += weights[index];
            if (requireQuality)
            {
                // Requiring quality recounts the total over grades 1–4 only.
                total = 0f; for (int index = minimumTier; index < tierCount; index++) if (tiers[index].Count > 0) total += weights[index];
                if (total <= 0f) return tiers[0].Count > 0 ? tiers[0][rng.RangeInt(0, tiers[0].Count)] : pool[rng.RangeInt(0, pool.Count)];
            }
            if (total <= 0f) return pool[rng.RangeInt(0, pool.Count)];
            // Worked example: non-empty grades with weights 6, 3 and 1 give a total of 10. A roll
            // of 7.5 minus 6 leaves 1.5, which is below 3, so grade 1 is chosen.
            float roll = rng.nextNormalizedFloat * total;
            int selectedTier = 0;
            for (int index = minimumTier; index < tierCount; index++)
            {
                if (tiers[index].Count == 0) continue;
                if (roll < weights[index]) { selectedTier = index; break; }
                roll -= weights[index];
            }
            return tiers[selectedTier][rng.RangeInt(0, tiers[selectedTier].Count)];
        }

        private static ItemIndex RewardBaseIndex(PickupIndex pickup)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
            ItemDef item = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
            // Maps a quality variant back to its base item. Plain items map to themselves.
            ItemDef baseItem = item == null ? null : BaseItemForQualityVariant(item) ?? item;
            return baseItem != null ? baseItem.itemIndex : ItemIndex.None;
        }

        /// <summary>
        /// Chooses up to count single units to take: the family's scrap first, then removable
        /// family items, each in catalog order. For example, a price of 3 with 2 scrap and 4 of one
        /// item takes both scrap and 1 of the item.
        /// </summary>
        private static List<ItemIndex> SelectPayment(Inventory inventory, GamblerFamily family, int count)
        {
            List<ItemIndex> scrap = new List<ItemIndex>();
            List<ItemIndex> same = new List<ItemIndex>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                if (!item || inventory.GetItemCountPermanent(item.itemIndex) <= 0) continue;
                if (IsFamilyScrap(item, family)) scrap.Add(item.itemIndex);
                else if (item.canRemove && MatchesFamily(item, family)) same.Add(item.itemIndex);
            }
            List<ItemIndex> selected = new List<ItemIndex>(count);
            foreach (ItemIndex index in scrap.Concat(same))
            {
                for (int owned = 0; owned < inventory.GetItemCountPermanent(index) && selected.Count < count; owned++) selected.Add(index);
            }
            return selected;
        }

        /// <summary>
        /// Decides family by the base item's tier name. Boss means a Boss tier that is not Void.
        /// Void means any Void tier. Hallowed means neither Void nor Boss, no "Hex" in the name,
        /// and either a Cursed tier or "Hallowed" in the name.
        /// </summary>
        private static bool MatchesFamily(ItemDef item, GamblerFamily family)
        {
            ItemDef identityItem = BaseItemForQualityVariant(item) ?? item;
            if (!identityItem || identityItem.hidden) return false;
            string tier = identityItem.tier.ToString();
            bool isVoid = tier.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isBoss = tier.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;
            if (family == GamblerFamily.Boss) return isBoss && !isVoid;
            if (family == GamblerFamily.Void) return isVoid;
            string name = identityItem.name ?? string.Empty;
            bool isHex = name.IndexOf("Hex", StringComparison.OrdinalIgnoreCase) >= 0;
            return !isVoid && !isBoss && !isHex && (tier.IndexOf("Cursed", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Hallowed", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns null for items without a quality tier and when a catalog lookup throws, so
        /// callers fall back to the item itself.
        /// </summary>
        private static ItemDef BaseItemForQualityVariant(ItemDef item)
        {
            if (!item || QualityCatalog.GetQualityTier(item.itemIndex) == QualityTier.None) return null;
            try
            {
                ItemQualityGroup group = QualityCatalog.GetItemQualityGroup(QualityCatalog.FindItemQualityGroupIndex(item.itemIndex));
                return group == null ? null : ItemCatalog.GetItemDef(group.BaseItemIndex);
            }
            catch { return null; }
        }

        private static bool IsScrap(ItemDef item) => item.tags != null && item.tags.Contains(ItemTag.Scrap);

        /// <summary>
        /// Scrap counts for a family by name: "Hallowed" or "Void" in the name, or for Boss, "Boss"
        /// in the name or tier.
        /// </summary>
        private static bool IsFamilyScrap(ItemDef item, GamblerFamily family)
        {
            if (!IsScrap(item)) return false;
            string name = item.name ?? string.Empty;
            switch (family)
            {
                case GamblerFamily.Hallowed: return name.IndexOf("Hallowed", StringComparison.OrdinalIgnoreCase) >= 0;
                case GamblerFamily.Void: return name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0;
                default: return name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0
                    || item.tier.ToString().IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// No quality tier gives grade 0. Any other tier gives its enum value plus 1, capped at 4,
        /// to match the grades WeightedChoice uses.
        /// </summary>
        private static int QualityGrade(ItemIndex index) { try { QualityTier tier = QualityCatalog.GetQualityTier(index); return tier == QualityTier.None ? 0 : Math.Min(4, (int)tier + 1); } catch { return 0; } }
        /// <summary>
        /// Per-session identity for visit checks. It uses the connection ID when one exists, or the
        /// master's network ID for masters without a player.
        /// </summary>
        private static string VisitUserKey(CharacterMaster master)
        {
            NetworkUser user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            if (!user) return "master:" + master.netId;
            return ConnectionKey(user);
        }
        /// <summary>
        /// Identity for progression. It is built from the user's ID and name rather than the
        /// connection, so saved purchase counts do not rely on connection IDs. The connection key
        /// is used only when both are empty.
        /// </summary>
        private static string ProgressionUserKey(CharacterMaster master)
        {
            NetworkUser user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            if (!user) return "master:" + master.netId;
            string id = user.id.ToString();
            string name = user.userName ?? string.Empty;
            if (!string.IsNullOrEmpty(id) || !string.IsNullOrEmpty(name)) return "user:" + id + ":" + name;
            return ConnectionKey(user);
        }
        private static string ConnectionKey(NetworkUser user)
        {
            NetworkConnection connection = user ? user.connectionToClient : null;
            return connection == null ? "user:" + (user ? user.netId.ToString() : "none") : "connection:" + connection.connectionId;
        }

        /// <summary>
        /// Used as a prefix returning false, so the patched method's body is skipped every time.
        /// </summary>
        private static bool BlockLegacyVoidSpawn() => false;

        /// <summary>
        /// Builds all three variants once. The check on slot 0 makes repeat calls do nothing. If
        /// the base prefab fails to load, the slots stay empty and SpawnAfterSceneReady logs an
        /// error.
        /// </summary>
        private static void BuildPrefabs()
        {
            if (prefabs[0]) return;
            GameObject vanilla = Addressables.LoadAssetAsync<GameObject>(PrefabKey).WaitForCompletion();
            if (!vanilla) return;
            prefabs[0] = CreateVariant(vanilla, GamblerFamily.Boss, new Color(1.0f, 0.62f, 0.05f), new Color(1.0f, 0.90f, 0.15f));
            prefabs[1] = CreateVariant(vanilla, GamblerFamily.Void, new Color(0.52f, 0.025f, 0.30f), new Color(1.0f, 0.16f, 0.68f));
            prefabs[2] = CreateVariant(vanilla, GamblerFamily.Hallowed, new Color(0.075f, 0.008f, 0.15f), new Color(0.2f, 0.72f, 0.35f));
        }

        private static GameObject CreateVariant(GameObject vanilla, GamblerFamily family, Color body, Color accent)
        {
            // The clone is created as a network object. Components from two other mods' namespaces
            // are then stripped from it and all its children.
            GameObject prefab = PrefabAPI.InstantiateClone(vanilla, "VPP" + family + "Gambler", true);
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (!component) continue;
                string ns = component.GetType().Namespace ?? string.Empty;
                if (ns.StartsWith("Faust.QoLChests", StringComparison.Ordinal) || ns.StartsWith("Faust.Shared", StringComparison.Ordinal))
                    Object.DestroyImmediate(component);
            }
            // The marker is what TryGetFamily reads first, and what RestoreAfterOpen uses to
            // restore the chest's look.
            prefab.AddComponent<GamblerMarker>().Family = family;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                    if (materials[index])
                {
                    // Each material is copied before being tinted, so the shared base-game
                    // materials stay unchanged. Even-numbered slots get the body color, odd ones
                    // the accent, and emission always uses the accent.
                    Material material = new Material(materials[index]);
                    Color color = index % 2 == 0 ? body : accent;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", color);
                    if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", accent);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", accent);
                    materials[index] = material;
                }
                renderer.sharedMaterials = materials;
            }
            PurchaseInteraction interaction = prefab.GetComponent<PurchaseInteraction>();
            if (interaction)
            {
                interaction.displayNameToken = "VPP_GAMBLER_" + family.ToString().ToUpperInvariant() + "_NAME";
                // Reads the cost type that AddCostTypes stored for this family.
                interaction.costType = costTypes[(int)family].costTypeIndex;
                interaction.cost = Math.Max(1, BazaarGamblerPlugin.StartingCost.Value);
            }
            RouletteChestController casino = prefab.GetComponent<RouletteChestController>();
            if (casino && casino.pickupDisplay) casino.pickupDisplay.verticalWave.amplitude = 0.05f;

            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (!identity) log.LogError("Gambler " + family + " prefab lacks the root NetworkIdentity required for network registration.");
            else ClientScene.RegisterPrefab(prefab);
            log.LogInfo("Created and registered network prefab for " + family + " on " +
                (NetworkServer.active ? "server/host" : "client/menu") + ", assetId=" +
                (identity ? identity.assetId.ToString() : "missing"));
            return prefab;
        }

        /// <summary>
        /// Destroys any purchasable object whose name contains "Donation", "Donate" or
        /// "Transcendent". Server-spawned objects are destroyed across the network; others only
        /// locally.
        /// </summary>
        private static void RemoveLegacyInteractables()
        {
            foreach (PurchaseInteraction interaction in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                string name = interaction.gameObject.name ?? string.Empty;
                bool legacyDonation = name.IndexOf("Donation", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Donate", StringComparison.OrdinalIgnoreCase) >= 0;
                bool oldTranscendent = name.IndexOf("Transcendent", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!legacyDonation && !oldTranscendent) continue;
                NetworkIdentity identity = interaction.GetComponent<NetworkIdentity>();
                if (identity && identity.isServer) NetworkServer.Destroy(interaction.gameObject);
                else UnityEngine.Object.Destroy(interaction.gameObject);
            }
        }

        /// <summary>
        /// Creates the three cost types in family order and adds them to the catalog. The array
        /// slots must match the (int)family indexing used everywhere else.
        /// </summary>
        private static void AddCostTypes(List<CostTypeDef> entries)
        {
            costTypes[0] = CreateCostType(GamblerFamily.Boss, "VPP_GAMBLER_BOSS_COST", new Color32(255, 190, 35, 255));
            costTypes[1] = CreateCostType(GamblerFamily.Void, "VPP_GAMBLER_VOID_COST", new Color32(255, 92, 194, 255));
            costTypes[2] = CreateCostType(GamblerFamily.Hallowed, "VPP_GAMBLER_HALLOWED_COST", new Color32(126, 42, 188, 255));
            entries.AddRange(costTypes);
        }

        /// <summary>
        /// Each cost type uses a fixed color. It is affordable when the activator's eligible item
        /// count is at least their next price, and paying is left to PayGamblerCost.
        /// </summary>
        private static CostTypeDef CreateCostType(GamblerFamily family, string token, Color32 color)
        {
            return new CostTypeDef {
                name = "VPP_" + family + "GamblerCost", costStringFormatToken = token,
                saturateWorldStyledCostString = false, darkenWorldStyledCostString = false,
                getCostColor = (_, __) => color,
                isAffordable = (_, context) => {
                    CharacterBody body = context.activator ? context.activator.GetComponent<CharacterBody>() : null;
                    if (!body || !body.master || !body.master.inventory) return false;
                    int cost = NextCost(family, body.master);
                    return EligiblePaymentCount(body.master.inventory, family) >= cost;
                },
                payCost = (context, results) => PayGamblerCost(family, context, results)
            };
        }
        /// <summary>
        /// Server-side payment. It rechecks family, ownership, the visit use and another payer's
        /// spin, then takes exactly the price in items, or nothing when too few are found. It also
        /// records the purchase and the payer for EjectPrefix, and sends the payer their new price.
        /// </summary>
        private static void PayGamblerCost(GamblerFamily family, CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
        {
            CharacterMaster activator = context.activatorMaster;
            RouletteChestController controller = context.purchasedObject ? context.purchasedObject.GetComponent<RouletteChestController>() : null;
            if (!NetworkServer.active || !activator || !activator.inventory || !controller || !TryGetFamily(controller, out GamblerFamily actual) || actual != family) return;
            GamblerMarker placement = controller.GetComponent<GamblerMarker>();
            if (placement && !string.IsNullOrEmpty(placement.OwnerKey) && placement.OwnerKey != VisitUserKey(activator)) return;
            string visitKey = visitSerial + ":" + family + ":" + VisitUserKey(activator);
            if (visitUses.Contains(visitKey)) return;
            // Another living payer still holds this chest's spin, so nothing is charged.
            if (activeUsers.TryGetValue(controller.GetInstanceID(), out CharacterMaster holder) && holder && holder != activator) return;
            int cost = NextCost(family, activator);
            List<ItemIndex> payment = SelectPayment(activator.inventory, family, cost);
            // A short selection leaves the inventory untouched. With nothing recorded, no
            // progression or visit use is stored.
            if (payment.Count != cost) return;
            foreach (ItemIndex item in payment)
            {
                activator.inventory.RemoveItemPermanent(item, 1);
                // Each removed unit is also added to the purchase results.
                RecordTaken(results, item);
            }
            string key = family + ":" + ProgressionUserKey(activator);
            runPurchases.TryGetValue(key, out int used);
            runPurchases[key] = used + 1;
            visitUses.Add(visitKey);
            // This entry lets the payer through InteractionPrefix during the spin and tells
            // EjectPrefix who receives the reward.
            activeUsers[controller.GetInstanceID()] = activator;
            int newCost = NextCost(family, activator);
            NetworkUser owner = activator.playerCharacterMasterController ? activator.playerCharacterMasterController.networkUser : null;
            if (owner && owner.connectionToClient != null)
                new GamblerCostSyncMessage(family, newCost, true).Send(owner.connectionToClient);
        }
        /// <summary>
        /// Price = StartingCost + purchases × CostStep, at least 1. For example, start 3, step 2
        /// and 2 earlier purchases give 7. A null master pays the starting price.
        /// </summary>
        private static int NextCost(GamblerFamily family, CharacterMaster master)
        {
            int used = 0;
            if (master) runPurchases.TryGetValue(family + ":" + ProgressionUserKey(master), out used);
            return Math.Max(1, BazaarGamblerPlugin.StartingCost.Value + used * BazaarGamblerPlugin.CostStep.Value);
        }
        /// <summary>
        /// Records a single permanent stack of the item as taken.
        /// </summary>
        private static void RecordTaken(CostTypeDef.PayCostResults result, ItemIndex item)
        {
            Inventory.ItemAndStackValues take = Inventory.ItemAndStackValues.Create().WithItemIndex(item);
            take.stackValues.permanentStacks = 1; take.stackValues.totalStacks = 1;
            result.AddTakenItems(ref take);
        }

        /// <summary>
        /// Looked up once by name. RouletteFixedUpdatePostfix calls it when no synced roll sequence
        /// is available.
        /// </summary>
        private static readonly MethodInfo getPickupForTime = AccessTools.Method(typeof(RouletteChestController), "GetPickupForTime");
        private static readonly FieldInfo entriesField = AccessTools.Field(typeof(RouletteChestController), "entries");
    }
}
