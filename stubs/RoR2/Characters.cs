// Stand-in for the game's players and characters: network users, masters with inventories,
// bodies with stats, buffs, health, teams and skills, and the random number generator.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Xoroshiro128Plus
    {
        private ulong s0, s1;
        public Xoroshiro128Plus(ulong seed)
        {
            ulong x = seed;
            ulong Next() { x += 0x9E3779B97F4A7C15UL; ulong z = x; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
            s0 = Next(); s1 = Next();
        }
        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
                s1 = (b << 37) | (b >> 27);
                return result;
            }
        }
        public uint nextUint => (uint)(nextUlong >> 32);
        public float nextNormalizedFloat => (nextUint >> 8) * (1f / 16777216f);
        public int RangeInt(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
    }

    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2, Void = 4 }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
    }

    public struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public readonly ulong value;
        public NetworkUserId(ulong value) { this.value = value; }
        public bool Equals(NetworkUserId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkUserId id && Equals(id);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(NetworkUserId a, NetworkUserId b) => a.value == b.value;
        public static bool operator !=(NetworkUserId a, NetworkUserId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public NetworkUserId id;
        public string userName = string.Empty;
        public CharacterMaster master;
        public NetworkConnection connectionToClient;
        public LocalUser localUser;
        public bool isParticipating => master;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDestroy() => instancesList.Remove(this);
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => localUsers.FirstOrDefault();
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public uint money = 1000;
        /// <summary>
        /// The seed is fixed, so every master draws the same Benthic Bloom picks. The game seeds
        /// this generator from the run's seed.
        /// </summary>
        public Xoroshiro128Plus cloverVoidRng = new Xoroshiro128Plus(7);
        private CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            bodyObject.name = bodyPrefab.name;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            NetworkServer.Spawn(bodyObject);
            return body;
        }

        /// <summary>Benthic Bloom: each of up to three held items (picked at random from the
        /// acquisition order) turns into a random item of the next tier (white to green, green to
        /// red, anything else to white).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryCloverVoidUpgrades()
        {
            List<ItemIndex> candidates = new List<ItemIndex>(inventory.itemAcquisitionOrder);
            // There are always three upgrades here, whatever the item count. In the game the
            // number grows with the Benthic Bloom stacks held, three per stack.
            for (int upgrades = 0; upgrades < 3 && candidates.Count > 0; upgrades++)
            {
                int pick = cloverVoidRng.RangeInt(0, candidates.Count);
                ItemIndex item = candidates[pick];
                candidates.RemoveAt(pick);
                ItemDef def = ItemCatalog.GetItemDef(item);
                // Red, boss and other tiers turn into whites here. The game's Benthic Bloom
                // upgrades only whites and greens.
                ItemTier next = def.tier == ItemTier.Tier1 ? ItemTier.Tier2 : def.tier == ItemTier.Tier2 ? ItemTier.Tier3 : ItemTier.Tier1;
                ItemDef[] choices = ItemCatalog.allItemDefs.Where(d => d.tier == next && !d.hidden && !d.ContainsTag(ItemTag.Scrap)).ToArray();
                if (choices.Length == 0) continue;
                ItemDef upgrade = choices[cloverVoidRng.RangeInt(0, choices.Length)];
                inventory.RemoveItemPermanent(item, 1);
                inventory.GiveItemPermanent(upgrade.itemIndex, 1);
                CharacterMasterNotificationQueue.PushItemTransformNotification(this, item, upgrade.itemIndex, CharacterMasterNotificationQueue.TransformationType.CloverVoid);
            }
        }
    }

    public static class CharacterMasterNotificationQueue
    {
        public enum TransformationType { Default, ContagiousVoid, CloverVoid, Scrapped }
        public static readonly List<(CharacterMaster master, ItemIndex from, ItemIndex to, TransformationType type)> pushed = new List<(CharacterMaster, ItemIndex, ItemIndex, TransformationType)>();
        /// <summary>
        /// Only records the call in pushed. The game queues a notification shown to that master's
        /// player.
        /// </summary>
        public static void PushItemTransformNotification(CharacterMaster characterMaster, ItemIndex oldIndex, ItemIndex newIndex, TransformationType transformationType) =>
            pushed.Add((characterMaster, oldIndex, newIndex, transformationType));
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
    }

    public class GenericSkill : MonoBehaviour
    {
        public float cooldownRemaining;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public void DeductCooldownFromAllSkillsServer(float deduction)
        {
            foreach (GenericSkill skill in new[] { primary, secondary, utility, special })
                if (skill) skill.cooldownRemaining = Mathf.Max(0f, skill.cooldownRemaining - deduction);
        }
    }

    public class Interactor : MonoBehaviour
    {
        /// <summary>Uses what the player is looking at: a purchasable that is available to them.</summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            // Only purchasables are handled here. The game interacts with any interactable object
            // through its interface.
            PurchaseInteraction purchase = interactableObject ? interactableObject.GetComponent<PurchaseInteraction>() : null;
            if (purchase && purchase.GetInteractability(this) == Interactability.Available) purchase.OnInteractionBegin(this);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList => instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken = string.Empty;
        public float baseDamage = 12f, baseCrit = 1f, baseAttackSpeed = 1f, baseMoveSpeed = 7f, baseMaxHealth = 110f;
        public CharacterMaster master;
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex buff, float timer)> timedBuffs = new List<(BuffIndex, float)>();

        public float damage { get; private set; }
        public float crit { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float maxHealth { get; private set; }

        public Inventory inventory => master ? master.inventory : null;
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake() { instancesList.Add(this); RecalculateStats(); }
        private void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }
        private void OnDestroy() => instancesList.Remove(this);

        /// <summary>Stats from the base values; other code adds to them after this runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // Level, items and buffs play no part here, unlike in the game. So when AddBuff and
            // RemoveBuff recalculate, the stats stay at base values unless a postfix such as
            // RecalculateStatsAPI changes them.
            damage = baseDamage;
            crit = baseCrit;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed;
            maxHealth = baseMaxHealth;
        }

        /// <summary>Stand-in for what the stat code hands to its hooks.</summary>
        public void SetStats(float newDamage, float newCrit, float newAttackSpeed, float newMoveSpeed)
        {
            damage = newDamage; crit = newCrit; attackSpeed = newAttackSpeed; moveSpeed = newMoveSpeed;
        }

        public int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out int count) ? count : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int count = GetBuffCount(buffDef);
            buffs[buffDef.buffIndex] = buffDef.canStack ? count + 1 : 1;
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (!buffDef || !HasBuff(buffDef)) return;
            buffs[buffDef.buffIndex]--;
            RecalculateStats();
        }

        /// <summary>A stack lasting this long; a non-stacking buff has its timer raised instead.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            int existing = timedBuffs.FindIndex(t => t.buff == buffDef.buffIndex);
            if (!buffDef.canStack && existing >= 0)
            {
                timedBuffs[existing] = (buffDef.buffIndex, Mathf.Max(timedBuffs[existing].timer, duration));
                return;
            }
            // A stacking buff gets a new stack with its own timer, and the other stacks are left
            // alone. The game's AddTimedBuff also raises the timers of existing stacks to the new
            // duration, which is what AddTimedBuffDontRefreshDuration exists to avoid.
            timedBuffs.Add((buffDef.buffIndex, duration));
            AddBuff(buffDef);
        }

        /// <summary>Adds this many stacks, each with its own timer, leaving the others as they are.</summary>
        public void AddTimedBuffDontRefreshDuration(BuffDef buffDef, float duration, int stacks)
        {
            for (int i = 0; buffDef && i < stacks; i++)
            {
                timedBuffs.Add((buffDef.buffIndex, duration));
                AddBuff(buffDef);
            }
        }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timer) = timedBuffs[i];
                timer -= Time.fixedDeltaTime;
                if (timer > 1e-4f) { timedBuffs[i] = (buff, timer); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(BuffCatalog.GetBuffDef(buff));
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        public float fullCombinedHealth => fullHealth + shield;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        /// <summary>Applies the hit and reports it; a fatal hit also reports the death.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            // The raw damage comes straight off health. There is none of the game's armor, shield,
            // barrier or crit handling, and shield is never drained.
            health -= damageInfo.damage;
            var report = new DamageReport(damageInfo, this, damageInfo.damage);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) GlobalEventManager.ServerCharacterDied(report);
        }
    }
}
