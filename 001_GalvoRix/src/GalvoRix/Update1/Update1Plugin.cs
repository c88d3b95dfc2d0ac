/*
 * Plugin entry point that requires MoreMountains, installs several compatibility patches on a
 * single Harmony instance, and resets the MoreMountains counters when a server run starts and
 * again when that run is destroyed. resetRun ties the reset to one run. OnDestroy detaches the
 * same handlers and removes every patch made under this Harmony id.
 */
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace GalvoRix.Update1
{
    [BepInDependency("shbones.MoreMountains", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Update1Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.pelvelia.GalvoRix.Update1";
        public const string Name = "Vanilla++ Update 1";
        public const string Version = "0.2.2";
        /// <summary>
        /// The run whose counters were last reset; it stops a repeated start event for the same run
        /// from resetting again.
        /// </summary>
        private RoR2.Run resetRun;
        private Harmony harmony;

        private void Awake()
        {
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            harmony = new Harmony(Guid);
            UiFocusCompatibility.Install(harmony, Logger);
            BazaarCompatibility.Install(harmony, Logger);
            DonationCompatibility.Install(harmony, Logger);
            QualityVoidCorruptionCompatibility.Install(Logger);
            ParallelQualityCompatibility.Install(harmony, Logger);
            RoR2Application.onLoad += ValidateCalypsoBalance;
            Logger.LogInfo("Update 1 compatibility runtime loaded; Update 2 adventure code is not compiled into this assembly.");
        }

        private void OnRunStart(RoR2.Run run)
        {
            // Clients never reset the counters.
            if (!NetworkServer.active || !run || resetRun == run) return;
            GalvoRix.Patches.MoreMountainsRunReset.ResetNewRun();
            resetRun = run;
            Logger.LogInfo("Reset MoreMountains Crimson/Amber and boss-drop run counters for the new run.");
        }

        private void OnRunDestroy(RoR2.Run run)
        {
            // Ignores the teardown of any run other than the one that was reset.
            if (resetRun != run) return;
            if (NetworkServer.active)
            {
                GalvoRix.Patches.MoreMountainsRunReset.ResetNewRun();
                Logger.LogInfo("Cleared MoreMountains Crimson/Amber state at run teardown; stage transitions remain untouched.");
            }
            // Cleared on clients as well, so the next run is treated as new.
            resetRun = null;
        }

        private void OnDestroy()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            RoR2Application.onLoad -= ValidateCalypsoBalance;
            BazaarCompatibility.Uninstall();
            ParallelQualityCompatibility.Uninstall();
            QualityVoidCorruptionCompatibility.Uninstall();
            // UnpatchSelf removes only the patches made under this plugin's Harmony id.
            if (harmony != null) harmony.UnpatchSelf();
        }

        private void ValidateCalypsoBalance()
        {
            CalypsoBalanceDiagnostics.Validate(Logger);
        }
    }
}
