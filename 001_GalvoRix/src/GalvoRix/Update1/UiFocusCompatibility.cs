/*
 * Clears UI selection when overlay panels close and changes a debrief panel's tracker setting,
 * using Harmony postfixes on types looked up by name at runtime. Install must run first, because
 * it stores the logger that every postfix and warning uses. Each postfix is attached only if both
 * its target and its own method resolve. The three reflected members are resolved once, when the
 * class loads, and may be null, so each postfix checks them and catches its own exceptions. Focus
 * is released only when the selected object lies inside the closing panel's hierarchy.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GalvoRix.Update1 {
    internal static class UiFocusCompatibility {
        private static ManualLogSource log;
        /// <summary>
        /// Null when the debrief type or its field is missing, in which case both cursor-holder
        /// postfixes return without doing anything.
        /// </summary>
        private static readonly FieldInfo DebriefCursorHolder =
            AccessTools.Field(AccessTools.TypeByName(
                "StageDebrief.UI.DebriefPanel"), "cursorHolder");
        private static readonly PropertyInfo DebriefTracker =
            AccessTools.Property(AccessTools.TypeByName(
                "StageDebrief.StageDebriefPlugin"), "Tracker");
        private static readonly PropertyInfo FastRefresh =
            AccessTools.Property(AccessTools.TypeByName(
                "StageDebrief.Tracking.RunTracker"), "FastRefresh");

        internal static void Install(Harmony harmony, ManualLogSource logger) {
            log = logger;
            PatchPostfix(harmony, "StageDebrief.UI.DebriefPanel",
                "SetInteractive", "AfterDebriefInteractive");
            PatchPostfix(harmony, "StageDebrief.UI.DebriefPanel",
                "Show", "AfterDebriefShown");
            PatchPostfix(harmony, "StageDebrief.UI.DebriefPanel",
                "Hide", "AfterDebriefHide");
            PatchPostfix(harmony, "RoR2.UI.ScoreboardController",
                "OnDisable", "AfterScoreboardDisabled");
        }

        /// <summary>
        /// The postfix is found by name among this class's private methods, so renaming one without
        /// updating its string leaves the target unpatched, with only a warning logged.
        /// </summary>
        private static void PatchPostfix(Harmony harmony, string typeName,
                string methodName, string patchName) {
            Type target = AccessTools.TypeByName(typeName);
            MethodInfo original = target == null ? null :
                AccessTools.Method(target, methodName);
            MethodInfo patch = AccessTools.Method(
                typeof(UiFocusCompatibility), patchName);
            if (original == null || patch == null) {
                log.LogWarning("UI focus compatibility target unavailable: " +
                    typeName + "." + methodName);
                return;
            }
            harmony.Patch(original, postfix: new HarmonyMethod(patch));
        }

        /// <summary>
        /// Harmony passes the patched method's first argument as __0; focus inside the cursor
        /// holder is released only when that value is false.
        /// </summary>
        private static void AfterDebriefInteractive(object __instance,
                bool __0) {
            try {
                GameObject holder = DebriefCursorHolder == null ? null :
                    DebriefCursorHolder.GetValue(__instance) as GameObject;
                if (holder == null) return;
                if (!__0) ReleaseSelectionInside(holder.transform);
            } catch (Exception e) {
                log.LogError(
                    "Stage Debrief cursor ownership repair failed: " + e);
            }
        }

        /// <summary>
        /// __3 is the fourth argument of Show, and only when it is true is FastRefresh set to
        /// false; Tracker is a static property, hence the null target.
        /// </summary>
        private static void AfterDebriefShown(bool __3) {
            if (!__3 || DebriefTracker == null || FastRefresh == null) return;
            try {
                object tracker = DebriefTracker.GetValue(null, null);
                if (tracker != null) FastRefresh.SetValue(tracker, false, null);
            } catch (Exception e) {
                log.LogError(
                    "Stage Debrief completed-stage refresh repair failed: " + e);
            }
        }

        private static void AfterDebriefHide(object __instance) {
            try {
                GameObject holder = DebriefCursorHolder == null ? null :
                    DebriefCursorHolder.GetValue(__instance) as GameObject;
                if (holder != null) ReleaseSelectionInside(holder.transform);
            } catch (Exception e) {
                log.LogError("Stage Debrief focus release failed: " + e);
            }
        }

        private static void AfterScoreboardDisabled(object __instance) {
            // The bare `component` test uses Unity's bool overload, so a destroyed scoreboard is
            // skipped as well as a non-component instance.
            if (__instance is Component component && component)
                ReleaseSelectionInside(component.transform);
        }

        private static void ReleaseSelectionInside(Transform closedRoot) {
            EventSystem events = EventSystem.current;
            GameObject selected = events == null ? null :
                events.currentSelectedGameObject;
            // IsChildOf is also true for closedRoot itself, so a selected panel root is cleared
            // too, while a selection in any other hierarchy is left untouched.
            if (selected == null || !selected.transform.IsChildOf(closedRoot)) {
                return;
            }
            events.SetSelectedGameObject(null);
        }
    }
}
