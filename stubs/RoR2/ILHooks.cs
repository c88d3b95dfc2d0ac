// Stand-in for the IL hook events that HookGen makes for the game (IL.RoR2.*): adding a
// manipulator rewrites the game method's IL, removing it restores the method.
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace IL.RoR2
{
    public static class CharacterMaster
    {
        private static MethodBase Target => typeof(global::RoR2.CharacterMaster).GetMethod(nameof(global::RoR2.CharacterMaster.TryCloverVoidUpgrades));
        public static event ILContext.Manipulator TryCloverVoidUpgrades
        {
            add => HookEndpointManager.Modify(Target, value);
            remove => HookEndpointManager.Unmodify(Target, value);
        }
    }
}

namespace IL.RoR2.Projectile
{
    public static class ProjectileController
    {
        private static MethodBase Target => typeof(global::RoR2.Projectile.ProjectileController).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic);
        public static event ILContext.Manipulator Start
        {
            add => HookEndpointManager.Modify(Target, value);
            remove => HookEndpointManager.Unmodify(Target, value);
        }
    }
}
