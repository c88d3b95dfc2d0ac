/*
 * Bridges a donation plugin and a bazaar reward display that are found only by reflection, so any
 * missing type or member disables just the patch that needs it. Install resolves the ledger,
 * pricing, quality and reward members, then attaches Harmony patches. The prompt and hologram show
 * the viewer's own ledger price, eligibility is decided by the ledger, and the reward computed for
 * a player's preview is cached and then replayed when that player buys. Thread-static fields carry
 * the current preview player and buyer from the outer hooks to the nested reward and quality
 * hooks. Void payments use custom Void Scrap before ordinary Void items.
 */
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using GalvoRix.ScrapRegistration;

namespace GalvoRix.Update1
{
    internal static class DonationCompatibility
    {
        private static ManualLogSource log;
        private static FieldInfo yellowLedgerField;
        private static MethodInfo ledgerCanDonate, ledgerPrice, playerKey, qualityApply;
        private static FieldInfo qualityRewardsField, yellowPricingField;
        private static object donationPlugin;
        /// <summary>
        /// viewerBody is private on PurchaseInteraction; the hologram postfix reads it to learn who
        /// is looking at the altar.
        /// </summary>
        private static readonly FieldInfo purchaseViewerBody = AccessTools.Field(
            typeof(PurchaseInteraction), "viewerBody");
        /// <summary>
        /// Keyed by player, with one entry each. A preview overwrites the entry and a finished
        /// purchase removes it, so a purchase can only replay the latest preview made since the
        /// previous purchase.
        /// </summary>
        private static readonly Dictionary<PlayerCharacterMasterController, CachedReward>
            displayedYellowRewards = new Dictionary<PlayerCharacterMasterController, CachedReward>();
        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            var ledgerType = AccessTools.TypeByName(
                "OlligameDonations.DonationLedger");
            var pricingType = AccessTools.TypeByName(
                "OlligameDonations.YellowDonationPrices");
            var voidType = AccessTools.TypeByName(
                "OlligameDonations.VoidDonation");
            var qualityType = AccessTools.TypeByName(
                "OlligameDonations.DonationQuality");
            var yellowManagerType = AccessTools.TypeByName(
                "BazaarIsMyHaven.BazaarDonate");
            var displayType = AccessTools.TypeByName(
                "BazaarIsMyHaven.DonationRewardDisplay");
            // Each member resolves to null when its owner type is absent, and every hook checks
            // for null before using it.
            yellowLedgerField = pricingType == null
                ? null
                : AccessTools.Field(pricingType, "ledger");
            ledgerCanDonate = ledgerType == null
                ? null
                : AccessTools.Method(ledgerType, "CanDonate");
            ledgerPrice = ledgerType == null
                ? null
                : AccessTools.Method(ledgerType, "Price");
            playerKey = voidType == null
                ? null
                : AccessTools.Method(voidType, "Key");
            qualityApply = qualityType == null
                ? null
                : AccessTools.Method(qualityType, "Apply");
            qualityRewardsField = voidType == null
                ? null
                : AccessTools.Field(voidType, "qualityRewards");
            yellowPricingField = voidType == null
                ? null
                : AccessTools.Field(voidType, "yellowPricing");
            PatchPostfix(harmony, pricingType, "CanGetReward",
                nameof(UseLedgerForYellowEligibility));
            // While ShowNextReward runs, displayPlayer holds the previewing player, which lets the
            // TryGetReward postfix know whose preview to cache.
            PatchPrefixPostfix(harmony, displayType, "ShowNextReward",
                nameof(BeginYellowDisplay), nameof(EndYellowDisplay));
            // The purchase handler brackets the TryGetReward call made during a buy, so the prefix
            // below can serve the cached preview instead of rolling a new reward.
            PatchPrefixPostfix(harmony, yellowManagerType,
                "PurchaseInteraction_OnInteractionBegin",
                nameof(BeginYellowPurchase), nameof(EndYellowPurchase));
            PatchPrefixPostfix(harmony, yellowManagerType, "TryGetReward",
                nameof(UseDisplayedReward), nameof(CacheDisplayedReward));
            // Prefix only: returning false skips Apply when the reward was replayed from a preview
            // that already carries its Quality.
            PatchPrefixPostfix(harmony, qualityType, "Apply",
                nameof(KeepDisplayedQuality), null);
            // The prefix swaps cost in for the duration of the call, and the postfix restores it
            // from __state.
            PatchPrefixPostfix(harmony, typeof(PurchaseInteraction),
                "GetContextString",
                nameof(UsePersonalYellowPriceForContext),
                nameof(RestoreYellowPriceAfterContext));
            PatchPrefixPostfix(harmony, typeof(PurchaseInteraction),
                "UpdateHologramContent", null,
                nameof(UsePersonalYellowPriceForHologram));
            var paymentType = AccessTools.TypeByName(
                "OlligameDonations.BazaarPaymentFix");
            var payMethod = paymentType == null
                ? null : AccessTools.Method(paymentType, "Pay");
            if (payMethod != null)
            {
                // This is a skipping prefix: when it returns false, the original Pay does not run
                // and __result is the payment.
                harmony.Patch(payMethod, prefix: new HarmonyMethod(
                    typeof(DonationCompatibility), nameof(PayVoidDonationWithCustomScrap)));
                log.LogInfo("VOID_DONATION_SCRAP_READY: permanent Void Scrap is prioritized " +
                            "before ordinary Void items.");
            }
            else log.LogWarning("VOID_DONATION_SCRAP_BLOCKED: BazaarPaymentFix.Pay was " +
                                "not found.");
        }

        private static void UsePersonalYellowPriceForContext(
            PurchaseInteraction __instance, Interactor __0, out int __state)
        {
            // The original cost is saved before anything else, so the postfix always restores it.
            // Example: with a stored cost of 5 and a ledger price of 3, the prompt shows 3 and
            // cost goes back to 5 afterwards.
            __state = __instance == null ? 0 : __instance.cost;
            if (__instance != null && TryGetYellowPrice(__instance, __0, out int price))
                __instance.cost = price;
        }

        private static void RestoreYellowPriceAfterContext(
            PurchaseInteraction __instance, int __state)
        {
            if (__instance != null) __instance.cost = __state;
        }

        private static void UsePersonalYellowPriceForHologram(
            PurchaseInteraction __instance, GameObject __0)
        {
            if (__instance == null || __0 == null) return;
            // When nobody is viewing, body and viewer are null, TryGetYellowPrice returns false
            // and the hologram keeps its default value.
            var body = purchaseViewerBody?.GetValue(__instance) as CharacterBody;
            var viewer = body != null ? body.GetComponent<Interactor>() : null;
            if (!TryGetYellowPrice(__instance, viewer, out int price)) return;
            var hologram = __0.GetComponent<CostHologramContent>();
            if (hologram != null) hologram.displayValue = price;
        }

        /// <summary>
        /// Applies only to objects that carry the reward display component. The price comes from
        /// the ledger's Price method, called with the player's key from Key and the literal 3. A
        /// result that is not positive counts as no price, so the stored cost stays in use.
        /// </summary>
        private static bool TryGetYellowPrice(
            PurchaseInteraction purchase, Interactor viewer, out int price)
        {
            price = 0;
            var displayType =
                AccessTools.TypeByName("BazaarIsMyHaven.DonationRewardDisplay");
            if (purchase == null || displayType == null ||
                purchase.GetComponent(displayType) == null || viewer == null ||
                yellowPricingField == null || yellowLedgerField == null ||
                ledgerPrice == null || playerKey == null)
                return false;
            var viewerBody = viewer.GetComponent<CharacterBody>();
            var master = viewerBody != null ? viewerBody.master : null;
            var player = master != null ? master.playerCharacterMasterController : null;
            // Players without a network user get no personal price.
            if (player == null || player.networkUser == null) return false;
            var donationPlugin = GetDonationPlugin();
            var pricing = donationPlugin != null
                ? yellowPricingField.GetValue(donationPlugin) : null;
            var ledger = pricing != null ? yellowLedgerField.GetValue(pricing) : null;
            var key = playerKey.Invoke(null, new object[] { player }) as string;
            if (ledger == null || string.IsNullOrEmpty(key)) return false;
            price = (int)ledgerPrice.Invoke(ledger, new object[] { key, 3 });
            return price > 0;
        }

        /// <summary>
        /// Either patch name may be null or empty, which attaches only the other side. A missing
        /// target logs a warning and returns, so the other patches still install.
        /// </summary>
        private static void PatchPrefixPostfix(Harmony harmony, Type type, string methodName,
            string prefixName, string postfixName)
        {
            var original = type == null
                ? null
                : AccessTools.Method(type, methodName);
            if (original == null)
            {
                log.LogWarning("Donation reward synchronization target unavailable: " +
                    (type?.FullName ?? "<missing>") + "." + methodName);
                return;
            }
            var prefix = string.IsNullOrEmpty(prefixName) ? null
                : new HarmonyMethod(typeof(DonationCompatibility), prefixName);
            var postfix = string.IsNullOrEmpty(postfixName) ? null
                : new HarmonyMethod(typeof(DonationCompatibility), postfixName);
            harmony.Patch(original, prefix: prefix, postfix: postfix);
        }

        /// <summary>
        /// These fields are set by the outer prefixes and read by nested hooks on the same thread.
        /// They act as scoped flags, not as persistent state.
        /// </summary>
        [ThreadStatic] private static PlayerCharacterMasterController displayPlayer;
        [ThreadStatic] private static PlayerCharacterMasterController buyingPlayer;
        [ThreadStatic] private static bool servedDisplayedReward;
        [ThreadStatic] private static bool applyingDisplayQuality;

        private static void BeginYellowDisplay(PlayerCharacterMasterController __0)
        {
            displayPlayer = __0;
        }

        private static void EndYellowDisplay()
        {
            displayPlayer = null;
        }

        /// <summary>
        /// Both fields are reset first so values left over from an earlier purchase cannot leak
        /// into this one. A buyer is recorded only when the object has the reward display
        /// component; otherwise UseDisplayedReward falls through to the original.
        /// </summary>
        private static void BeginYellowPurchase(PurchaseInteraction __1,
            Interactor __2)
        {
            buyingPlayer = null;
            servedDisplayedReward = false;
            if (__1 == null || __2 == null || __1.GetComponent(
                AccessTools.TypeByName("BazaarIsMyHaven.DonationRewardDisplay")) == null)
                return;
            var body = __2.GetComponent<CharacterBody>();
            if (body != null && body.master != null) buyingPlayer = body.master.playerCharacterMasterController;
        }

        private static void EndYellowPurchase()
        {
            // The entry is dropped whether or not it was replayed, so the next purchase needs a
            // fresh preview.
            if (buyingPlayer != null) displayedYellowRewards.Remove(buyingPlayer);
            buyingPlayer = null;
            servedDisplayedReward = false;
        }

        /// <summary>
        /// The cached reward is replayed only when the donation count matches the count at preview
        /// time. Example: a preview cached at count 2 and a buy at count 3 lets the original roll a
        /// new reward. On a match, a copy is handed out so later edits leave the cache intact, and
        /// false skips the original.
        /// </summary>
        private static bool UseDisplayedReward(int __1,
            ref Dictionary<PickupIndex, int> __2, ref int __3, ref bool __result)
        {
            if (buyingPlayer == null ||
                !displayedYellowRewards.TryGetValue(buyingPlayer,
                    out var cached) || cached.DonationCount != __1)
                return true;
            __2 = Clone(cached.Pickups);
            __3 = cached.ItemAmount;
            __result = __2 != null && __2.Count > 0;
            // Set only when a non-empty reward was served; this makes KeepDisplayedQuality skip
            // Apply for this purchase.
            servedDisplayedReward = __result;
            return false;
        }

        /// <summary>
        /// Runs after every TryGetReward but caches only during a preview, when displayPlayer is
        /// set and the result is a successful, non-empty reward. Quality is applied before the copy
        /// is stored, so the cache holds the graded reward.
        /// </summary>
        private static void CacheDisplayedReward(int __1,
            ref Dictionary<PickupIndex, int> __2, ref int __3, bool __result)
        {
            if (displayPlayer == null || !__result || __2 == null || __2.Count == 0)
                return;
            ApplyQualityToDisplayedReward(__2);
            displayedYellowRewards[displayPlayer] = new CachedReward
            {
                DonationCount = __1, ItemAmount = __3, Pickups = Clone(__2),
            };
        }

        // A reward replayed from the player's cached preview already carries its Quality.
        private static bool KeepDisplayedQuality()
        {
            // Apply proceeds during the preview's own call or for a freshly rolled reward, and it
            // is skipped only for a replayed one.
            return applyingDisplayQuality || !servedDisplayedReward;
        }

        private static void ApplyQualityToDisplayedReward(
            Dictionary<PickupIndex, int> reward)
        {
            if (qualityApply == null || qualityRewardsField == null) return;
            try
            {
                if (donationPlugin == null) donationPlugin = GetDonationPlugin();
                var engine = donationPlugin != null
                    ? qualityRewardsField.GetValue(donationPlugin) : null;
                if (engine == null) return;
                // Set just before the invoke so KeepDisplayedQuality lets this call through; the
                // finally block clears it even when Apply throws.
                applyingDisplayQuality = true;
                qualityApply.Invoke(engine, new object[] { reward });
            }
            catch (Exception e)
            {
                log.LogError("Yellow donation preview Quality synchronization failed: " + e);
            }
            finally { applyingDisplayQuality = false; }
        }

        private static object GetDonationPlugin()
        {
            // The first instance found is kept. A failed search leaves null, so the search is
            // tried again on the next call.
            if (donationPlugin != null) return donationPlugin;
            var voidType = AccessTools.TypeByName("OlligameDonations.VoidDonation");
            // Returns a loaded instance of that type, or null if none exists at the time of the
            // call.
            donationPlugin = voidType != null ? UnityEngine.Object.FindObjectOfType(voidType) : null;
            return donationPlugin;
        }

        private static Dictionary<PickupIndex, int> Clone(Dictionary<PickupIndex, int> source)
        {
            return source == null ? null : new Dictionary<PickupIndex, int>(source);
        }

        /// <summary>
        /// Unlike PatchPrefixPostfix, this also checks that the named patch method exists before
        /// patching.
        /// </summary>
        private static void PatchPostfix(Harmony harmony, Type type, string methodName,
            string patchName)
        {
            var original = type == null
                ? null
                : AccessTools.Method(type, methodName);
            var postfix = AccessTools.Method(
                typeof(DonationCompatibility), patchName);
            if (original == null || postfix == null)
            {
                log.LogWarning("Donation compatibility target unavailable: " +
                    (type?.FullName ?? "<missing>") + "." + methodName);
                return;
            }
            harmony.Patch(original, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>
        /// Replaces the original answer entirely with the ledger's CanDonate for the player's key.
        /// A missing member, a player without a network user, an empty key or any exception yields
        /// false, so the donation is refused rather than allowed.
        /// </summary>
        private static void UseLedgerForYellowEligibility(
            object __instance, PlayerCharacterMasterController player,
            ref bool __result)
        {
            try
            {
                if (__instance == null || player == null || player.networkUser == null ||
                    yellowLedgerField == null || ledgerCanDonate == null ||
                    playerKey == null)
                {
                    __result = false;
                    return;
                }
                var ledger = yellowLedgerField.GetValue(__instance);
                var key = playerKey.Invoke(null, new object[] { player }) as string;
                __result = ledger != null && !String.IsNullOrEmpty(key) &&
                    (bool)ledgerCanDonate.Invoke(ledger, new object[] { key });
            }
            catch (Exception e)
            {
                __result = false;
                log.LogError("Yellow donation ledger eligibility failed closed: " + e);
            }
        }

        private static bool PayVoidDonationWithCustomScrap(int cost,
            Interactor activator, GameObject purchased, Xoroshiro128Plus rng,
            ItemIndex avoided, ref CostTypeDef.PayCostResults __result)
        {
            // Returning true leaves payment to the original Pay whenever this path doesn't apply:
            // on a client, at zero cost, or when the object is not a Void donation altar.
            if (!NetworkServer.active || cost <= 0 || !IsVoidDonationAltar(purchased))
                return true;
            var body = activator != null ? activator.GetComponent<CharacterBody>() : null;
            var inventory = body ? body.inventory : null;
            if (!inventory) return true;
            // This is the count of payable custom Void Scrap; with none, the original payment runs
            // unchanged.
            int scrapCount = ScrapRuntimeRegistry.CountPayable(inventory, ScrapPool.Void);
            if (scrapCount <= 0) return true;

            var voidCandidates = new List<ItemIndex>();
            foreach (var def in ItemCatalog.allItemDefs)
            {
                // Candidates exclude the avoided item, registered custom scrap (already counted
                // above), non-Void tiers and unremovable items.
                if (!def || def.itemIndex == avoided ||
                    ScrapRuntimeRegistry.TryDescribe(def.itemIndex, out _) ||
                    def.tier != ItemTier.VoidTier1 && def.tier != ItemTier.VoidTier2 &&
                    def.tier != ItemTier.VoidTier3 || !def.canRemove) continue;
                int count = inventory.GetItemCountPermanent(def.itemIndex);
                // One entry per permanent stack, so the random draw below is weighted by how many
                // of each item the player holds.
                for (int i = 0; i < count; i++) voidCandidates.Add(def.itemIndex);
            }
            // Affordability is checked before anything is removed, so a payment never stops
            // halfway. Example: a cost of 3 with 1 scrap and 1 Void item leaves payment to the
            // original.
            if (scrapCount + voidCandidates.Count < cost) return true;

            var result = new CostTypeDef.PayCostResults();
            int required = cost;
            // Scrap is consumed one unit per loop pass. Example: a cost of 3 with 2 scrap takes
            // both scrap, then 1 random Void item.
            while (required > 0 && ScrapRuntimeRegistry.TryPayAnyGrade(inventory,
                ScrapPool.Void, out var scrap))
            {
                RecordTaken(result, scrap.itemIndex);
                required--;
            }
            while (required > 0)
            {
                // Without an rng, the first remaining candidate is taken. Removing the picked
                // entry means an item is never drawn more times than it is held.
                int index = rng == null ? 0
                    : (int)(rng.nextUlong % (ulong)voidCandidates.Count);
                var taken = voidCandidates[index];
                voidCandidates.RemoveAt(index);
                inventory.RemoveItemPermanent(taken);
                RecordTaken(result, taken);
                required--;
            }
            __result = result;
            log.LogInfo("VOID_DONATION_SCRAP_PAYMENT: paid " + cost +
                        " item(s); custom Void Scrap was prioritized before ordinary Void " +
                        "items.");
            return false;
        }

        /// <summary>
        /// Each call records one permanent stack, so an item taken twice appears as two separate
        /// additions.
        /// </summary>
        private static void RecordTaken(CostTypeDef.PayCostResults result, ItemIndex item)
        {
            var values = Inventory.ItemAndStackValues.Create()
                .WithItemIndex(item);
            values.stackValues.permanentStacks = 1;
            values.stackValues.totalStacks = 1;
            result.AddTakenItems(ref values);
        }

        /// <summary>
        /// Matches when the localized name contains "Void Donation" or the object name contains
        /// "Donate", ignoring case.
        /// </summary>
        private static bool IsVoidDonationAltar(GameObject purchased)
        {
            var purchase = purchased != null
                ? purchased.GetComponent<PurchaseInteraction>() : null;
            if (!purchase) return false;
            return (Language.GetString(purchase.displayNameToken) ?? String.Empty)
                       .IndexOf("Void Donation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   purchased.name.IndexOf("Donate", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// DonationCount ties a cached preview to the donation count it was rolled for, and
        /// ItemAmount and Pickups are replayed as they were.
        /// </summary>
        private sealed class CachedReward
        {
            internal int DonationCount;
            internal int ItemAmount;
            internal Dictionary<PickupIndex, int> Pickups;
        }
    }
}
