/*
 * Limits how many projectile ghosts and crystal death effects this client shows and filters
 * crystal impacts on the server, using Harmony prefixes and an IL hook installed together by
 * Install. SelectGhost reserves a slot in the shared static counters ExhaustVisuals or
 * CrystalVisuals, and the VisualLease added to each counted projectile gives the slot back when
 * that projectile is destroyed. Death effects share one rolling one-second budget, and each
 * crystal projectile instance keeps an ImpactState so that only its first impact does anything.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ItemQualities;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoRix.Compatibility;

internal static class Performance
{
	private static ConfigEntry<int> exhaustVisualLimit;
	private static ConfigEntry<int> crystalVisualLimit;
	private static ConfigEntry<bool> protectExhaustDamage;
	private static ConfigEntry<int> crystalDeathEffects;
	private static ConfigEntry<float> crystalDeathScale;
	private static float effectWindow;
	private static int effectsShown;
	internal static int ExhaustVisuals, CrystalVisuals;
	internal static long DuplicateImpacts, OrphanImpacts, HiddenGhosts;
	/// <summary>
	/// Weakly keyed by projectile instance, so each entry's lifetime follows its projectile.
	/// </summary>
	private static readonly ConditionalWeakTable<ProjectileInstantiateDeployableOnImpact, ImpactState> impacts = new();
	internal const string CrystalProjectile = "QualitySharedSufferingOrbOnKillProjectile";

	internal static void Install(Harmony harmony, ConfigFile config)
	{
		exhaustVisualLimit = config.Bind("Performance", "ExhaustVisibleProjectiles", 24, new ConfigDescription("Maximum simultaneous local Exhaust projectile ghosts. Physics, damage, targeting and proc rolls still run for every missile. 0 hides all ghosts.", new AcceptableValueRange<int>(0, 512)));
		crystalVisualLimit = config.Bind("Performance", "CrystalVisibleProjectiles", 12, new ConfigDescription("Maximum simultaneous local crystal projectile ghosts. Deployed crystals and their damage are untouched.", new AcceptableValueRange<int>(0, 512)));
		protectExhaustDamage = config.Bind("Compatibility", "BypassLossyExhaustMerge", true, "Bypass LagFix's damage-banking limiter for RocketProjectile only: it can strand damage and merge distinct proc/crit events. Visual limits still apply.");
		crystalDeathEffects = config.Bind("Performance", "CrystalDeathEffectsPerSecond", 8, new ConfigDescription("Maximum crystal death VFX per second on this client. Does not limit death explosions or damage.", new AcceptableValueRange<int>(0, 1000)));
		crystalDeathScale = config.Bind("Performance", "CrystalDeathVisualScale", 20f, new ConfigDescription("Maximum crystal death VFX scale only. Actual damage radius and live radius indicators retain Quality scaling.", new AcceptableValueRange<float>(1f, 10000f)));
		// The callback is an explicit interface implementation, so it is looked up by its full
		// qualified name, and install fails if the lookup finds nothing.
		var impact = AccessTools.Method(typeof(ProjectileInstantiateDeployableOnImpact), "RoR2.Projectile.IProjectileImpactBehavior.OnProjectileImpact", null, null) ?? throw new MissingMethodException("Quality deployable impact callback not found");
		harmony.Patch(impact, prefix: new HarmonyMethod(typeof(Performance), nameof(BeforeCrystalImpact)));
		// The optional plugin type is resolved by name and patched only if it is loaded.
		var lagFix = AccessTools.TypeByName("LagFix.LagFixPlugin");
		if (lagFix != null)
			harmony.Patch(AccessTools.Method(lagFix, "FireProjectilePrefix"), prefix: new HarmonyMethod(typeof(Performance), nameof(BypassExhaustMerge)));
		IL.RoR2.Projectile.ProjectileController.Start += LimitGhosts;
		harmony.Patch(AccessTools.Method(typeof(EffectManager), "SpawnEffect", new[] { typeof(GameObject), typeof(EffectData), typeof(bool) }), prefix: new HarmonyMethod(typeof(Performance), nameof(LimitCrystalDeathVfx)));
	}

	private static bool LimitCrystalDeathVfx(GameObject effectPrefab, ref EffectData effectData, bool __2)
	{
		// A transmitted effect (__2) goes to every client, so only a local spawn is limited here.
		if (__2 || !effectPrefab || effectPrefab.name != "SharedSufferingOrbDeathEffect" || effectData == null)
			return true;
		// The window restarts after one second, or when the clock reads earlier than the window
		// start.
		if (Time.unscaledTime - effectWindow >= 1f || Time.unscaledTime < effectWindow)
		{
			effectWindow = Time.unscaledTime;
			effectsShown = 0;
		}
		// With a budget of 8, the first eight effects in a window spawn and the ninth returns
		// false, which skips SpawnEffect. A budget of 0 blocks every such effect.
		if (effectsShown >= crystalDeathEffects.Value)
			return false;
		++effectsShown;
		if (effectData.scale > crystalDeathScale.Value)
		{
			// The ref argument is replaced by effectData.Clone() before capping. A scale of 35
			// with a cap of 20 spawns at scale 20.
			effectData = effectData.Clone();
			effectData.scale = crystalDeathScale.Value;
		}
		return true;
	}

	internal static void Uninstall() => IL.RoR2.Projectile.ProjectileController.Start -= LimitGhosts;

	private static bool BypassExhaustMerge(FireProjectileInfo fireProjectileInfo, ref bool __result)
	{
		if (!protectExhaustDamage.Value || !fireProjectileInfo.projectilePrefab || fireProjectileInfo.projectilePrefab.name != "RocketProjectile")
			return true;
		// Returning false skips the original method, and the caller receives true, so the rocket
		// is fired directly.
		__result = true;
		return false;
	}

	private static bool BeforeCrystalImpact(ProjectileInstantiateDeployableOnImpact __instance)
	{
		// Only the server filters impacts, and only on projectiles whose names start with the
		// crystal prefix.
		if (!NetworkServer.active || !__instance.name.StartsWith(CrystalProjectile, StringComparison.Ordinal))
			return true;
		var state = impacts.GetValue(__instance, _ => new ImpactState());
		// Any impact after the first on the same instance is counted and ignored.
		if (state.consumed)
		{
			++DuplicateImpacts;
			return false;
		}
		state.consumed = true;
		var projectile = __instance.GetComponent<ProjectileController>();
		var owner = projectile && projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;
		// An impact whose owner has a CharacterBody with a master runs normally. Otherwise the
		// projectile is counted, destroyed over the network, and the callback is skipped.
		if (owner && owner.master)
			return true;
		++OrphanImpacts;
		NetworkServer.Destroy(__instance.gameObject);
		return false;
	}

	private sealed class ImpactState { internal bool consumed; }

	private static void LimitGhosts(ILContext il)
	{
		var c = new ILCursor(il);
		int prefabLocal = -1;
		// The scan checks that the null-check-and-branch pattern exists in Start.
		if (!c.TryGotoNext(MoveType.Before,
			x => x.MatchLdloc(out prefabLocal), x => x.MatchCall<UnityEngine.Object>("op_Implicit"),
			x => x.OpCode == OpCodes.Brfalse || x.OpCode == OpCodes.Brfalse_S))
			throw new InvalidOperationException("Projectile ghost IL pattern missing");
		c.Index = 0; var instructions = il.Body.Instructions; int loadPrefab = -1;
		// This finds the first load of a GameObject local that is immediately tested by
		// op_Implicit.
		for (int i = 0; i < instructions.Count - 2; i++)
			if (instructions[i].MatchLdloc(out int candidate) && instructions[i + 1].MatchCall<UnityEngine.Object>("op_Implicit") &&
				il.Body.Variables[candidate].VariableType.FullName == "UnityEngine.GameObject")
			{ loadPrefab = i; prefabLocal = candidate; break; }
		if (loadPrefab < 0) throw new InvalidOperationException("Projectile ghost prefab local missing");
		// After the load, this pushes the controller, calls SelectGhost, duplicates its result and
		// stores it back into the local. The remaining copy goes to op_Implicit, so a null result
		// makes the null check fail, and the code guarded by the branch is skipped.
		c.Index = loadPrefab + 1; c.Emit(OpCodes.Ldarg_0);
		c.EmitDelegate<Func<GameObject, ProjectileController, GameObject>>(SelectGhost);
		c.Emit(OpCodes.Dup); c.Emit(OpCodes.Stloc, il.Body.Variables[prefabLocal]);
	}
	private static GameObject SelectGhost(GameObject prefab, ProjectileController projectile)
	{
		if (!prefab || !projectile) return prefab;
		bool exhaust = projectile.name == "RocketProjectile(Clone)" || projectile.name == "RocketProjectile";
		bool crystal = projectile.name.StartsWith(CrystalProjectile, StringComparison.Ordinal);
		if (!exhaust && !crystal) return prefab;
		int active = exhaust ? ExhaustVisuals : CrystalVisuals;
		int limit = exhaust ? exhaustVisualLimit.Value : crystalVisualLimit.Value;
		// With a limit of 24 and 24 ghosts already counted, the 25th gets null and is counted as
		// hidden. A limit of 0 hides every ghost.
		if (active >= limit) { ++HiddenGhosts; return null; }
		// The lease records which counter it holds, so destroying the projectile releases exactly
		// that slot.
		var lease = projectile.gameObject.AddComponent<VisualLease>(); lease.Exhaust = exhaust; lease.Counted = true;
		if (exhaust) ++ExhaustVisuals; else ++CrystalVisuals;
		return prefab;
	}
}

/// <summary>Releases one exact, non-duplicated Performance visual reservation.</summary>
public sealed class VisualLease : MonoBehaviour
{
	internal bool Exhaust, Counted;
	private void OnDestroy()
	{
		// Only counted leases decrement, and the count never goes below zero.
		if (!Counted) return;
		if (Exhaust) Performance.ExhaustVisuals = Math.Max(0, Performance.ExhaustVisuals - 1);
		else Performance.CrystalVisuals = Math.Max(0, Performance.CrystalVisuals - 1);
	}
}
