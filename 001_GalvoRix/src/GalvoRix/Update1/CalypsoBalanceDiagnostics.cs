/*
 * Checks at load that a difficulty definition owned by another plugin, and an item-scaling config
 * entry, still hold their expected values, and only logs the result. Validate finds the owning
 * plugin instance among the loaded BepInEx plugins, reads its definition by reflection and
 * compares scalingValue with 4.5. It then reads a static config entry and compares it with 1.0.
 * Both comparisons allow a 0.001 tolerance, and any exception is caught and logged so a renamed
 * member never stops loading.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace GalvoRix.Update1 {
    internal static class CalypsoBalanceDiagnostics {
        private const float OriginalScalingValue = 4.5f;

        internal static void Validate(ManualLogSource log) {
            try {
                Type sunnyBase = AccessTools.TypeByName(
                    "FeedbackSunnyDifficulty.Base");
                object sunny = FindPluginInstance(sunnyBase);
                FieldInfo definitionField = sunnyBase == null ? null :
                    AccessTools.Field(sunnyBase, "calypsoDifficultyDef");
                DifficultyDef definition = sunny == null ||
                    definitionField == null
                        ? null
                        : definitionField.GetValue(sunny) as DifficultyDef;
                // Returning here also skips the multiplier check below, so neither value is
                // reported when the definition is missing.
                if (definition == null) {
                    log.LogWarning("Calypso balance validation deferred: " +
                        "difficulty definition was not available.");
                    return;
                }

                // Example: 4.5004 differs by 0.0004 and passes, while 4.6 differs by 0.1 and logs
                // an error.
                if (Math.Abs(definition.scalingValue - OriginalScalingValue) >
                        0.001f) {
                    log.LogError("Calypso definition changed: expected " +
                        "scalingValue 4.5, found " +
                        definition.scalingValue + ".");
                } else {
                    log.LogInfo("Calypso definition validated at original " +
                        "scalingValue 4.5.");
                }

                Type itemConfigs = AccessTools.TypeByName(
                    "ItemQualities.Configs+General");
                PropertyInfo difficultyMultiplierProperty = itemConfigs == null
                    ? null
                    : AccessTools.Property(itemConfigs,
                        "DifficultyCoefficientMultiplier");
                ConfigEntry<float> difficultyMultiplier =
                    difficultyMultiplierProperty == null
                        ? null
                        : difficultyMultiplierProperty.GetValue(null, null)
                            as ConfigEntry<float>;
                // If the config type, property or entry is missing, neither branch runs and
                // nothing is logged about the multiplier.
                if (difficultyMultiplier != null &&
                        Math.Abs(difficultyMultiplier.Value - 1.0f) > 0.001f) {
                    log.LogError(
                        "ItemQualities is inflating Calypso: Difficulty " +
                        "Multiplier is " + difficultyMultiplier.Value +
                        ", expected 1.0 for Update 1 balance.");
                } else if (difficultyMultiplier != null) {
                    log.LogInfo("ItemQualities difficulty multiplier " +
                        "validated at 1.0; Calypso global scaling is not " +
                        "inflated.");
                }
            } catch (Exception e) {
                log.LogError("Calypso balance validation failed: " + e);
            }
        }

        /// <summary>
        /// Returns the first loaded plugin whose instance is pluginType or a subtype. The order
        /// follows the plugin dictionary, so this code does not decide which of several matches is
        /// returned.
        /// </summary>
        private static object FindPluginInstance(Type pluginType) {
            if (pluginType == null) return null;
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values) {
                if (plugin != null && plugin.Instance != null &&
                        pluginType.IsInstanceOfType(plugin.Instance)) {
                    return plugin.Instance;
                }
            }
            return null;
        }
    }
}
