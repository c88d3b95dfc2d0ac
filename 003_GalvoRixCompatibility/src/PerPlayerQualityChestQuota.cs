/*
 * Tracks private chests whose spawn cards are registered as normal and quality pairs, then, after
 * the loot assigner's post-populate step, evens out how many such chests each player owns and
 * swaps normal chests for their quality counterparts until each player's quota is met.
 * RegisterPair fills the name maps that decide which cards count. Scene callbacks clear and record
 * spawns per stage, and a SetOwner postfix records chests that gain a private owner.
 * ApplyStageQuota groups the recorded chests by owner, calls BalanceOwnerChestCounts, then
 * promotes chests per group. All of this shares the static stageSpawns map, keyed by instance ID,
 * and its spawn-order counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArtifactOfParallel;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoRix.Compatibility
{
    internal static class PerPlayerQualityChestQuota
    {
        /// <summary>
        /// Keyed by the chest GameObject's instance ID. It is cleared before each stage populates
        /// and on uninstall, and re-keyed when a chest is replaced by its quality version.
        /// </summary>
        private static readonly Dictionary<int, ChestSpawn> stageSpawns = new Dictionary<int, ChestSpawn>();
        /// <summary>
        /// Each card is stored under both its own name and its prefab name, so either a card or a
        /// spawned object's name can be matched; ordinal comparison makes matching case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, SpawnCard> normalCardsByName = new Dictionary<string, SpawnCard>(StringComparer.Ordinal);
        private static readonly Dictionary<string, SpawnCard> qualityCardsByName = new Dictionary<string, SpawnCard>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a normal card's name or prefab name to the quality card it upgrades into; quality
        /// cards have no entry of their own.
        /// </summary>
        private static readonly Dictionary<string, SpawnCard> qualityCardByNormalName = new Dictionary<string, SpawnCard>(StringComparer.Ordinal);
        /// <summary>
        /// One unseeded generator drives the shuffle, receiver tie-breaks, transfer picks and
        /// fallback removals, so which chests move or vanish differs between runs.
        /// </summary>
        private static readonly System.Random balanceRandom = new System.Random();
        /// <summary>
        /// Gives each newly tracked chest an increasing Order so promotion walks chests in the
        /// order they were first seen; reset at each stage.
        /// </summary>
        private static int nextSpawnOrder;
        /// <summary>
        /// A counter rather than a flag, raised around PromoteToQuality's own SetOwner call so the
        /// owner postfix ignores the replacement chest.
        /// </summary>
        private static int suppressOwnerTracking;
        private static bool sceneCallbacksInstalled;
        private static bool ownerHookInstalled;
        private static bool assignerHookInstalled;

        /// <summary>
        /// Each hook is guarded by its own flag, so calling this twice neither double-subscribes
        /// nor double-patches. A missing target logs a warning and leaves the remaining hooks
        /// active.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                Plugin.Log.LogWarning("Per-player Quality quota could not install: Harmony is unavailable.");
                return;
            }

            if (!sceneCallbacksInstalled)
            {
                SceneDirector.onPrePopulateSceneServer += ResetStage;
                SceneDirector.onSpawnInteractableServer += TrackSpawn;
                sceneCallbacksInstalled = true;
            }

            // Looks up the SetOwner overload taking a NetworkUser; the result is null if that
            // overload does not exist.
            var setOwner = AccessTools.Method(
                typeof(ParallelOwner),
                nameof(ParallelOwner.SetOwner),
                new[] { typeof(NetworkUser) });
            if (setOwner != null && !ownerHookInstalled)
            {
                harmony.Patch(
                    setOwner,
                    postfix: new HarmonyMethod(
                        typeof(PerPlayerQualityChestQuota),
                        nameof(TrackOwnerAssignment)));
                ownerHookInstalled = true;
            }
            else if (setOwner == null)
            {
                Plugin.Log.LogWarning("Per-player Quality quota could not find ParallelOwner.SetOwner.");
            }

            // The assigner type is resolved by name from the same assembly with throwing disabled.
            // Patching its OnPostPopulate as a postfix means owners are already assigned when
            // ApplyStageQuota runs.
            var assignerType = typeof(ParallelOwner).Assembly.GetType("ArtifactOfParallel.LootAssigner", false);
            var populateAssignments = assignerType == null
                ? null
                : AccessTools.Method(assignerType, "OnPostPopulate", new[] { typeof(SceneDirector) });
            if (populateAssignments != null && !assignerHookInstalled)
            {
                harmony.Patch(
                    populateAssignments,
                    postfix: new HarmonyMethod(
                        typeof(PerPlayerQualityChestQuota),
                        nameof(ApplyStageQuota)));
                assignerHookInstalled = true;
                // Returning here skips the not-found warning below once the assigner hook
                // succeeds.
                return;
            }
            if (populateAssignments == null)
            {
                Plugin.Log.LogWarning("Per-player Quality quota could not find ArtifactOfParallel.LootAssigner.OnPostPopulate.");
            }
        }

        /// <summary>
        /// Drops every registered pair and tracked chest, so RegisterPair must be called again
        /// before any chest counts as eligible.
        /// </summary>
        internal static void Uninstall()
        {
            if (sceneCallbacksInstalled)
            {
                SceneDirector.onPrePopulateSceneServer -= ResetStage;
                SceneDirector.onSpawnInteractableServer -= TrackSpawn;
                sceneCallbacksInstalled = false;
            }

            stageSpawns.Clear();
            normalCardsByName.Clear();
            qualityCardsByName.Clear();
            qualityCardByNormalName.Clear();
            nextSpawnOrder = 0;
            suppressOwnerTracking = 0;
            ownerHookInstalled = false;
            assignerHookInstalled = false;
        }

        /// <summary>
        /// Pairs with a null side are ignored. Later registrations under the same name overwrite
        /// earlier ones.
        /// </summary>
        internal static void RegisterPair(SpawnCard normal, SpawnCard quality)
        {
            if (normal == null || quality == null) return;

            RegisterCardName(normalCardsByName, normal);
            RegisterCardName(qualityCardsByName, quality);
            RegisterName(qualityCardByNormalName, normal.name, quality);
            if (normal.prefab != null) RegisterName(qualityCardByNormalName, normal.prefab.name, quality);
        }

        private static void RegisterCardName(Dictionary<string, SpawnCard> cards, SpawnCard card)
        {
            RegisterName(cards, card.name, card);
            if (card.prefab != null) RegisterName(cards, card.prefab.name, card);
        }

        /// <summary>
        /// Empty names are skipped, so a card with an empty name can still be found through its
        /// prefab name.
        /// </summary>
        private static void RegisterName(Dictionary<string, SpawnCard> cards, string name, SpawnCard card)
        {
            if (!string.IsNullOrEmpty(name) && card != null) cards[name] = card;
        }

        /// <summary>
        /// Runs before population so instance IDs and Order values from the previous stage cannot
        /// leak into this one.
        /// </summary>
        private static void ResetStage(SceneDirector director)
        {
            stageSpawns.Clear();
            nextSpawnOrder = 0;
        }

        /// <summary>
        /// Server-only. Chests are tracked only when their card is registered in one of the name
        /// maps. The card is taken from the object's name first, since a spawn prefix may have
        /// swapped the drawn director card for its quality card.
        /// </summary>
        private static void TrackSpawn(SceneDirector director, GameObject obj, DirectorCard card)
        {
            if (!NetworkServer.active || obj == null || card == null || card.spawnCard == null) return;
            var spawnCard = ResolveCardFromObjectName(obj.name) ?? card.spawnCard;
            if (IsEligibleChestCard(spawnCard)) Track(obj, spawnCard);
        }

        /// <summary>
        /// Postfix on SetOwner that catches chests gaining a private owner, including ones the
        /// spawn callback never saw. Public or ownerless chests are ignored.
        /// </summary>
        private static void TrackOwnerAssignment(ParallelOwner __instance, NetworkUser __0)
        {
            if (suppressOwnerTracking > 0 ||
                !NetworkServer.active ||
                __instance == null ||
                !__instance.HasOwner ||
                !__instance.IsPrivate)
            {
                return;
            }

            var obj = __instance.gameObject;
            if (obj == null) return;

            var card = FindTrackedCard(obj);
            // When the chest is not yet tracked, the card is recovered from the object's name by
            // prefix, which tolerates Unity's "(Clone)" suffix on instantiated objects.
            if (card == null) card = ResolveCardFromObjectName(obj.name);
            if (IsEligibleChestCard(card)) Track(obj, card);
        }

        /// <summary>
        /// Re-tracking an existing chest refreshes its object and card but keeps its original
        /// Order.
        /// </summary>
        private static void Track(GameObject obj, SpawnCard card)
        {
            if (obj == null || card == null) return;

            var key = obj.GetInstanceID();
            if (stageSpawns.TryGetValue(key, out var existing))
            {
                existing.Object = obj;
                existing.Card = card;
                return;
            }

            stageSpawns[key] = new ChestSpawn { Object = obj, Card = card, Order = nextSpawnOrder++ };
        }

        private static SpawnCard FindTrackedCard(GameObject obj)
        {
            return obj != null && stageSpawns.TryGetValue(obj.GetInstanceID(), out var spawn)
                ? spawn.Card
                : null;
        }

        /// <summary>
        /// Quality names are scanned first, so a name matching keys in both maps resolves to the
        /// quality card. Within a map, the first prefix match in dictionary enumeration order wins.
        /// </summary>
        private static SpawnCard ResolveCardFromObjectName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return null;

            foreach (var card in qualityCardsByName)
                if (objectName.StartsWith(card.Key, StringComparison.Ordinal)) return card.Value;
            foreach (var card in normalCardsByName)
                if (objectName.StartsWith(card.Key, StringComparison.Ordinal)) return card.Value;
            return null;
        }

        /// <summary>
        /// A card qualifies when its own name or its prefab name is registered as either normal or
        /// quality.
        /// </summary>
        private static bool IsEligibleChestCard(SpawnCard card)
        {
            if (card == null) return false;
            if (normalCardsByName.ContainsKey(card.name) || qualityCardsByName.ContainsKey(card.name)) return true;
            return card.prefab != null &&
                (normalCardsByName.ContainsKey(card.prefab.name) || qualityCardsByName.ContainsKey(card.prefab.name));
        }

        private static bool IsQualityChest(ChestSpawn spawn)
        {
            return spawn != null && spawn.Card != null &&
                (qualityCardsByName.ContainsKey(spawn.Card.name) ||
                    (spawn.Card.prefab != null && qualityCardsByName.ContainsKey(spawn.Card.prefab.name)));
        }

        /// <summary>
        /// Returns null for quality cards and for unpaired cards, which the promotion loop then
        /// skips.
        /// </summary>
        private static SpawnCard QualityCardFor(ChestSpawn spawn)
        {
            if (spawn == null || spawn.Card == null) return null;
            if (qualityCardByNormalName.TryGetValue(spawn.Card.name, out var quality)) return quality;
            if (spawn.Card.prefab != null && qualityCardByNormalName.TryGetValue(spawn.Card.prefab.name, out quality)) return quality;
            return null;
        }

        /// <summary>
        /// Needs at least two users with a master; with one player nothing is balanced or promoted.
        /// </summary>
        private static void ApplyStageQuota(SceneDirector __0)
        {
            if (!NetworkServer.active) return;

            var users = NetworkUser.readOnlyInstancesList
                .Where(user => user != null && user.master != null)
                .ToList();
            if (users.Count <= 1) return;

            // Ordering by the ID string fixes the group order, which is the ownerSlot numbering
            // used in every log line of this stage.
            var groups = users
                .OrderBy(user => user.id.ToString(), StringComparer.Ordinal)
                .Select(user => new OwnerGroup { User = user, OwnerId = user.id })
                .ToList();
            // Visits tracked chests in spawn order and skips destroyed objects, chests that are
            // not private, and unregistered cards. Chests whose owner matches no group are left
            // out of balancing and promotion.
            foreach (var spawn in stageSpawns.Values.OrderBy(record => record.Order).ToList())
            {
                if (spawn.Object == null) continue;

                var owner = spawn.Object.GetComponent<ParallelOwner>();
                if (owner == null || !owner.HasOwner || !owner.IsPrivate || !IsEligibleChestCard(spawn.Card))
                    continue;

                var group = groups.FirstOrDefault(candidate => candidate.OwnerId.Equals(owner.OwnerId));
                if (group != null && !group.Chests.Contains(spawn)) group.Chests.Add(spawn);
            }

            // Used only in log lines; it becomes -1 when no run exists.
            var stageIndex = Run.instance ? Run.instance.stageClearCount + 1 : -1;

            BalanceOwnerChestCounts(groups, stageIndex);

            var ownerIndex = 0;
            foreach (var assignment in groups)
            {
                var chestCount = assignment.Chests.Count;
                var qualityBefore = assignment.Chests.Count(IsQualityChest);
                var required = Policies.RequiredQualityChestCount(chestCount);
                // Only this deficit drives promotion; `required` is only logged.
                var remaining = Policies.QualityChestQuotaDeficit(chestCount, qualityBefore);
                var promoted = 0;

                // Upgrades earliest-tracked normal chests first. Failed promotions do not reduce
                // `remaining`, so a later chest is tried instead.
                foreach (var spawn in assignment.Chests.OrderBy(record => record.Order).ToList())
                {
                    if (remaining <= 0) break;
                    if (IsQualityChest(spawn)) continue;

                    var qualityCard = QualityCardFor(spawn);
                    if (qualityCard == null) continue;

                    if (PromoteToQuality(spawn, qualityCard, assignment.User))
                    {
                        remaining--;
                        promoted++;
                    }
                }

                // ownerSlot is incremented here, and the shortfall warning reuses the same value.
                Plugin.Log.LogInfo(
                    $"PARALLEL_QUALITY_QUOTA_STAGE: stage={stageIndex}, ownerSlot={++ownerIndex}, " +
                    $"eligibleChests={chestCount}, qualityBefore={qualityBefore}, required={required}, " +
                    $"promoted={promoted}, qualityAfter={qualityBefore + promoted}");
                if (remaining > 0)
                    Plugin.Log.LogWarning(
                        $"PARALLEL_QUALITY_QUOTA_SHORTFALL: stage={stageIndex}, ownerSlot={ownerIndex}, " +
                        $"remaining={remaining}, eligibleChests={chestCount}");
            }
        }

        /// <summary>
        /// Works in two phases: first trims the pool to a multiple of the player count, then moves
        /// ownership from groups above the target to groups below it. If any transfer fails, every
        /// group is cut down to the smallest count instead.
        /// </summary>
        private static void BalanceOwnerChestCounts(List<OwnerGroup> groups, int stageIndex)
        {
            if (groups == null || groups.Count <= 1) return;

            // Distinct compares by reference, so a ChestSpawn listed twice is counted once.
            var eligibleChests = groups
                .SelectMany(group => group.Chests)
                .Where(spawn => spawn != null && spawn.Object != null)
                .Distinct()
                .ToList();
            if (eligibleChests.Count == 0)
            {
                Plugin.Log.LogInfo(
                    $"PARALLEL_CHEST_BALANCE_STAGE: stage={stageIndex}, players={groups.Count}, " +
                    "eligibleBefore=0, perPlayer=0, removed=0, transferred=0");
                return;
            }

            var eligibleBefore = eligibleChests.Count;
            var target = Policies.EqualChestCountPerPlayer(eligibleBefore, groups.Count);
            // For example, with 7 chests, 2 players and a target of 3, `transferable` is 6 and one
            // chest is removed.
            var transferable = target * groups.Count;

            // Shuffling first makes the removed chests, taken from the tail by Skip, a random
            // selection rather than the newest ones.
            Shuffle(eligibleChests);
            var removedSpawns = new HashSet<ChestSpawn>(eligibleChests.Skip(transferable));
            foreach (var group in groups)
                group.Chests.RemoveAll(spawn => removedSpawns.Contains(spawn));
            foreach (var spawn in removedSpawns)
                RemoveChest(spawn);

            var transferred = 0;
            var transferFailed = false;
            // Each pass moves one chest from the fullest group above the target to a group below
            // it. With counts 5 and 1 and a target of 3, this takes two passes: 4 and 2, then 3
            // and 3. The loop ends when no group exceeds the target.
            while (true)
            {
                var giver = groups
                    .Where(group => group.Chests.Count > target)
                    .OrderByDescending(group => group.Chests.Count)
                    .FirstOrDefault();
                if (giver == null) break;

                var receivers = groups
                    .Where(group => group.Chests.Count < target)
                    .OrderBy(group => group.Chests.Count)
                    .ToList();
                if (receivers.Count == 0 || giver.Chests.Count == 0)
                {
                    transferFailed = true;
                    break;
                }

                // Break exact receiver ties randomly without changing the lowest count.
                var lowestReceiverCount = receivers[0].Chests.Count;
                receivers = receivers.Where(group => group.Chests.Count == lowestReceiverCount).ToList();
                // Only groups tied at the lowest count are candidates, so the random pick never
                // favours a fuller receiver.
                var receiver = receivers[balanceRandom.Next(receivers.Count)];
                var transferIndex = balanceRandom.Next(giver.Chests.Count);
                var transferredSpawn = giver.Chests[transferIndex];

                var owner = transferredSpawn.Object
                    ? transferredSpawn.Object.GetComponent<ParallelOwner>()
                    : null;
                try
                {
                    if (owner == null || !owner.HasOwner || !owner.IsPrivate || receiver.User == null)
                    {
                        transferFailed = true;
                        break;
                    }

                    // This call re-enters TrackOwnerAssignment, which only refreshes the existing
                    // record and keeps its Order.
                    owner.SetOwner(receiver.User);
                    // The group lists change only after ownership is confirmed to have moved to
                    // the receiver.
                    if (!owner.HasOwner || !owner.IsPrivate || !owner.OwnerId.Equals(receiver.OwnerId))
                    {
                        transferFailed = true;
                        break;
                    }

                    giver.Chests.RemoveAt(transferIndex);
                    receiver.Chests.Add(transferredSpawn);
                    transferred++;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        $"PARALLEL_CHEST_BALANCE_TRANSFER_FAILED: {exception.GetType().Name}");
                    transferFailed = true;
                    break;
                }
            }

            // Fallback: each group is cut down to the smallest group's count by destroying
            // randomly chosen chests, so counts end up equal even if below the original target.
            // perPlayer then logs that smaller value.
            if (transferFailed)
            {
                target = groups.Min(group => group.Chests.Count);
                foreach (var group in groups)
                {
                    while (group.Chests.Count > target)
                    {
                        var removedIndex = balanceRandom.Next(group.Chests.Count);
                        var removedSpawn = group.Chests[removedIndex];
                        group.Chests.RemoveAt(removedIndex);
                        RemoveChest(removedSpawn);
                    }
                }
            }

            var eligibleAfter = groups.Sum(group => group.Chests.Count);
            // Counts chests destroyed by both the initial trim and the fallback, since transfers
            // keep the total unchanged.
            var removed = eligibleBefore - eligibleAfter;
            Plugin.Log.LogInfo(
                $"PARALLEL_CHEST_BALANCE_STAGE: stage={stageIndex}, players={groups.Count}, " +
                $"eligibleBefore={eligibleBefore}, perPlayer={target}, removed={removed}, transferred={transferred}");
            var playerIndex = 0;
            foreach (var group in groups)
                Plugin.Log.LogInfo(
                    $"PARALLEL_CHEST_BALANCE_OWNER: stage={stageIndex}, ownerSlot={++playerIndex}, " +
                    $"eligibleChests={group.Chests.Count}");
        }

        /// <summary>
        /// Drops the record before destroying the chest. With the server active,
        /// NetworkServer.Destroy removes it on clients as well.
        /// </summary>
        private static void RemoveChest(ChestSpawn spawn)
        {
            if (spawn == null || spawn.Object == null) return;

            var chest = spawn.Object;
            stageSpawns.Remove(chest.GetInstanceID());
            if (NetworkServer.active) NetworkServer.Destroy(chest);
            else UnityEngine.Object.Destroy(chest);
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle: each position from the end swaps with a random position
        /// at or before it.
        /// </summary>
        private static void Shuffle<T>(IList<T> values)
        {
            for (var index = values.Count - 1; index > 0; index--)
            {
                var swapIndex = balanceRandom.Next(index + 1);
                var value = values[index];
                values[index] = values[swapIndex];
                values[swapIndex] = value;
            }
        }

        /// <summary>
        /// Returns true only when the replacement is spawned and the normal chest is destroyed.
        /// Chests that are already unavailable are never replaced.
        /// </summary>
        private static bool PromoteToQuality(ChestSpawn spawn, SpawnCard qualityCard, NetworkUser ownerUser)
        {
            var normalObject = spawn?.Object;
            if (normalObject == null || qualityCard == null || qualityCard.prefab == null || ownerUser == null)
                return false;

            var normalPurchase = normalObject.GetComponent<PurchaseInteraction>();
            if (normalPurchase == null || !normalPurchase.available) return false;

            // The replacement takes the normal chest's position, rotation and scale. It is
            // reparented keeping its world position, so it stays in place.
            var qualityObject = UnityEngine.Object.Instantiate(qualityCard.prefab, normalObject.transform.position, normalObject.transform.rotation);
            if (qualityObject == null) return false;

            qualityObject.transform.localScale = normalObject.transform.localScale;
            if (normalObject.transform.parent != null)
                qualityObject.transform.SetParent(normalObject.transform.parent, true);

            var qualityPurchase = qualityObject.GetComponent<PurchaseInteraction>();
            var qualityOwner = qualityObject.GetComponent<ParallelOwner>();
            var qualityIdentity = qualityObject.GetComponent<NetworkIdentity>();
            // All three components are needed to copy the cost, set the owner and confirm the
            // network spawn; without them the replacement is discarded before spawning.
            if (qualityPurchase == null || qualityOwner == null || qualityIdentity == null)
            {
                UnityEngine.Object.Destroy(qualityObject);
                Plugin.Log.LogWarning("PARALLEL_QUALITY_QUOTA_REPLACEMENT_FAILED: Quality prefab is missing required network/purchase components.");
                return false;
            }

            // Copied before spawning, so the replacement is spawned already carrying the normal
            // chest's cost.
            CopyPurchaseState(normalPurchase, qualityPurchase);
            var oldInstanceId = normalObject.GetInstanceID();

            // Without this, SetOwner's postfix would track the replacement as a new chest with a
            // fresh Order.
            suppressOwnerTracking++;
            try
            {
                qualityOwner.SetOwner(ownerUser);
                if (!qualityOwner.HasOwner || !qualityOwner.IsPrivate)
                {
                    UnityEngine.Object.Destroy(qualityObject);
                    return false;
                }

                NetworkServer.Spawn(qualityObject);
                // An empty netId means the spawn did not register the object, so the replacement
                // is discarded and the normal chest is kept.
                if (qualityIdentity.netId.IsEmpty())
                {
                    UnityEngine.Object.Destroy(qualityObject);
                    Plugin.Log.LogWarning("PARALLEL_QUALITY_QUOTA_REPLACEMENT_FAILED: Quality prefab did not receive a network ID.");
                    return false;
                }
                // The normal chest is destroyed only after the replacement holds a network ID, so
                // a failure never leaves the spot empty.
                NetworkServer.Destroy(normalObject);
            }
            catch (Exception exception)
            {
                // Picks network or local destruction depending on whether the replacement reached
                // the network.
                if (qualityIdentity.netId.IsEmpty()) UnityEngine.Object.Destroy(qualityObject);
                else NetworkServer.Destroy(qualityObject);
                Plugin.Log.LogWarning(
                    $"PARALLEL_QUALITY_QUOTA_REPLACEMENT_FAILED: {exception.GetType().Name}");
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the counter always returns
                // to its previous value.
                suppressOwnerTracking--;
            }

            // Re-keys the same ChestSpawn instance, so the group lists that hold it stay valid and
            // its Order is kept.
            stageSpawns.Remove(oldInstanceId);
            spawn.Object = qualityObject;
            spawn.Card = qualityCard;
            stageSpawns[qualityObject.GetInstanceID()] = spawn;
            return true;
        }

        /// <summary>
        /// Sets both the plain cost fields and their Network-prefixed counterparts, and carries
        /// over availability along with the unlock and expansion requirements.
        /// </summary>
        private static void CopyPurchaseState(PurchaseInteraction source, PurchaseInteraction destination)
        {
            destination.costType = source.costType;
            destination.cost = source.cost;
            destination.NetworkcostType = source.NetworkcostType;
            destination.Networkcost = source.Networkcost;
            destination.solitudeCost = source.solitudeCost;
            destination.automaticallyScaleCostWithDifficulty = source.automaticallyScaleCostWithDifficulty;
            destination.requiredUnlockable = source.requiredUnlockable;
            destination.requiredExpansion = source.requiredExpansion;
            destination.available = source.available;
        }

        /// <summary>
        /// A mutable record shared by stageSpawns and the group lists. Contains, HashSet and
        /// Distinct compare it by reference.
        /// </summary>
        private sealed class ChestSpawn
        {
            internal GameObject Object;
            internal SpawnCard Card;
            internal int Order;
        }

        /// <summary>
        /// One group per user. OwnerId is compared against each chest's ParallelOwner.OwnerId, and
        /// Chests is filled and reshuffled during the stage.
        /// </summary>
        private sealed class OwnerGroup
        {
            internal NetworkUser User;
            internal NetworkUserId OwnerId;
            internal readonly List<ChestSpawn> Chests = new List<ChestSpawn>();
        }
    }
}
