/*
 * Lets the scrapper take void-tier items and quality-variant items, and gives custom scrap for
 * them straight into the player's inventory in place of the usual printed pickups. Install adds a
 * postfix to an external scrappability check so these items are accepted, and wraps BeginScrapping
 * with a prefix and a postfix. The prefix classifies the item into a scrap pool and grade, finds
 * the output item and the recipient's inventory, and records the pickup queue length in a
 * DirectScrapState. The postfix removes every queue entry added past that length and grants the
 * same number of custom scrap items, then pushes a transform notification.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GalvoRix;
using VanillaPPHallowedQuality;

namespace GalvoRix.Update1
{
    internal static class MarkForScrapCompatibility
    {
        /// <summary>
        /// These private members are read through reflection; if a lookup fails the field stays
        /// null and both BeginScrapping patches return early, so scrapping then behaves as it would
        /// without them.
        /// </summary>
        private static readonly FieldInfo interactorField = AccessTools.Field(typeof(ScrapperController), "interactor");
        /// <summary>
        /// This is the compiler-generated backing field of the pickupPrintQueue auto-property, so
        /// reading it returns the live list and any removal from it changes the scrapper's own
        /// queue.
        /// </summary>
        private static readonly FieldInfo queueField = AccessTools.Field(typeof(ScrapperController), "<pickupPrintQueue>k__BackingField");

        /// <summary>
        /// Handed from prefix to postfix through Harmony's __state parameter; a null state means
        /// this scrap is left to the normal scrapper path.
        /// </summary>
        private sealed class DirectScrapState
        {
            internal Inventory Inventory;
            internal CharacterMaster Master;
            internal ItemDef Input;
            internal ItemDef Output;
            /// <summary>
            /// Queue length before the original BeginScrapping ran; entries at this index and
            /// beyond are the ones that call added.
            /// </summary>
            internal int QueueCount;
        }

        internal static void Install(Harmony harmony)
        {
            // Resolved by name, so the scrap-marking mod needs no compile-time reference; if it is
            // absent, only an error is logged and its scrappability rules are left unchanged.
            Type itemUtils = AccessTools.TypeByName("MarkForScrap.Utils.ItemUtils");
            MethodInfo isScrappable = itemUtils == null ? null : AccessTools.Method(itemUtils, "IsScrappable");
            if (isScrappable != null)
            {
                harmony.Patch(isScrappable, postfix: new HarmonyMethod(typeof(MarkForScrapCompatibility),
                    nameof(AfterIsScrappable)));
                Plugin.Log.LogInfo("MARK_FOR_SCRAP_READY: patched MarkForScrap.Utils.ItemUtils.IsScrappable.");
            }
            else
            {
                Plugin.Log.LogError("MARK_FOR_SCRAP_BLOCKED: ItemUtils.IsScrappable was not found.");
            }

            // After the scrapper has queued its output, the custom scrap is granted directly
            // into inventory and the newly queued pickups are removed.
            MethodInfo beginScrapping = AccessTools.Method(typeof(ScrapperController), "BeginScrapping",
                new Type[] { typeof(UniquePickup) });
            if (beginScrapping != null)
            {
                harmony.Patch(beginScrapping,
                    prefix: new HarmonyMethod(typeof(MarkForScrapCompatibility), nameof(BeforeBeginScrapping)),
                    postfix: new HarmonyMethod(typeof(MarkForScrapCompatibility), nameof(AfterBeginScrapping)));
                Plugin.Log.LogInfo("SCRAPPER_CONVERSION_READY: custom Hallowed/Void Scrap is granted directly to inventory; its pickup droplet is suppressed.");
            }
            else
            {
                Plugin.Log.LogError("SCRAPPER_CONVERSION_BLOCKED: BeginScrapping(UniquePickup) was not found.");
            }

        }


        private static void BeforeBeginScrapping(ScrapperController __instance, UniquePickup pickupToTake,
            out DirectScrapState __state)
        {
            // Harmony requires the out state to be set on every path, and the early returns rely
            // on this null.
            __state = null;
            // Inventory and queue changes are made only on the server.
            if (!NetworkServer.active || __instance == null)
            {
                return;
            }

            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex);
            ItemDef input = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
            ScrapRegistration.ScrapPool pool;
            ScrapRegistration.ScrapGrade grade;
            if (!TryClassify(input, out pool, out grade))
            {
                return;
            }

            ItemDef output = ScrapRuntimeRegistry.Find(pool, ScrapRegistration.ScrapForm.Standard, grade);
            Interactor interactor = interactorField == null ? null : interactorField.GetValue(__instance) as Interactor;
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            Inventory inventory = body ? body.inventory : null;
            List<UniquePickup> queue = queueField == null ? null : queueField.GetValue(__instance) as List<UniquePickup>;
            // If the output scrap, inventory or queue can't be found, no state is recorded and the
            // original output is kept.
            if (!output || !inventory || queue == null)
            {
                return;
            }
            __state = new DirectScrapState { Inventory = inventory, Master = body.master,
                Input = input, Output = output, QueueCount = queue.Count };
        }

        private static void AfterBeginScrapping(ScrapperController __instance, DirectScrapState __state)
        {
            if (!NetworkServer.active || __instance == null || __state == null || !__state.Inventory)
            {
                return;
            }
            List<UniquePickup> queue = queueField == null ? null : queueField.GetValue(__instance) as List<UniquePickup>;
            if (queue == null)
            {
                return;
            }

            // Example: the queue holds 2 entries before and 5 after, so count is 3; if the call
            // queued nothing, count is still 1, so one scrap is always granted.
            int count = Math.Max(1, queue.Count - __state.QueueCount);
            // Trimming from the tail keeps the entries below QueueCount that existed before this
            // call.
            while (queue.Count > __state.QueueCount)
            {
                queue.RemoveAt(queue.Count - 1);
            }
            __state.Inventory.GiveItemPermanent(__state.Output.itemIndex, count);
            if (__state.Master)
            {
                CharacterMasterNotificationQueue.PushItemTransformNotification(__state.Master,
                    __state.Input.itemIndex, __state.Output.itemIndex,
                    CharacterMasterNotificationQueue.TransformationType.Default);
            }
            Plugin.Log.LogInfo("SCRAPPER_DIRECT_INVENTORY: " + __state.Input.name + " -> " + count + "x " + __state.Output.name);
        }

        private static bool TryClassify(ItemDef item, out ScrapRegistration.ScrapPool pool, out ScrapRegistration.ScrapGrade grade)
        {
            // Out parameters need values even when false is returned; callers ignore them in that
            // case.
            pool = ScrapRegistration.ScrapPool.Void;
            grade = ScrapRegistration.ScrapGrade.Normal;
            if (!item)
            {
                return false;
            }

            // The grade follows the item's own quality tier, e.g. Rare gives Rare; any tier not
            // listed, including none, gives Normal.
            ItemQualities.QualityTier quality = ItemQualities.QualityCatalog.GetQualityTier(item.itemIndex);
            switch (quality)
            {
                case ItemQualities.QualityTier.Uncommon: grade = ScrapRegistration.ScrapGrade.Uncommon; break;
                case ItemQualities.QualityTier.Rare: grade = ScrapRegistration.ScrapGrade.Rare; break;
                case ItemQualities.QualityTier.Epic: grade = ScrapRegistration.ScrapGrade.Epic; break;
                case ItemQualities.QualityTier.Legendary: grade = ScrapRegistration.ScrapGrade.Legendary; break;
                default: grade = ScrapRegistration.ScrapGrade.Normal; break;
            }
            // Void tiers are checked before the quality groups, so a void item that is also in a
            // group always goes to the Void pool.
            if (item.tier == ItemTier.VoidTier1 || item.tier == ItemTier.VoidTier2 || item.tier == ItemTier.VoidTier3)
            {
                pool = ScrapRegistration.ScrapPool.Void;
                return true;
            }

            foreach (KeyValuePair<string, ItemQualities.ItemQualityGroup> pair in QualityVariants.Groups)
            {
                // Keys starting with "Hex:" and null groups are skipped; an item matching a
                // group's base index or any of its four tier indices goes to the Hallowed pool.
                if (pair.Key.StartsWith("Hex:", StringComparison.Ordinal) || pair.Value == null)
                {
                    continue;
                }
                ItemQualities.ItemQualityGroup group = pair.Value;
                if (item.itemIndex == group.BaseItemIndex ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Uncommon) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Rare) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Epic) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Legendary))
                {
                    pool = ScrapRegistration.ScrapPool.Hallowed;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only widens the result: an item that is already scrappable is never turned down, and
        /// unknown input leaves false unchanged.
        /// </summary>
        private static void AfterIsScrappable(object[] __args, ref bool __result)
        {
            if (__result || __args == null || __args.Length == 0)
            {
                return;
            }

            ItemDef item = __args[0] as ItemDef;
            // The first argument may be an ItemDef or a boxed ItemIndex, so both forms are
            // resolved to an ItemDef.
            if (!item && __args[0] is ItemIndex itemIndex)
            {
                item = ItemCatalog.GetItemDef(itemIndex);
            }
            if (!item)
            {
                return;
            }

            if (item.tier == ItemTier.VoidTier1 || item.tier == ItemTier.VoidTier2 || item.tier == ItemTier.VoidTier3)
            {
                __result = true;
                return;
            }

            // These are the same void and group tests as TryClassify, so every item accepted here
            // also gets a pool and grade there when it is scrapped.
            foreach (KeyValuePair<string, ItemQualities.ItemQualityGroup> pair in QualityVariants.Groups)
            {
                if (pair.Key.StartsWith("Hex:", StringComparison.Ordinal))
                {
                    continue;
                }
                ItemQualities.ItemQualityGroup group = pair.Value;
                if (group == null)
                {
                    continue;
                }

                if (item.itemIndex == group.BaseItemIndex ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Uncommon) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Rare) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Epic) ||
                    item.itemIndex == group.GetItemIndex(ItemQualities.QualityTier.Legendary))
                {
                    __result = true;
                    return;
                }
            }
        }
    }
}
