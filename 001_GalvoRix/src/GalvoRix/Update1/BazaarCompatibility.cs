/*
 * Changes how a donation altar and shop pings from other plugins behave, through Harmony patches,
 * a server scene event and reflection. Install adds a prefix that skips a reward display for void
 * altars, and wraps a ping handler with a prefix and a postfix. It also subscribes to scene
 * population, where void altars get recoloured text and lose their particles, lights and shadows;
 * Uninstall removes that subscription. The ping prefix briefly swaps the terminal's pickup for the
 * local player's instanced pickup, and the postfix puts the original back using a PingState passed
 * between them.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GalvoRix.Update1 {
    internal static class BazaarCompatibility {
        private static ManualLogSource log;
        private static Type instancedPurchaseType;
        private static MethodInfo getOrCreate;
        private static FieldInfo instancedPickup;
        private static FieldInfo terminalPickup;

        /// <summary>
        /// Carries the terminal and its original pickup from the prefix to the postfix through
        /// Harmony's __state. Changed stays false unless a swap happened, so the postfix writes
        /// back only in that case.
        /// </summary>
        private struct PingState {
            internal ShopTerminalBehavior Terminal;
            internal UniquePickup Original;
            internal bool Changed;
        }

        internal static void Install(Harmony harmony,
                ManualLogSource logger) {
            log = logger;
            Patch(harmony, "BazaarIsMyHaven.DonationRewardDisplay",
                "Apply", "SkipVoidAltarRewardDisplay", true);
            // ItemPinged gets both a prefix and a postfix, so the pickup swapped in before the
            // handler runs is restored after it.
            Patch(harmony, "LookingGlass.ItemStatsNameSpace.ItemStats",
                "ItemPinged", "BeforeLookingGlassPing", true);
            Patch(harmony, "LookingGlass.ItemStatsNameSpace.ItemStats",
                "ItemPinged", "AfterLookingGlassPing", false);
            SceneDirector.onPostPopulateSceneServer +=
                OptimizeVoidDonationAltar;

            instancedPurchaseType = AccessTools.TypeByName(
                "BazaarIsMyHaven.InstancedPurchase");
            getOrCreate = instancedPurchaseType == null ? null :
                AccessTools.Method(instancedPurchaseType, "GetOrCreate");
            // The pickup field is looked up on whatever type GetOrCreate returns, so that view
            // type is never named here. Any missing link leaves the later handles null.
            Type viewType = getOrCreate == null ? null :
                getOrCreate.ReturnType;
            instancedPickup = viewType == null ? null :
                AccessTools.Field(viewType, "pickup");
            terminalPickup = AccessTools.Field(
                typeof(ShopTerminalBehavior), "pickup");
        }

        internal static void Uninstall() {
            // This is an RoR2 static event, so cleanup is not optional.
            SceneDirector.onPostPopulateSceneServer -=
                OptimizeVoidDonationAltar;
        }

        /// <summary>
        /// The bool chooses prefix or postfix. A missing target or patch method is logged and
        /// skipped, so the remaining patches in Install are still attached.
        /// </summary>
        private static void Patch(Harmony harmony, string typeName,
                string methodName, string patchName, bool prefix) {
            Type target = AccessTools.TypeByName(typeName);
            MethodInfo original = target == null ? null :
                AccessTools.Method(target, methodName);
            MethodInfo patch = AccessTools.Method(
                typeof(BazaarCompatibility), patchName);
            if (original == null || patch == null) {
                log.LogWarning("Bazaar compatibility target unavailable: " +
                    typeName + "." + methodName);
                return;
            }
            harmony.Patch(original,
                prefix ? new HarmonyMethod(patch) : null,
                prefix ? null : new HarmonyMethod(patch));
        }

        /// <summary>
        /// Harmony prefix: returning true lets Apply run, and returning false skips it. Only an
        /// altar identified as a void donation altar is skipped; a null altar runs Apply unchanged.
        /// </summary>
        private static bool SkipVoidAltarRewardDisplay(GameObject altar) {
            if (altar == null) return true;
            if (!IsVoidDonationAltar(
                    altar.GetComponent<PurchaseInteraction>())) {
                return true;
            }
            log.LogInfo("Suppressed Void Donation reward-preview buds to " +
                "remove the Bazaar view-dependent rendering/network hot " +
                "path.");
            return false;
        }

        /// <summary>
        /// Matches when the raw token contains VOID_DONATION in any case, or when its localized
        /// text contains "Void Donation", so other void-themed purchasables stay untouched. A null
        /// purchase or an empty token never matches.
        /// </summary>
        private static bool IsVoidDonationAltar(
                PurchaseInteraction purchase) {
            if (purchase == null ||
                    string.IsNullOrEmpty(purchase.displayNameToken)) {
                return false;
            }
            string resolvedName = Language.GetString(
                purchase.displayNameToken);
            return purchase.displayNameToken.IndexOf("VOID_DONATION",
                       StringComparison.OrdinalIgnoreCase) >= 0 ||
                resolvedName.IndexOf("Void Donation",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OptimizeVoidDonationAltar(
                SceneDirector director) {
            // FindObjectsOfType returns only active objects, but the child searches below pass
            // true and so also change inactive children.
            PurchaseInteraction[] purchases = UnityEngine.Object
                .FindObjectsOfType<PurchaseInteraction>();
            foreach (PurchaseInteraction purchase in purchases) {
                if (!IsVoidDonationAltar(purchase)) continue;

                foreach (TMP_Text text in purchase
                        .GetComponentsInChildren<TMP_Text>(true)) {
                    text.color = new Color(1f, 0.22f, 0.72f, 1f);
                }
                foreach (ParticleSystem effect in purchase
                        .GetComponentsInChildren<ParticleSystem>(true)) {
                    // Passing true stops child systems too, and StopEmittingAndClear also removes
                    // particles already emitted.
                    effect.Stop(true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                foreach (Light altarLight in purchase
                        .GetComponentsInChildren<Light>(true)) {
                    altarLight.enabled = false;
                }
                foreach (Renderer renderer in purchase
                        .GetComponentsInChildren<Renderer>(true)) {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
                log.LogInfo("VOID_ALTAR_OPTIMIZED: pink text applied; " +
                    "local particles, lights and realtime shadows disabled.");
            }
        }

        private static void BeforeLookingGlassPing(
                ref PingerController.PingInfo newPingInfo,
                out PingState __state) {
            __state = default(PingState);
            try {
                GameObject terminalObject = newPingInfo.targetGameObject;
                ShopTerminalBehavior terminal = terminalObject == null ? null :
                    terminalObject.GetComponent<ShopTerminalBehavior>();
                // A non-terminal target or any missing reflection handle leaves __state at its
                // default, so the postfix restores nothing.
                if (terminal == null || instancedPurchaseType == null ||
                        getOrCreate == null || instancedPickup == null ||
                        terminalPickup == null) {
                    return;
                }

                Component view = terminalObject.GetComponent(
                    instancedPurchaseType);
                // Only the first local user's master is used, so with several local players the
                // ping shows the first user's pickup.
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                PlayerCharacterMasterController master = localUser == null ||
                        localUser.cachedMaster == null
                    ? null
                    : localUser.cachedMaster.playerCharacterMasterController;
                if (view == null || master == null) return;

                // GetOrCreate is invoked on the terminal's view with that master; the returned
                // object's pickup field holds the player's own item.
                object identity = getOrCreate.Invoke(view, new object[] { master });
                if (identity == null) return;
                UniquePickup playerIdentity = (UniquePickup)instancedPickup
                    .GetValue(identity);
                UniquePickup serverIdentity = (UniquePickup)terminalPickup
                    .GetValue(terminal);
                // There is no swap when the player has no pickup or already sees the terminal's
                // own pickup, so Changed stays false.
                if (playerIdentity.pickupIndex == PickupIndex.none ||
                        playerIdentity.Equals(serverIdentity)) return;

                __state.Terminal = terminal;
                __state.Original = serverIdentity;
                __state.Changed = true;
                // Overwrites the terminal's pickup field only for the duration of ItemPinged; the
                // postfix writes it back.
                terminalPickup.SetValue(terminal, playerIdentity);
            } catch (Exception e) {
                log.LogError("Bazaar shop ping identity repair failed: " + e);
            }
        }

        private static void AfterLookingGlassPing(PingState __state) {
            // The Terminal check uses Unity's overload, so a terminal destroyed during the ping is
            // not written to.
            if (__state.Changed && __state.Terminal != null &&
                    terminalPickup != null) {
                terminalPickup.SetValue(__state.Terminal, __state.Original);
            }
        }
    }
}
