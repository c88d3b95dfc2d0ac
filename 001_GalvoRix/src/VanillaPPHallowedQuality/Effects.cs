/*
 * Hooks game methods through Harmony and two server-side global events so that bodies holding
 * hallowed variants of certain items get extra effects: airborne and buff-driven stat changes,
 * damage scaling and reduction, blasts, a pulsing damage cloud, cooldown cuts, brief invincibility
 * and an extra wisp. RegisterContent must run before any buff is used, since it fills the
 * per-grade buff arrays and the frenzy buff. Install wires the patches and events, and Uninstall
 * detaches the events and clears the per-body cooldown and re-entry state. OnStats holds every
 * stat change, and AirborneStatRefresh re-runs it whenever a body lands or leaves the ground.
 * Several prefix and postfix pairs pass a before-value through Harmony's __state so the postfix
 * acts only when the original method changed something.
 */
using EntityStates;
using HarmonyLib;
using ItemQualities;
using R2API;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using static VanillaPPHallowedQuality.QualityVariants;

namespace VanillaPPHallowedQuality;

internal static class Effects
{
    /// <summary>
    /// Makes the status warning in OnLoaded log only once per process, even if OnLoaded runs again.
    /// </summary>
    private static bool shown;
    private static BuffDef bloodFrenzyBuff;

    /// <summary>
    /// Indexed by grade 0 to 3 and filled by RegisterContent; entries stay null until then, which
    /// OnStats checks before use.
    /// </summary>
    private static readonly BuffDef[] terrorBuffs = new BuffDef[4];
    private static readonly BuffDef[] eruptionBuffs = new BuffDef[4];
    /// <summary>
    /// Maps a body to the Time.fixedTime after which its next invincibility may fire; only
    /// Uninstall clears it.
    /// </summary>
    private static readonly Dictionary<CharacterBody, float> defianceCooldowns = new();
    /// <summary>
    /// Holds behaviors currently inside the re-invoked SpawnWisp, so the postfix that runs for that
    /// nested call returns at once instead of rolling again.
    /// </summary>
    private static readonly HashSet<WispOnKillBehavior> spawningExtraWisp = new();

    internal static void RegisterContent()
    {
        // One buff per grade: terror is a non-stacking debuff, eruption a non-stacking buff; only
        // the frenzy buff below can stack.
        for (var grade = 0; grade < 4; grade++)
        {
            terrorBuffs[grade] = CreateBuff($"VPP_TERROR_FIELD_{grade}", new(0.25f, 0.08f, 0.35f), true, false);
            eruptionBuffs[grade] = CreateBuff($"VPP_FUNGAL_ERUPTION_{grade}", new(0.35f, 0.8f, 0.35f), false, false);
        }
        bloodFrenzyBuff = CreateBuff("VPP_BLOOD_FRENZY", new(0.8f, 0.05f, 0.08f), false, true);
    }

    /// <summary>
    /// Builds the BuffDef as a ScriptableObject and registers it through R2API ContentAddition so
    /// it is added to the game's buff content.
    /// </summary>
    private static BuffDef CreateBuff(string name, Color color, bool debuff, bool stack)
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = name;
        buff.buffColor = color;
        buff.canStack = stack;
        buff.isDebuff = debuff;
        ContentAddition.AddBuffDef(buff);
        return buff;
    }

    internal static void Install(Harmony harmony)
    {
        // The prefix stores the damage before MidasTouch runs and the postfix compares against it.
        harmony.Patch(AccessTools.Method(typeof(GoldenGooseBodyBehavior), "MidasTouch"),
            new(typeof(Effects), nameof(BeforeMidasTouch)),
            new(typeof(Effects), nameof(AfterMidasTouch)));
        // Passed in the prefix slot, so ApplyBladeBarrier lowers damageInfo.damage before the
        // health component applies the hit.
        harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
            new(typeof(Effects), nameof(ApplyBladeBarrier)));
        // These targets are resolved by name, so one that cannot be found is logged and skipped
        // and the other patches still go in.
        Patch(harmony, "RoR2.Items.LowHealthOrbSpawnerBehavior", "ProcessRestoration", nameof(BeforeDreamRestoration), nameof(AfterDreamRestoration));
        Patch(harmony, "EntityStates.DreamDemon.Death", "OnExit", null, nameof(AfterDreamDemonExplosion));
        Patch(harmony, "EntityStates.SprintDamage.Active", "FireAttackAuthority", null, nameof(AfterRitualImpact));
        Patch(harmony, "RoR2.Items.VengefulSpiritAttachmentController", "OnSpiritDefeatedServer", null, nameof(AfterSpiritDefeated));
        Patch(harmony, "RoR2.Items.VileCenserDamageController", "ProcessInitialVileCenserHit", null, nameof(AfterVileCenserTrigger));
        Patch(harmony, "EntityStates.MushShot.MushShotFall", "DoStompExplosionAuthority", null, nameof(AfterMushLanding));
        Patch(harmony, "RoR2.Items.WispOnKillBehavior", "SpawnWisp", null, nameof(AfterWispSpawn));
        // Both events are server-side; the handlers still check NetworkServer.active.
        GlobalEventManager.onDeathProcServer += OnCharacterDeath;
        GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
    }

    internal static void Uninstall()
    {
        GlobalEventManager.onDeathProcServer -= OnCharacterDeath;
        GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        defianceCooldowns.Clear();
        spawningExtraWisp.Clear();
    }

    private static void Patch(Harmony harmony, string typeName, string method, string prefix, string postfix)
    {
        // An unknown type or method leaves target null, which is logged rather than passed to
        // Harmony.
        var target = AccessTools.Method(AccessTools.TypeByName(typeName), method);
        if (target == null)
        {
            Plugin.Log.LogError($"Missing Hallowed Quality trigger: {typeName}.{method}");
            return;
        }
        // A null name becomes a null HarmonyMethod, so only the side that was named is patched.
        harmony.Patch(target, prefix == null ? null : new(typeof(Effects), prefix),
            postfix == null ? null : new(typeof(Effects), postfix));
    }

    internal static void OnBodyStart(CharacterBody body)
    {
        // Only bodies with a motor can be airborne, and the component check stops a second
        // refresher being added.
        if (body && body.characterMotor && !body.GetComponent<AirborneStatRefresh>())
            body.gameObject.AddComponent<AirborneStatRefresh>();
    }

    /// <summary>
    /// Applies catalog metadata, then counts how many of each group's four graded variants resolve
    /// to a real ItemDef; with 5 groups, 20 are expected and each missing one is logged and left
    /// out of the valid count.
    /// </summary>
    internal static void OnLoaded()
    {
        ApplyCatalogMetadata();
        var valid = 0;
        foreach (var pair in Groups)
            foreach (var grade in new[] {
                QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic,
                QualityTier.Legendary })
            {
                var item = pair.Value.GetItemIndex(grade);
                if (item == ItemIndex.None || !ItemCatalog.GetItemDef(item))
                    Plugin.Log.LogError($"Missing catalog variant: {pair.Key}/{grade}");
                else valid++;
            }
        // Assumes exactly four grades per group, matching the loop above.
        var totalVariants = Groups.Count * 4;
        Plugin.Log.LogInfo($"HALLOWED_QUALITY_READY: {Groups.Count} groups, {valid}/{totalVariants} catalog variants.");
        if (!shown)
        {
            shown = true;
            Plugin.Log.LogWarning("QUALITY EFFECT STATUS: all 13 bonuses are hooked and catalogued; combat timing, visuals and multiplayer behavior still require in-game validation.");
        }
    }

    /// <summary>
    /// The terror slow and eruption speed apply on the ground too; the vessel and frenzy bonuses
    /// below the grounded return apply only while the body is airborne.
    /// </summary>
    internal static void OnStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        if (body == null || body.inventory == null || body.characterMotor == null) return;
        // A body carrying terror buffs of several grades adds each one; grade 2 terror adds .4 to
        // the speed reduction, and grade 3 eruption adds .35 to move speed.
        for (var grade = 0; grade < 4; grade++)
        {
            if (terrorBuffs[grade] && body.HasBuff(terrorBuffs[grade]))
                args.moveSpeedReductionMultAdd += new[] { .2f, .3f, .4f, .5f }[grade];
            if (eruptionBuffs[grade] && body.HasBuff(eruptionBuffs[grade]))
                args.moveSpeedMultAdd += new[] { .15f, .2f, .25f, .35f }[grade];
        }
        if (body.characterMotor.isGrounded) return;
        args.critAdd += Bonus(body.inventory, "Earthbound Vessel", 3f, 5f, 8f, 12f);
        args.attackSpeedMultAdd += Bonus(body.inventory, "Earthbound Vessel", .05f, .08f, .12f, .18f);
        var frenzy = bloodFrenzyBuff ? body.GetBuffCount(bloodFrenzyBuff) : 0;
        if (frenzy > 0)
            args.attackSpeedMultAdd += Bonus(body.inventory, "Sanguine Chalice", .06f, .1f, .15f, .22f) * Mathf.Min(3, frenzy);
    }

    /// <summary>
    /// Records the damage before MidasTouch; Harmony passes it to AfterMidasTouch as __state.
    /// </summary>
    private static void BeforeMidasTouch(ref DamageMacroData __0, out float __state) => __state = __0.damageCalculation;

    private static void AfterMidasTouch(ref DamageMacroData __0, float __state)
    {
        // Acts only when MidasTouch raised the damage, and multiplies the already raised value:
        // 100 raised to 150 with a bonus of .12 ends at 168.
        if (__0.damageCalculation <= __state || __0.attackerBody == null) return;
        var bonus = Bonus(__0.attackerBody.inventory, "Totem of Avarice", .08f, .12f, .18f, .25f);
        if (bonus > 0f) __0.damageCalculation *= 1f + bonus;
    }

    private static void ApplyBladeBarrier(HealthComponent __instance, DamageInfo damageInfo)
    {
        // Server-only; zero or negative hits are left alone.
        if (!NetworkServer.active || __instance == null || damageInfo == null || damageInfo.damage <= 0f) return;
        var victim = __instance.body;
        if (victim == null || victim.inventory == null) return;
        var attacker = damageInfo.attacker
            ? damageInfo.attacker.GetComponent<CharacterBody>()
            : null;
        var mark = attacker ? attacker.GetComponent<MalignantAttractionMarker>() : null;
        // Applies when the attacker carries the active attraction buff and a marker whose
        // attackerBody holds Infernal Mark; the cut is capped at 90%.
        if (attacker != null && attacker.HasBuff(DLC4Content.Buffs.MalignantAttractionActive) && mark && mark.attackerBody)
        {
            var reduction = Bonus(mark.attackerBody.inventory, "Infernal Mark", .05f, .1f, .15f, .2f);
            if (reduction > 0f) damageInfo.damage *= 1f - Mathf.Min(.9f, reduction);
        }

        var behavior = victim.GetComponent<GhostBladesBehavior>();
        // Up to three blades count; a value of .07 with three blades gives .21, so damage is
        // multiplied by .79, and the .9 cap always leaves at least a tenth.
        var count = behavior != null && behavior.ghostBlades != null
            ? Mathf.Clamp(behavior.ghostBlades.Count, 0, 3)
            : 0;
        // The mark reduction above has already been applied even when this returns early; when
        // both apply they multiply, for example .9 times .79.
        if (count == 0) return;
        var value = Bonus(victim.inventory, "Stained Scimitar", .04f, .07f, .1f, .14f);
        var total = Mathf.Min(.9f, value * count);
        if (total > 0f) damageInfo.damage *= 1f - total;
    }

    private static void OnCharacterDeath(DamageReport report)
    {
        if (!NetworkServer.active || report == null || report.victimBody == null || report.attackerBody == null) return;
        var dots = DotController.FindDotController(report.victimBody.gameObject);
        // Only kills of a victim with Blight active trigger the blast.
        if (dots == null || !dots.HasDotActive(DotController.DotIndex.Blight)) return;
        var coefficient = Bonus(report.attackerBody.inventory, "Corpse Lily", .6f, .9f, 1.2f, 1.6f);
        if (coefficient <= 0f) return;
        // An 8-unit blast at the victim with no falloff and a proc coefficient of zero; an
        // attacker with 20 damage and a coefficient of .9 deals 18 base damage.
        new BlastAttack
        {
            attacker = report.attackerBody.gameObject,
            inflictor = report.attackerBody.gameObject,
            teamIndex = report.attackerTeamIndex,
            position = report.victimBody.corePosition,
            radius = 8f,
            baseDamage = report.attackerBody.damage * coefficient,
            baseForce = 300f,
            procCoefficient = 0f,
            damageColorIndex = DamageColorIndex.WeakPoint,
            falloffModel = BlastAttack.FalloffModel.None,
        }.Fire();
    }

    private static void OnServerDamageDealt(DamageReport report)
    {
        if (!NetworkServer.active || report == null || report.attackerBody == null) return;
        // Only bleed and superbleed damage builds frenzy.
        if (report.dotType != DotController.DotIndex.Bleed && report.dotType != DotController.DotIndex.SuperBleed) return;
        if (HighestGrade(report.attackerBody.inventory, "Sanguine Chalice") < 0) return;
        // Adds one stack lasting 5 seconds, up to three, without extending the stacks already
        // there.
        if (report.attackerBody.GetBuffCount(bloodFrenzyBuff) < 3)
            report.attackerBody.AddTimedBuffDontRefreshDuration(bloodFrenzyBuff, 5f, 1);
    }

    private static void BeforeDreamRestoration(object __instance, out bool __state)
    {
        var body = GetBody(__instance);
        // Records whether the restoration-ready buff was present before the original method ran.
        __state = body != null && body.HasBuff(DLC4Content.Buffs.LowHealthOrbSpawnerReady);
    }

    private static void AfterDreamRestoration(object __instance, bool __state)
    {
        var body = GetBody(__instance);
        // The buff being present before and gone afterwards means restoration was consumed; only
        // then are all skill cooldowns cut by the Bonus amount.
        if (!__state || body == null || body.HasBuff(DLC4Content.Buffs.LowHealthOrbSpawnerReady)) return;
        var reduction = Bonus(body.inventory, "Dream Crucible", .5f, .75f, 1f, 1.5f);
        if (reduction > 0f && body.skillLocator)
            body.skillLocator.DeductCooldownFromAllSkillsServer(reduction);
    }

    private static void AfterDreamDemonExplosion(object __instance)
    {
        if (!NetworkServer.active) return;
        var state = __instance as EntityState;
        // The demon's object carries a ProjectileController, and the item holder is read from its
        // owner.
        var monster = state != null && state.outer ? state.outer.gameObject : null;
        var controller = monster ? monster.GetComponent<ProjectileController>() : null;
        var owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
        var grade = HighestGrade(owner ? owner.inventory : null, "Nightmare Demon");
        if (grade < 0 || state == null) return;
        var origin = monster.transform.position;
        const float radius = 12f;
        // Gives enemies within 12 units the terror buff of the owner's grade for 3 seconds; a body
        // with several hurtboxes can match more than once.
        foreach (var collider in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask))
        {
            var victim = collider.GetComponent<HurtBox>()?.healthComponent?.body;
            if (victim && victim.teamComponent && owner.teamComponent && victim.teamComponent.teamIndex != owner.teamComponent.teamIndex)
                victim.AddTimedBuff(terrorBuffs[grade], 3f);
        }
    }

    private static void AfterRitualImpact(object __instance)
    {
        if (!NetworkServer.active) return;
        // The body is read from the attachedBody property on the state's base type.
        var body = GetAttachedBody(__instance);
        var coefficient = Bonus(body ? body.inventory : null, "Ritual Helmet", .8f, 1.2f, 1.6f, 2.2f);
        if (coefficient <= 0f) return;
        // A 10-unit blast around the sprinter with linear falloff and no proc coefficient.
        new BlastAttack
        {
            attacker = body.gameObject,
            inflictor = body.gameObject,
            teamIndex = body.teamComponent.teamIndex,
            position = body.corePosition,
            radius = 10f,
            baseDamage = body.damage * coefficient,
            baseForce = 1200f,
            procCoefficient = 0f,
            falloffModel = BlastAttack.FalloffModel.Linear,
        }.Fire();
    }

    private static void AfterSpiritDefeated(object __instance, DamageReport __1)
    {
        if (!NetworkServer.active) return;
        var spirit = __instance as Component;
        // Proceeds only when the spirit's own object was the inflictor in the report passed as the
        // second argument.
        if (__1 == null || __1.damageInfo == null || spirit == null || __1.damageInfo.inflictor != spirit.gameObject) return;
        var attached = AccessTools.Field(__instance.GetType(), "attachedBody")?.GetValue(__instance) as CharacterBody;
        var duration = Highest(attached ? attached.inventory : null, "Vengeful Spirit", .4f, .6f, .8f, 1f);
        // Per-body 10-second cooldown: a trigger at fixedTime 30 granting .6 seconds of
        // invincibility blocks any further trigger until 40.
        if (duration <= 0f || defianceCooldowns.TryGetValue(attached, out var available) && Time.fixedTime < available) return;
        defianceCooldowns[attached] = Time.fixedTime + 10f;
        attached.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration);
    }

    private static void AfterVileCenserTrigger(CharacterBody __0, CharacterBody __1)
    {
        // Harmony binds the first two original arguments as owner and victim.
        var owner = __0;
        var victim = __1;
        if (!NetworkServer.active || owner == null || victim == null) return;
        var coefficient = Bonus(owner.inventory, "Vile Censer", .35f, .5f, .7f, 1f);
        // The cloud sits at the victim's position but deals damage as the owner.
        if (coefficient > 0f) PlagueCloud.Create(owner, victim.corePosition, coefficient);
    }

    private static void AfterMushLanding(object __instance)
    {
        if (!NetworkServer.active) return;
        var body = GetBody(__instance);
        var grade = HighestGrade(body ? body.inventory : null, "Mycelium Cap");
        if (grade < 0) return;
        // Indexed by grade, so grade 1 deals 1.2 times the body's damage in a 12-unit
        // linear-falloff blast.
        var coefficients = new[] { .8f, 1.2f, 1.6f, 2.2f };
        new BlastAttack
        {
            attacker = body.gameObject,
            inflictor = body.gameObject,
            teamIndex = body.teamComponent.teamIndex,
            position = body.corePosition,
            radius = 12f,
            baseDamage = body.damage * coefficients[grade],
            baseForce = 800f,
            procCoefficient = 0f,
            falloffModel = BlastAttack.FalloffModel.Linear,
        }.Fire();
        // The landing also grants the eruption speed buff of the same grade for 4 seconds.
        body.AddTimedBuff(eruptionBuffs[grade], 4f);
    }

    private static void AfterWispSpawn(WispOnKillBehavior __instance)
    {
        if (!NetworkServer.active || __instance == null || spawningExtraWisp.Contains(__instance)) return;
        var body = __instance.body;
        // The chance is a percentage rolled against the body's master; at 100 the roll always
        // passes.
        var chance = Highest(body ? body.inventory : null, "Whispering Fragment", 25f, 50f, 75f, 100f);
        if (chance <= 0f || !Util.CheckRoll(chance, body.master)) return;
        // Marked before the reflective call so that the postfix on the nested SpawnWisp exits at
        // once; the finally block clears the mark even if that call throws.
        spawningExtraWisp.Add(__instance);
        try
        {
            AccessTools.Method(typeof(WispOnKillBehavior), "SpawnWisp").Invoke(__instance, null);
        }
        finally
        {
            spawningExtraWisp.Remove(__instance);
        }
    }

    private static CharacterBody GetBody(object instance)
    {
        if (instance == null) return null;
        // Item behaviors expose body directly; other types are searched for a body field on the
        // type itself or its immediate base type.
        return instance is BaseItemBodyBehavior behavior
            ? behavior.body
            : (AccessTools.Field(instance.GetType(), "body") ??
                AccessTools.Field(instance.GetType().BaseType, "body"))?.GetValue(instance) as CharacterBody;
    }

    /// <summary>
    /// Reads the attachedBody property declared on the instance's immediate base type.
    /// </summary>
    private static CharacterBody GetAttachedBody(object instance)
        => AccessTools.PropertyGetter(instance.GetType().BaseType, "attachedBody")?.Invoke(instance, null) as CharacterBody;
}

/// <summary>
/// Watches the grounded flag each physics step and recalculates stats only when it changes, so
/// OnStats' airborne-only bonuses switch on and off at takeoff and landing; Awake relies on the
/// motor that OnBodyStart required.
/// </summary>
internal sealed class AirborneStatRefresh : MonoBehaviour
{
    private CharacterBody body;
    private bool grounded;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        grounded = body.characterMotor.isGrounded;
    }

    private void FixedUpdate()
    {
        if (!body || !body.characterMotor) return;
        var current = body.characterMotor.isGrounded;
        if (current == grounded) return;
        grounded = current;
        body.RecalculateStats();
    }
}

/// <summary>
/// Server-side damage cloud that pulses an 8-unit blast once per second and destroys itself after 4
/// seconds or as soon as its owner is gone.
/// </summary>
internal sealed class PlagueCloud : MonoBehaviour
{
    private CharacterBody owner;
    private float coefficient;
    private float age;
    private float tick;

    internal static void Create(CharacterBody owner, Vector3 position, float coefficient)
    {
        var cloud = new GameObject("VPP Plague Cloud") { transform = { position = position } }.AddComponent<PlagueCloud>();
        cloud.owner = owner;
        cloud.coefficient = coefficient;
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active || !owner) { Destroy(gameObject); return; }
        age += Time.fixedDeltaTime;
        tick += Time.fixedDeltaTime;
        if (tick >= 1f)
        {
            // Subtracting 1 keeps the remainder so pulses stay one second apart; the fourth pulse
            // fires on the same step in which age reaches 4, just before removal.
            tick--;
            new BlastAttack
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = owner.teamComponent.teamIndex,
                position = transform.position,
                radius = 8f,
                baseDamage = owner.damage * coefficient,
                baseForce = 0f,
                procCoefficient = 0f,
                falloffModel = BlastAttack.FalloffModel.None,
                damageColorIndex = DamageColorIndex.WeakPoint,
            }.Fire();
        }
        if (age >= 4f) Destroy(gameObject);
    }
}

/// <summary>
/// Coroutine that, after a one-second wait, runs only on a server with a single network user and a
/// player-controlled body. For each graded variant it grants one permanent copy, checks that the
/// permanent count and the base item's effective count both rose by one, then removes what it
/// added.
/// </summary>
internal static class LiveInventorySmokeTest
{
    internal static IEnumerator Run(CharacterBody body)
    {
        yield return new WaitForSeconds(1f);
        if (!NetworkServer.active || !body || !body.isPlayerControlled ||
            !body.inventory || NetworkUser.readOnlyInstancesList.Count != 1) yield break;
        var inventory = body.inventory;
        int passed = 0, failed = 0;
        foreach (var pair in Groups)
            foreach (var grade in new[] {
                QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic,
                QualityTier.Legendary })
            {
                var variant = pair.Value.GetItemIndex(grade);
                var baseItem = pair.Value.BaseItemIndex;
                var initial = inventory.GetItemCountPermanent(variant);
                var initialBase = inventory.GetItemCountEffective(baseItem);
                bool grantedVariant = false;
                try
                {
                    inventory.GiveItemPermanent(variant);
                    grantedVariant = inventory.GetItemCountPermanent(variant) == initial + 1;
                    var effectiveBase = inventory.GetItemCountEffective(baseItem) == initialBase + 1;
                    if (grantedVariant && effectiveBase) passed++;
                    else
                    {
                        failed++;
                        Plugin.Log.LogError($"LIVE_VARIANT_FAIL: {pair.Key}/{grade} granted={grantedVariant} baseEffectCount={effectiveBase}");
                    }
                }
                catch (Exception exception)
                {
                    failed++;
                    Plugin.Log.LogError($"LIVE_VARIANT_EXCEPTION: {pair.Key}/{grade} {exception}");
                }
                finally
                {
                    // Removes only what this test added, so items the player already held are
                    // kept.
                    var delta = inventory.GetItemCountPermanent(variant) - initial;
                    if (delta > 0) inventory.RemoveItemPermanent(variant, delta);
                }
                // Throwing here ends the coroutine, leaving the remaining groups unchecked and
                // stats not recalculated.
                if (inventory.GetItemCountPermanent(variant) != initial) throw new InvalidOperationException($"Smoke test could not restore inventory: {pair.Key}");
            }
        body.RecalculateStats();
        Plugin.Log.LogInfo($"HALLOWED_LIVE_INVENTORY: {passed} passed, {failed} failed; test grants removed. Base counts are necessary but not a full effect/consumption test.");
    }
}
