/*
 * Sets the MoreMountains crimson and amber shrine hit counters and the per-stage and per-run red
 * and yellow boss-drop counters to zero, so they start afresh.
 */
using MoreMountains;

namespace GalvoRix.Patches
{
    internal static class MoreMountainsRunReset
    {
        internal static void ResetNewRun()
        {
            MoreMountains.ShrineActivationTracker.crimsonShrinesHit = 0;
            MoreMountains.ShrineActivationTracker.amberShrinesHit = 0;
            MoreMountains.BossDropManager.NumberRedDropsForStage = 0;
            MoreMountains.BossDropManager.NumberYellowDropsForStage = 0;
            MoreMountains.BossDropManager.NumberRedDropsForRun = 0;
            MoreMountains.BossDropManager.NumberYellowDropsForRun = 0;
        }
    }
}
