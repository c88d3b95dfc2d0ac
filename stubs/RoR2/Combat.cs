// Stand-in for the game's damage model and item behaviours: hits, reports, damage over time,
// blasts, global combat events, effects, and the item behaviours the project hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Models hits and what follows from them on the server. A DamageInfo describes one hit, and a
    /// DamageReport built from it looks up the attacker's body, master and team;
    /// GlobalEventManager's internal methods announce reports, and a death raises the death event
    /// before the death-proc event. DotController keeps a list of damage-over-time entries on each
    /// body, each dealing a quarter of its per-second damage every 0.25 s of fixed time with proc
    /// coefficient 0; BlastAttack hits each living body of another team within its radius, scaled
    /// by falloff. Inflicting a dot and firing a blast do nothing unless NetworkServer.active is
    /// set. ContagiousItemManager queues a swap when an inventory change finds a void item beside
    /// permanent copies of its original, and ProcessPendingChanges must then be called to carry the
    /// swap out.
    /// </summary>
    public enum DamageColorIndex { Default, Bleed, WeakPoint, Item }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public bool crit;
        public float procCoefficient = 1f;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            dotType = damageInfo.dotIndex;
        }
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly DotController.DotIndex dotType;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onDeathProcServer;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDied(DamageReport report)
        {
            onCharacterDeathServer?.Invoke(report);
            onDeathProcServer?.Invoke(report);
        }
    }

    /// <summary>Damage over time on one body: each dot ticks every quarter second until it ends.</summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Poison, Blight, SuperBleed }
        private sealed class Dot { internal DotIndex index; internal GameObject attacker; internal float remaining, damagePerTick, tick; }
        private readonly List<Dot> dots = new List<Dot>();

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;
        public bool HasDotActive(DotIndex dotIndex) => dots.Any(d => d.index == dotIndex);

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration, float damagePerSecond)
        {
            if (!NetworkServer.active || !victimObject) return;
            DotController controller = FindDotController(victimObject) ?? victimObject.AddComponent<DotController>();
            controller.dots.Add(new Dot { index = dotIndex, attacker = attackerObject, remaining = duration, damagePerTick = damagePerSecond / 4f, tick = 0.25f });
        }

        private void FixedUpdate()
        {
            HealthComponent health = GetComponent<HealthComponent>();
            foreach (Dot dot in dots.ToArray())
            {
                dot.remaining -= Time.fixedDeltaTime;
                dot.tick -= Time.fixedDeltaTime;
                if (dot.tick <= 1e-4f && health)
                {
                    dot.tick += 0.25f;
                    health.TakeDamage(new DamageInfo { damage = dot.damagePerTick, attacker = dot.attacker, position = transform.position, procCoefficient = 0f, dotIndex = dot.index });
                }
                if (dot.remaining <= 1e-4f) dots.Remove(dot);
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;

        /// <summary>Hits every living body of another team within the radius, scaled by falloff.</summary>
        public Result Fire()
        {
            var result = new Result();
            if (!NetworkServer.active) return result;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (body.teamComponent && body.teamComponent.teamIndex == teamIndex) continue;
                float distance = Vector3.Distance(position, body.corePosition);
                if (distance > radius) continue;
                float fraction = Mathf.Clamp01(distance / radius);
                float scale = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.Linear ? 1f - fraction : 1f - (fraction > 0.5f ? 0.75f : 0f);
                body.healthComponent.TakeDamage(new DamageInfo { damage = baseDamage * scale, attacker = attacker, inflictor = inflictor, position = position, procCoefficient = procCoefficient, force = baseForce, crit = crit, damageColorIndex = damageColorIndex });
                result.hitCount++;
            }
            return result;
        }
    }

    public struct DamageMacroData
    {
        public float damageCalculation;
        public CharacterBody attackerBody;
        public CharacterBody victimBody;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public static class EffectManager
    {
        /// <summary>Places a copy of the effect at the origin and scale given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit argument is ignored, so the copy exists only locally and is destroyed
            // after a fixed 2 seconds, whereas the game's EffectManager sends the effect to
            // clients when transmit is set.
            if (!effectPrefab || effectData == null) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = Vector3.one * effectData.scale;
            UnityEngine.Object.Destroy(effect, 2f);
        }
    }

    public static class Util
    {
        private static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(5);
        /// <summary>
        /// The master argument is ignored here, so luck never changes the roll, unlike the game,
        /// where the master's luck alters the outcome of the roll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
            percentChance >= 100f || percentChance > 0f && rng.nextNormalizedFloat * 100f < percentChance;
    }

    public class MalignantAttractionMarker : MonoBehaviour
    {
        public CharacterBody attackerBody;
    }
}

namespace RoR2.Items
{
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack = 1;
    }

    public class ContagiousItemManager
    {
        public struct TransformationInfo { public ItemIndex originalItem, transformedItem; }
        private static TransformationInfo[] infos = new TransformationInfo[0];
        private static readonly List<(Inventory inventory, ItemIndex original, ItemIndex transformed)> pending = new List<(Inventory, ItemIndex, ItemIndex)>();
        public static IReadOnlyList<TransformationInfo> transformationInfos => infos;

        /// <summary>Holding a void item corrupts every copy of the item it replaces.</summary>
        internal static void Init(IEnumerable<TransformationInfo> pairs)
        {
            infos = pairs.ToArray();
            Inventory.onInventoryChangedGlobal += inventory =>
            {
                foreach (TransformationInfo info in infos)
                    if (inventory.GetItemCountEffective(info.transformedItem) > 0 && inventory.GetItemCountPermanent(info.originalItem) > 0)
                        TryQueueReplacement(inventory, info.originalItem, info.transformedItem, false);
            };
        }

        private static void TryQueueReplacement(Inventory inventory, ItemIndex originalItemIndex, ItemIndex newItemIndex, bool isForced)
        {
            if (!NetworkServer.active || !inventory || pending.Contains((inventory, originalItemIndex, newItemIndex))) return;
            pending.Add((inventory, originalItemIndex, newItemIndex));
        }

        /// <summary>Carries out the queued replacements (every physics step).</summary>
        internal static void ProcessPendingChanges()
        {
            foreach (var (inventory, original, transformed) in pending.ToArray())
            {
                pending.Remove((inventory, original, transformed));
                int count = inventory ? inventory.GetItemCountPermanent(original) : 0;
                if (count <= 0) continue;
                inventory.RemoveItemPermanent(original, count);
                inventory.GiveItemPermanent(transformed, count);
                CharacterMaster master = inventory.GetComponent<CharacterMaster>();
                if (master) CharacterMasterNotificationQueue.PushItemTransformNotification(master, original, transformed, CharacterMasterNotificationQueue.TransformationType.ContagiousVoid);
            }
        }
    }

    public class GoldenGooseBodyBehavior : BaseItemBodyBehavior
    {
        /// <summary>Midas Touch: raises a hit by half per stack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MidasTouch(ref DamageMacroData damageMacroData)
        {
            if (stack > 0) damageMacroData.damageCalculation *= 1f + 0.5f * stack;
        }
    }

    public class GhostBladesBehavior : BaseItemBodyBehavior
    {
        public List<GameObject> ghostBlades = new List<GameObject>();
    }

    public class LowHealthOrbSpawnerBehavior : BaseItemBodyBehavior
    {
        /// <summary>Uses the ready buff to restore a quarter of health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessRestoration()
        {
            if (!body || !body.HasBuff(DLC4Content.Buffs.LowHealthOrbSpawnerReady)) return;
            body.RemoveBuff(DLC4Content.Buffs.LowHealthOrbSpawnerReady);
            if (body.healthComponent) body.healthComponent.health = Mathf.Min(body.healthComponent.fullHealth, body.healthComponent.health + body.healthComponent.fullHealth * 0.25f);
        }
    }

    public class VengefulSpiritAttachmentController : MonoBehaviour
    {
        public CharacterBody attachedBody;
        public int defeats;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpiritDefeatedServer(CharacterBody spiritBody, DamageReport damageReport) => defeats++;
    }

    public class VileCenserDamageController : MonoBehaviour
    {
        /// <summary>The censer's first hit on a victim.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcessInitialVileCenserHit(CharacterBody attackerBody, CharacterBody victimBody)
        {
            if (!attackerBody || !victimBody || !victimBody.healthComponent) return;
            victimBody.healthComponent.TakeDamage(new DamageInfo { damage = attackerBody.damage, attacker = attackerBody.gameObject, position = victimBody.corePosition, procCoefficient = 0f });
        }
    }

    public class WispOnKillBehavior : BaseItemBodyBehavior
    {
        public int wispsSpawned;
        private void OnEnable() => GlobalEventManager.onCharacterDeathServer += OnDeath;
        private void OnDisable() => GlobalEventManager.onCharacterDeathServer -= OnDeath;
        private void OnDeath(DamageReport report) { if (report.attackerBody == body) SpawnWisp(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnWisp()
        {
            wispsSpawned++;
            var wisp = new GameObject("WispOnKillWisp");
            wisp.transform.position = body ? body.corePosition : transform.position;
        }
    }
}
