/*
 * Extends the game's Void item corruption to Quality-graded copies of items. After load it hooks
 * the global inventory-changed event. On the server, for each vanilla transformation whose Void
 * result the inventory holds in any grade, every graded copy of the original is queued to become
 * the same grade of the Void item, or its base version when that grade doesn't exist. A static
 * flag keeps the handler from re-entering while it runs.
 */
using BepInEx.Logging;
using HarmonyLib;
using ItemQualities;
using RoR2;
using RoR2.Items;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoRix.Update1
{
    internal static class QualityVoidCorruptionCompatibility
    {
        private static ManualLogSource log;
        /// <summary>
        /// Resolved by name through nameof on this field; if the lookup fails, the null-conditional
        /// call later does nothing.
        /// </summary>
        private static readonly MethodInfo TryQueueReplacement = AccessTools.Method(
            typeof(ContagiousItemManager), nameof(TryQueueReplacement));
        private static bool processing;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            RoR2Application.onLoad += Register;
        }

        internal static void Uninstall()
        {
            RoR2Application.onLoad -= Register;
            // Removes both subscriptions, whichever of them was made.
            Inventory.onInventoryChangedGlobal -= QueueQualityCorruptions;
        }

        private static void Register()
        {
            // Unsubscribing first means repeated onLoad calls still leave exactly one handler.
            Inventory.onInventoryChangedGlobal -= QueueQualityCorruptions;
            Inventory.onInventoryChangedGlobal += QueueQualityCorruptions;
            log.LogInfo("QUALITY_VOID_CORRUPTION_READY: Quality originals inherit vanilla " +
                        "Void transformations and preserve grade when the Void counterpart " +
                        "supports it.");
        }

        private static void QueueQualityCorruptions(Inventory inventory)
        {
            // The processing flag blocks re-entry if queuing replacements raises the inventory
            // event again while the handler is running.
            if (processing || !NetworkServer.active || !inventory ||
                Run.instance == null) return;

            processing = true;
            try
            {
                foreach (var transformation in
                         ContagiousItemManager.transformationInfos)
                {
                    if (!HasAnyVersion(inventory, transformation.transformedItem)) continue;
                    for (int gradeValue = (int)QualityTier.Uncommon;
                         gradeValue <= (int)QualityTier.Legendary; gradeValue++)
                    {
                        var grade = (QualityTier)gradeValue;
                        var originalVariant = QualityCatalog.GetItemIndexOfQuality(
                            transformation.originalItem, grade);
                        // The ungraded original is skipped because its index equals originalItem,
                        // and so are grades that don't exist or aren't held.
                        if (originalVariant == ItemIndex.None ||
                            originalVariant == transformation.originalItem ||
                            inventory.GetItemCountEffective(originalVariant) <= 0) continue;

                        var targetVariant = QualityCatalog.GetItemIndexOfQuality(
                            transformation.transformedItem, grade);
                        // Example: a graded original whose Void counterpart has no variant at that
                        // grade is queued to become the plain Void item.
                        if (targetVariant == ItemIndex.None)
                            targetVariant = transformation.transformedItem;
                        TryQueueReplacement?.Invoke(null, new object[]
                        {
                            inventory, originalVariant, targetVariant, false
                        });
                    }
                }
            }
            finally { processing = false; }
        }

        /// <summary>
        /// True when the base item or any graded variant is held, so corruption only spreads once
        /// the player owns the Void counterpart in some form.
        /// </summary>
        private static bool HasAnyVersion(Inventory inventory, ItemIndex transformed)
        {
            if (inventory.GetItemCountEffective(transformed) > 0) return true;
            for (int gradeValue = (int)QualityTier.Uncommon;
                 gradeValue <= (int)QualityTier.Legendary; gradeValue++)
            {
                var variant = QualityCatalog.GetItemIndexOfQuality(transformed,
                    (QualityTier)gradeValue);
                if (variant != ItemIndex.None && variant != transformed &&
                    inventory.GetItemCountEffective(variant) > 0) return true;
            }
            return false;
        }
    }
}
