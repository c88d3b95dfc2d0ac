// Jobs H1-H12 (VanillaPPHallowedQuality.Plugin) from the booted game, then the rules they rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using EntityStates.HallowedCauldron;
using HarmonyLib;
using ItemQualities;
using ItemQualities.ContentManagement;
using MarkForScrap.Utils;
using R2API;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoRix.Tests;

/// <summary>
/// Each test drives the booted game through TestGame and GameWorld and checks one job of the
/// Hallowed quality plugin by its visible result: catalog entries, language strings, stats, health,
/// buffs, inventory counts or log lines. Tests that change the world run inside InGame so that
/// items, spawned enemies and the stage are put back afterwards.
/// </summary>
public class HallowedJobTests
{
    /// <summary>
    /// Ordered from lowest to highest grade, so H1 and H8 check every quality grade of a group in
    /// the same order.
    /// </summary>
    private static readonly QualityTier[] Tiers = { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary };
    private const QualityTier U = QualityTier.Uncommon, R = QualityTier.Rare, E = QualityTier.Epic, L = QualityTier.Legendary;
    /// <summary>
    /// Enemy adds every body it spawns here, so InGame's cleanup can destroy it. The list belongs
    /// to the test instance, which xUnit creates anew for each test.
    /// </summary>
    private readonly List<CharacterBody> enemies = new();

    private static Inventory Inv => TestGame.Inventory;
    /// <summary>
    /// An unknown name gives ItemIndex.None. H8 relies on this to show that no item carries a given
    /// name.
    /// </summary>
    private static ItemIndex I(string name) => ItemCatalog.FindItemIndex(name);
    /// <summary>
    /// Turns a base item name into the index of that item's variant at the given grade, for example
    /// Q("BlightZone", R) for the Rare Corpse Lily.
    /// </summary>
    private static ItemIndex Q(string name, QualityTier tier) => QualityCatalog.GetItemIndexOfQuality(I(name), tier);
    /// <summary>
    /// Counts only permanent stacks, which is what Give adds and InGame clears and restores.
    /// </summary>
    private static int N(ItemIndex item) => Inv.GetItemCountPermanent(item);
    private static void Give(ItemIndex item, int count = 1) => Inv.GiveItemPermanent(item, count);
    private static BuffDef Buff(string name) => BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));
    /// <summary>
    /// Goes from a picker option through its pickup definition to the item it offers. The tests use
    /// it to read the grade or base item of cauldron rewards.
    /// </summary>
    private static ItemIndex ItemOf(PickupPickerController.Option option) => PickupCatalog.GetPickupDef(option.pickup.pickupIndex).itemIndex;
    /// <summary>A project type found by name once the game has booted.</summary>
    private static Type T(string name) => TestGame.Player ? AccessTools.TypeByName(name) : null;
    /// <summary>
    /// Reads the plugin's static Groups field by reflection. Keys are display names such as "Corpse
    /// Lily", and each value holds a base item index and its four graded indices.
    /// </summary>
    private static Dictionary<string, ItemQualityGroup> Groups => (Dictionary<string, ItemQualityGroup>)AccessTools.Field(T("VanillaPPHallowedQuality.QualityVariants"), "Groups").GetValue(null);

    /// <summary>Runs on a freshly loaded stage with an empty inventory; afterwards the items,
    /// spawned enemies and the first stage are back.</summary>
    private void InGame(Action act, string stage = GameWorld.FirstStage)
    {
        // Snapshot of every item's permanent count, taken before clearing, so the finally block
        // can restore the player's inventory exactly.
        var held = ItemCatalog.allItemDefs.ToDictionary(d => d.itemIndex, d => N(d.itemIndex));
        foreach (var pair in held) Inv.RemoveItemPermanent(pair.Key, pair.Value);
        // The stage is loaded after the inventory is emptied, so the test begins with no items.
        TestGame.LoadStage(stage);
        try { act(); }
        finally
        {
            // The Where filter uses Unity's boolean check to skip bodies that are already
            // destroyed. The master object is destroyed along with the body so no AI is left
            // behind.
            foreach (CharacterBody enemy in enemies.Where(e => e)) { Object.DestroyImmediate(enemy.master.gameObject); Object.DestroyImmediate(enemy.gameObject); }
            // First removes whatever the test left, then gives back the snapshot count. A test
            // that consumed or added copies still ends with the original amount.
            foreach (var pair in held) { Inv.RemoveItemPermanent(pair.Key, N(pair.Key)); Give(pair.Key, pair.Value); }
            // Always returns to the first stage, even when the test ran on another stage such as
            // the Bazaar.
            TestGame.LoadStage(GameWorld.FirstStage);
        }
    }

    private CharacterBody Enemy(float x)
    {
        // Spawns a monster-team body x units along the world X axis from the player, so tests can
        // place a target and a bystander at different distances.
        CharacterBody enemy = GameWorld.SpawnCharacter(GameWorld.monsterBodyPrefab, TeamIndex.Monster, TestGame.Body.transform.position + new Vector3(x, 0f, 0f));
        enemies.Add(enemy);
        // One 0.02 s tick passes before the body is returned to the caller.
        TestGame.Advance(0.02f);
        return enemy;
    }

    /// <summary>A nightmare demon of the player's dying at the position.</summary>
    private static void DemonDies(Vector3 at)
    {
        // A bare object with a state machine and a projectile controller stands in for a demon.
        // Its owner is set to the player's body so the death counts as the player's.
        var demon = new GameObject("DreamDemon", typeof(EntityStateMachine), typeof(ProjectileController));
        demon.transform.position = at;
        demon.GetComponent<ProjectileController>().owner = TestGame.Body.gameObject;
        var machine = demon.GetComponent<EntityStateMachine>();
        // Setting Death and then Idle makes the machine enter and then leave the Death state, so
        // code tied to either step of that state runs.
        machine.SetState(new EntityStates.DreamDemon.Death());
        machine.SetState(new EntityStates.Idle());
    }

    /// <summary>
    /// Only the inflictor is set; attacker is null and damage is 0. The Effects test passes an
    /// enemy instead of the spirit itself to show the trigger must match.
    /// </summary>
    private static DamageReport SpiritDefeat(GameObject inflictor) => new(new DamageInfo { inflictor = inflictor }, null, 0f);

    private static void UseCauldron(float seconds)
    {
        // Interacts with the first cauldron controller found in the scene. The Advance call that
        // follows gives the draining and the reward drop time to finish.
        TestGame.Body.GetComponent<Interactor>().AttemptInteraction(Object.FindObjectOfType<DrainItemsAndDropMultiChoicePotentialController>().gameObject);
        TestGame.Advance(seconds);
    }

    /// <summary>
    /// For each DLC4 Hallowed and hex item there is exactly one of 27 groups. Each variant is named
    /// base name plus tier, e.g. "BlightZone" + Rare gives "BlightZoneRare", and carries that grade
    /// in QualityCatalog. A log line confirms that each base item was loaded from its DLC4 address.
    /// </summary>
    [Fact]
    public void H1_EachDlc4ItemGetsAGroupOfFourCatalogVariants()
    {
        Dictionary<string, ItemQualityGroup> groups = Groups;
        Assert.Equal(27, groups.Count);
        foreach (ItemDef item in GameWorld.hallowedItems.Concat(GameWorld.hexItems))
        {
            ItemQualityGroup group = Assert.Single(groups.Values, g => g.BaseItemIndex == item.itemIndex);
            foreach (QualityTier tier in Tiers)
            {
                ItemDef variant = ItemCatalog.GetItemDef(group.GetItemIndex(tier));
                Assert.Equal(item.name + tier, variant.name);
                Assert.Equal(tier, QualityCatalog.GetQualityTier(variant.itemIndex));
            }
            Assert.True(TestGame.Logged($" from RoR2/DLC4/{item.name}/{item.name}.asset"), item.name);
        }
        // The group key is the display name, "Corpse Lily", while its asset is BlightZone; the
        // Load test looks up the same key.
        Assert.True(TestGame.Logged("Registered variants: Corpse Lily from RoR2/DLC4/BlightZone/BlightZone.asset"));
    }

    [Fact]
    public void H2_VariantTextCarriesGradeAndBonusAndItemsBecomeRemovable()
    {
        // The compatibility plugin's overlay (job C4) covers this text; it is lifted while the
        // plugin's own text is read and registered again afterwards.
        Type descriptions = T("GalvoRix.Compatibility.HallowedDescriptions");
        ((LanguageAPI.LanguageOverlay)AccessTools.Field(descriptions, "overlay").GetValue(null))?.Remove();
        // One Rare Hallowed variant and one Epic hex variant are read, so both item families are
        // covered.
        ItemDef lily = ItemCatalog.GetItemDef(Q("BlightZone", R)), hex = ItemCatalog.GetItemDef(Q("HexCurse", E));
        try
        {
            // The name gets the grade's sprite. The description keeps the base text and adds a
            // styled bonus line. The pickup line uses the generic Quality sprite with the bonus
            // text unstyled.
            Assert.Equal("Corpse Lily <sprite name=\"QualityRare\">", Language.GetString(lily.nameToken));
            Assert.Equal("Leave a blighting zone.\n\n<sprite name=\"QualityRare\"> <style=cIsUtility>Quality bonus: Blighted enemies explode on death for 90% base damage.</style>", Language.GetString(lily.descriptionToken));
            Assert.Equal("Leave a blighting zone.\n<sprite name=\"Quality\"> Blighted enemies explode on death for 90% base damage.", Language.GetString(lily.pickupToken));
            Assert.Equal("Hex: Curse <sprite name=\"QualityEpic\">", Language.GetString(hex.nameToken));
            Assert.EndsWith("one existing Hallowed reward option is guaranteed to become Epic Quality. The highest consumed Quality grade is used.</style>", Language.GetString(hex.descriptionToken));
        }
        finally { AccessTools.Method(descriptions, "Register").Invoke(null, null); }
        // Base and variant Corpse Lily and the two void items can be removed, while both hex forms
        // below stay non-removable.
        Assert.True(lily.canRemove && TestGame.Item("BlightZone").canRemove && TestGame.Item("BleedOnHitVoid").canRemove && TestGame.Item("ExtraLifeVoid").canRemove);
        Assert.False(hex.canRemove || TestGame.Item("HexCurse").canRemove);
        // 27 groups times 4 grades gives the 108 variants reported.
        Assert.True(TestGame.Logged("HALLOWED_QUALITY_READY: 27 groups, 108/108 catalog variants."));
    }

    [Fact]
    public void H3_AirborneBodyGainsVesselStatsUntilItLandsAndBuffSpeedsHoldOnTheGround() => InGame(() =>
    {
        // Stats are compared on the ground and in the air while the same buffs are held, to
        // separate the airborne bonus from buff effects.
        CharacterBody body = TestGame.Body;
        Give(Q("RechargeableJump", R));
        Give(Q("SanguineChalice", U));
        for (int i = 0; i < 4; i++) body.AddTimedBuff(Buff("VPP_BLOOD_FRENZY"), 5f);
        body.AddTimedBuff(Buff("VPP_TERROR_FIELD_2"), 5f);
        body.AddTimedBuff(Buff("VPP_FUNGAL_ERUPTION_3"), 5f);
        // On the ground, with the Rare vessel and the buffs, crit and attack speed stay at 1 and
        // move speed is 7 × 1.35 / 1.4 = 6.75.
        Assert.Equal((1f, 1f, 7f * 1.35f / 1.4f), (body.crit, body.attackSpeed, body.moveSpeed));
        // Clearing isGrounded and advancing one tick lets the body recompute stats in the airborne
        // state.
        body.characterMotor.isGrounded = false;
        TestGame.Advance(0.02f);
        // In the air crit reaches 6 and attack speed 1 + 0.08 + 3 × 0.06 = 1.26. Move speed stays
        // 6.75, so the buff speed effect holds in both states.
        Assert.Equal(6f, body.crit, 3);
        Assert.Equal(1f + 0.08f + 3 * 0.06f, body.attackSpeed, 3);
        Assert.Equal(7f * 1.35f / 1.4f, body.moveSpeed, 3);
        // Landing and advancing one tick returns crit and attack speed to 1, so the airborne bonus
        // lasts only while not grounded.
        body.characterMotor.isGrounded = true;
        TestGame.Advance(0.02f);
        Assert.Equal((1f, 1f, 7f * 1.35f / 1.4f), (body.crit, body.attackSpeed, body.moveSpeed));
    });

    [Fact]
    public void H4_TotemRaisesMidasHitsAndMarkAndBladesCutDamageUpToNinetyPercent() => InGame(() =>
    {
        CharacterBody body = TestGame.Body, enemy = Enemy(5f);
        Give(Q("GoldenGoose", R));
        // The behavior is added by hand and its body set, so MidasTouch can be called directly
        // without any other trigger.
        var goose = body.gameObject.AddComponent<GoldenGooseBodyBehavior>();
        goose.body = body;
        var hit = new DamageMacroData { damageCalculation = 100f, attackerBody = body };
        goose.MidasTouch(ref hit);
        // A 100 hit is expected to become 150 × 1.12 = 168 with the Rare totem.
        Assert.Equal(150f * 1.12f, hit.damageCalculation, 3);

        // The enemy is given the active buff and a marker naming the player as its attacker, and
        // the player gets four ghost blade objects. This sets up the state the damage reduction
        // reads.
        enemy.AddBuff(DLC4Content.Buffs.MalignantAttractionActive);
        enemy.gameObject.AddComponent<MalignantAttractionMarker>().attackerBody = body;
        body.gameObject.AddComponent<GhostBladesBehavior>().ghostBlades.AddRange(Enumerable.Range(0, 4).Select(_ => new GameObject("GhostBlade")));
        // Health is reset to full before each hit, so full minus current health is exactly the
        // damage taken from one 100-damage hit.
        float Hit()
        {
            HealthComponent health = body.healthComponent;
            health.health = health.fullHealth;
            health.TakeDamage(new DamageInfo { damage = 100f, attacker = enemy.gameObject });
            return health.fullHealth - health.health;
        }
        Give(Q("CausticPheromones", E));
        Give(Q("GhostBlades", U));
        // With one Epic pheromone and one Uncommon blade the hit is 100 × 0.85 × (1 − 3 × 0.04) =
        // 74.8.
        Assert.Equal(100f * 0.85f * (1f - 3 * 0.04f), Hit(), 3);
        // Seven Epic pheromones and eight Uncommon blades push each factor to 0.1, so the hit is
        // 100 × 0.1 × 0.1 = 1. This is the ninety-percent floor for each reduction.
        Give(Q("CausticPheromones", E), 6);
        Give(Q("GhostBlades", U), 7);
        Assert.Equal(100f * 0.1f * 0.1f, Hit(), 3);
    });

    [Fact]
    public void H5_LilyBlastFrenzyStacksAndFourPulsePlagueCloud() => InGame(() =>
    {
        CharacterBody body = TestGame.Body, victim = Enemy(6f), near = Enemy(9f);
        Give(Q("BlightZone", R));
        // The victim is blighted first and then killed by a 1000 hit. Only a blighted death
        // explodes, and the explosion hits the bystander 3 units away.
        DotController.InflictDot(victim.gameObject, body.gameObject, DotController.DotIndex.Blight, 5f, 1f);
        victim.healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = body.gameObject });
        // The bystander loses 12 × 0.9 = 10.8, so 110 − 10.8 = 99.2 is expected.
        Assert.Equal(110f - 12f * 0.9f, near.healthComponent.health, 3);

        Give(Q("SanguineChalice", U));
        BuffDef frenzy = Buff("VPP_BLOOD_FRENZY");
        // A 1.5 s bleed on the bystander gives one frenzy stack after 0.3 s and three after 1.8 s.
        // Five seconds later every stack has expired.
        DotController.InflictDot(near.gameObject, body.gameObject, DotController.DotIndex.Bleed, 1.5f, 1f);
        TestGame.Advance(0.3f);
        Assert.Equal(1, body.GetBuffCount(frenzy));
        TestGame.Advance(1.5f);
        Assert.Equal(3, body.GetBuffCount(frenzy));
        TestGame.Advance(5f);
        Assert.Equal(0, body.GetBuffCount(frenzy));

        Give(Q("VileCenser", R));
        float before = near.healthComponent.health;
        // The initial censer hit is followed by pulses. After 1.1 s the loss is 12 + 6 and the
        // cloud object exists.
        VileCenserDamageController.ProcessInitialVileCenserHit(body, near);
        // The cloud is found by its transform name, since the test holds no direct reference to
        // it.
        bool Cloud() => Object.FindObjectsOfType<Transform>().Any(t => t.name == "VPP Plague Cloud");
        TestGame.Advance(1.1f);
        Assert.Equal(before - 12f - 6f, near.healthComponent.health, 3);
        Assert.True(Cloud());
        // After 3 more seconds the loss is 12 + 4 × 6 = 36, and the cloud is gone, so exactly four
        // pulses fired.
        TestGame.Advance(3f);
        Assert.Equal(before - 12f - 4 * 6f, near.healthComponent.health, 3);
        Assert.False(Cloud());
    });

    [Fact]
    public void H6_ItemTriggersCutCooldownsTerrorizeBlastShieldAndSpawnWisps() => InGame(() =>
    {
        CharacterBody body = TestGame.Body, enemy = Enemy(3f);
        Give(Q("LowHealthOrbSpawner", R));
        var orbs = body.gameObject.AddComponent<LowHealthOrbSpawnerBehavior>();
        orbs.body = body;
        // With the ready buff set and 2 s left on the utility cooldown, one restoration leaves
        // 1.25 s.
        body.skillLocator.utility.cooldownRemaining = 2f;
        body.AddBuff(DLC4Content.Buffs.LowHealthOrbSpawnerReady);
        orbs.ProcessRestoration();
        Assert.Equal(1.25f, body.skillLocator.utility.cooldownRemaining, 3);

        Give(Q("DreamDemon", E));
        // The demon dies at the enemy's position, so the terror field lands on the enemy and not
        // on the owning player.
        DemonDies(enemy.transform.position);
        BuffDef terror = Buff("VPP_TERROR_FIELD_2");
        Assert.True(enemy.HasBuff(terror) && !body.HasBuff(terror));

        Give(Q("SprintDamage", U));
        float health = enemy.healthComponent.health;
        // The sprint attack is fired directly, with the expected loss 12 × 0.8 × 0.7 = 6.72.
        new EntityStates.SprintDamage.Active { attachedBody = body }.FireAttackAuthority();
        Assert.Equal(12f * 0.8f * 0.7f, health - enemy.healthComponent.health, 3);

        Give(Q("MushShot", L));
        health = enemy.healthComponent.health;
        // The stomp is expected to deal 12 × 2.2 × 0.75 = 19.8 and to give the player the third
        // fungal eruption buff.
        new EntityStates.MushShot.MushShotFall { body = body }.DoStompExplosionAuthority();
        Assert.Equal(12f * 2.2f * 0.75f, health - enemy.healthComponent.health, 3);
        Assert.True(body.HasBuff(Buff("VPP_FUNGAL_ERUPTION_3")));

        Give(Q("WispOnKill", L));
        var wisps = body.gameObject.AddComponent<WispOnKillBehavior>();
        wisps.body = body;
        // One SpawnWisp call with the Legendary variant leaves wispsSpawned at 2.
        wisps.SpawnWisp();
        Assert.Equal(2, wisps.wispsSpawned);

        Give(Q("VengefulSpirit", R));
        var spirit = new GameObject("Spirit").AddComponent<VengefulSpiritAttachmentController>();
        spirit.attachedBody = body;
        BuffDef invincible = RoR2Content.Buffs.HiddenInvincibility;
        // The inflictor is the spirit's own object, so this counts as the spirit's defeat. The
        // invincibility it grants is gone after 0.65 s.
        spirit.OnSpiritDefeatedServer(null, SpiritDefeat(spirit.gameObject));
        Assert.True(body.HasBuff(invincible));
        TestGame.Advance(0.65f);
        Assert.False(body.HasBuff(invincible));
        TestGame.Advance(3f);
        // 3.65 s after the first defeat a second one grants nothing. The same check confirms the
        // enemy no longer carries the demon's terror buff.
        spirit.OnSpiritDefeatedServer(null, SpiritDefeat(spirit.gameObject));
        Assert.False(body.HasBuff(invincible) || enemy.HasBuff(terror));
        TestGame.Advance(6.5f);
        // At 10.15 s after the first defeat the grant works again, so the wait between grants lies
        // between those two times.
        spirit.OnSpiritDefeatedServer(null, SpiritDefeat(spirit.gameObject));
        Assert.True(body.HasBuff(invincible));
    });

    [Fact]
    public void H7_InventorySelfTestRunsWhenTurnedOnInTheConfigFile()
    {
        // The smoke test is off by default, so its result line has not been logged before this
        // test.
        Assert.False(TestGame.Logged("HALLOWED_LIVE_INVENTORY"));
        var config = Chainloader.PluginInfos["com.pelvelia.VanillaPPHallowedQuality"].Instance.Config;
        string text = File.ReadAllText(config.ConfigFilePath);
        // The mark limits the later checks to log lines written after this point.
        int mark = TestGame.Mark();
        try
        {
            // The setting is flipped by rewriting the config file text and reloading it, because
            // the test reads the plugin's own config.
            File.WriteAllText(config.ConfigFilePath, text.Replace("RunInventorySmokeTestOnce = false", "RunInventorySmokeTestOnce = true"));
            config.Reload();
            TestGame.LoadStage(GameWorld.FirstStage);
            // At 0.9 s after the stage load no result has been logged yet; by 1.2 s the line
            // reports 108 passed.
            TestGame.Advance(0.9f);
            Assert.DoesNotContain(TestGame.Since(mark), l => l.Contains("HALLOWED_LIVE_INVENTORY"));
            TestGame.Advance(0.3f);
            Assert.Contains(TestGame.Since(mark), l => l.Contains("HALLOWED_LIVE_INVENTORY: 108 passed, 0 failed"));
        }
        finally
        {
            // The original text is written back and reloaded even when an assertion fails, so
            // later runs start with the test off.
            File.WriteAllText(config.ConfigFilePath, text);
            config.Reload();
        }
    }

    [Fact]
    public void H8_TenScrapItemsWithGradesTextAndIcons()
    {
        foreach (string pool in new[] { "Void", "Hallowed" })
        {
            // Each pool has an ungraded scrap item that the catalog links to four graded scrap
            // items.
            ItemDef normal = TestGame.Item($"VanillaPP_{pool}_Standard_Normal");
            Assert.Equal(pool + " Scrap", Language.GetString(normal.nameToken));
            Assert.Equal(QualityTier.None, QualityCatalog.GetQualityTier(normal.itemIndex));
            foreach (QualityTier tier in Tiers)
            {
                ItemDef item = TestGame.Item($"VanillaPP_{pool}_Standard_{tier}");
                Assert.Equal(item.itemIndex, QualityCatalog.GetItemIndexOfQuality(normal.itemIndex, tier));
                Assert.Equal($"{pool} Scrap <sprite name=\"Quality{tier}\">", Language.GetString(item.nameToken));
                Assert.Contains($"Preserves <sprite name=\"Quality{tier}\"> {tier} Quality", Language.GetString(item.descriptionToken));
                // Unlike the H1 variants, scrap grades are not named base name plus tier, e.g. no
                // "VanillaPP_Void_Standard_NormalRare" exists.
                Assert.Equal(ItemIndex.None, I(normal.name + tier));
            }
            // Every scrap item is tierless and uses its pool's icon sprite. The pickup definition,
            // its texture and the display prefab's sprite renderer all share that sprite, and the
            // texture is more than 2 pixels wide.
            foreach (ItemDef item in ItemCatalog.allItemDefs.Where(d => d.name.StartsWith($"VanillaPP_{pool}_Standard_")))
            {
                PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
                Assert.Equal((ItemTier.NoTier, pool + "ScrapIconSprite"), (item.tier, item.pickupIconSprite.name));
                Assert.Same(item.pickupIconSprite, pickup.iconSprite);
                Assert.Same(item.pickupIconSprite.texture, pickup.iconTexture);
                Assert.True(pickup.iconTexture.width > 2);
                Assert.Same(item.pickupIconSprite, pickup.displayPrefab.GetComponent<SpriteRenderer>().sprite);
            }
        }
        // Two pools times one ungraded plus four graded items gives 10 items with the VanillaPP_
        // prefix.
        Assert.Equal(10, ItemCatalog.allItemDefs.Count(d => d.name.StartsWith("VanillaPP_")));
        foreach (string line in new[] { "SCRAP_QUALITY_READY", "QUALITY_PRESENTATION_READY", "SCRAP_VISUALS_READY" }) Assert.True(TestGame.Logged(line), line);
    }

    [Fact]
    public void H9_ScrapperPutsHallowedAndVoidScrapStraightIntoTheInventory() => InGame(() =>
    {
        var scrapper = Object.FindObjectOfType<ScrapperController>();
        // Assigning the player's interactor lets BeginScrapping run for the player without a UI.
        scrapper.AssignPotentialInteractor(TestGame.Body.GetComponent<Interactor>());
        ItemIndex lily = Q("BlightZone", R), dagger = I("BleedOnHitVoid"), syringe = I("Syringe");
        // All three are scrappable, yet only the plain Syringe goes to the printer.
        Assert.All(new[] { lily, dagger, syringe }, i => Assert.True(ItemUtils.IsScrappable(ItemCatalog.GetItemDef(i))));
        foreach (ItemIndex item in new[] { lily, dagger, syringe })
        {
            Give(item);
            scrapper.BeginScrapping(new UniquePickup(PickupCatalog.FindPickupIndex(item)));
            Assert.Equal(0, N(item));
        }
        // The Rare lily turns straight into Rare Hallowed scrap in the inventory, with a
        // notification from lily to scrap. The void dagger gives ungraded Void scrap.
        Assert.Equal(1, N(I("VanillaPP_Hallowed_Standard_Rare")));
        Assert.Equal(1, N(I("VanillaPP_Void_Standard_Normal")));
        Assert.Contains(CharacterMasterNotificationQueue.pushed, p => p.from == lily && p.to == I("VanillaPP_Hallowed_Standard_Rare"));
        // The only queued print is white scrap, from the Syringe.
        Assert.Equal(PickupCatalog.FindPickupIndex(I("ScrapWhite")), Assert.Single(scrapper.pickupPrintQueue).pickupIndex);
    });

    [Fact]
    public void H10_QualityHexesRollPayAndUpgradeTheHallowedReward() => InGame(() =>
    {
        // The shrine's state machine is found by object name, and a large hex count is forced so
        // the share of graded hexes can be checked statistically.
        var shrine = Object.FindObjectsOfType<EntityStateMachine>().Single(m => m.name == "HallowedShrine");
        shrine.SetNextState(new GrantHexes { hexCount = 400 });
        TestGame.Advance(0.02f);
        List<ItemIndex> drops = Object.FindObjectsOfType<GenericPickupController>().Select(p => PickupCatalog.GetPickupDef(p.pickup.pickupIndex).itemIndex).ToList();
        Assert.Equal(400, drops.Count);
        Assert.All(drops, i => Assert.Equal(ItemTier.Hex, ItemCatalog.GetItemDef(i).tier));
        // All 400 drops are hex-tier. The graded count must fall between 36 and 84, a range wide
        // enough for random rolls.
        Assert.InRange(drops.Count(i => QualityCatalog.GetQualityTier(i) != QualityTier.None), 36, 84);

        // One Rare hex pays a life cost of 1 but not of 2.
        Interactor interactor = TestGame.Body.GetComponent<Interactor>();
        Give(Q("HexCurse", R));
        // One Rare hex cannot pay a cost of 2. The cauldron still accepts it for its cost of 1 and
        // consumes it.
        Assert.False(CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Hex).IsAffordable(2, interactor));
        UseCauldron(0.5f);
        Assert.Equal(0, N(Q("HexCurse", R)));
        // The first reward picker is destroyed so FindObjectOfType below finds only the next one.
        Object.DestroyImmediate(Object.FindObjectOfType<PickupPickerController>().gameObject);

        // The documented example (2 base, 1 Legendary, 2 Uncommon; two taken) after three plain hexes.
        ItemIndex share = I("ShareItemsWithEnemies");
        Give(I("HexCurse"), 3);
        Give(share, 2);
        Give(Q("ShareItemsWithEnemies", L));
        Give(Q("ShareItemsWithEnemies", U), 2);
        // The three plain hexes are consumed. Of the five copies, the Legendary and one Uncommon
        // are taken while both plain copies stay, so higher grades go first.
        UseCauldron(2f);
        Assert.Equal((0, 2, 1, 0), (N(I("HexCurse")), N(share), N(Q("ShareItemsWithEnemies", U)), N(Q("ShareItemsWithEnemies", L))));
        var reward = Object.FindObjectOfType<PickupPickerController>();
        // The first option is upgraded to Legendary, the highest grade taken, and its ungraded
        // base is a Hallowed item. The other options stay plain Hallowed items.
        Assert.Equal(L, QualityCatalog.GetQualityTier(ItemOf(reward.options[0])));
        Assert.Contains(ItemCatalog.GetItemDef(QualityCatalog.GetItemIndexOfQuality(ItemOf(reward.options[0]), QualityTier.None)), GameWorld.hallowedItems);
        Assert.All(reward.options.Skip(1), o => Assert.Contains(ItemCatalog.GetItemDef(ItemOf(o)), GameWorld.hallowedItems));

        // A choice dropped outside the cauldron, on a thread where no cauldron ran, keeps its options.
        var options = new[] { I("BlightZone"), I("MushShot") }.Select(i => new PickupPickerController.Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(i)), available = true }).ToArray();
        // The droplet is created on a separate thread where no cauldron ran, and then joined. Its
        // picker must keep both options in their order.
        var thread = new System.Threading.Thread(() => PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickerOptions = options }, Vector3.zero, Vector3.up));
        thread.Start();
        thread.Join();
        Assert.Equal(new[] { I("BlightZone"), I("MushShot") }, Object.FindObjectsOfType<PickupPickerController>().Single(p => p != reward).options.Select(ItemOf));
    });

    [Fact]
    public void H11_BazaarCauldronTakesHallowedScrapThenHallowedItems() => InGame(() =>
    {
        ItemIndex normal = I("VanillaPP_Hallowed_Standard_Normal"), rare = I("VanillaPP_Hallowed_Standard_Rare"), lily = I("BlightZone"),
            cap = Q("MushShot", E), voidScrap = I("VanillaPP_Void_Standard_Normal"), hex = I("HexCurse");
        foreach (ItemIndex item in new[] { cap, hex, voidScrap, lily, lily, lily, rare, normal }) Give(item);
        // Only taken-orbs recorded after this count are compared.
        int orbs = PurchaseInteraction.itemTakenOrbs.Count;
        UseCauldron(2f);
        // At the Bazaar, scrap is taken first (normal before Rare) and then the three lilies. The
        // Epic cap, the hex and the Void scrap are left.
        Assert.Equal(new[] { normal, rare, lily, lily, lily }, PurchaseInteraction.itemTakenOrbs.Skip(orbs).Select(o => o.item));
        Assert.Equal((1, 1, 1), (N(cap), N(hex), N(voidScrap)));
        var reward = Object.FindObjectOfType<PickupPickerController>();
        // The first reward takes the Rare grade from the Rare scrap.
        Assert.Equal(R, QualityCatalog.GetQualityTier(ItemOf(reward.options[0])));
        Object.DestroyImmediate(reward.gameObject);

        // A second use takes only the Epic cap, and every option it gives is a Hallowed item.
        UseCauldron(2f);
        Assert.Equal(cap, PurchaseInteraction.itemTakenOrbs.Skip(orbs + 5).Single().item);
        Assert.Equal((0, 1, 1), (N(cap), N(hex), N(voidScrap)));
        Assert.All(Object.FindObjectOfType<PickupPickerController>().options, o => Assert.Contains(ItemCatalog.GetItemDef(ItemOf(o)), GameWorld.hallowedItems));

        // On the first stage the cauldron takes the leftover hex, while Hallowed scrap and the
        // lily stay.
        TestGame.LoadStage(GameWorld.FirstStage);
        Give(normal);
        Give(lily);
        UseCauldron(2f);
        Assert.Equal((0, 1, 1), (N(hex), N(normal), N(lily)));
    }, GameWorld.Bazaar);

    [Fact]
    public void H12_ConsoleCommandsGiveTheSenderOneItemOrFail() => InGame(() =>
    {
        foreach (var (command, item) in new[] { ("vpp_give_hallowed_scrap", I("VanillaPP_Hallowed_Standard_Normal")),
            ("vpp_give_void_scrap", I("VanillaPP_Void_Standard_Normal")), ("vpp_give_hallowed_quality", Q("BlightZone", U)) })
        {
            // With the player as sender, each command adds exactly one of its item.
            RoR2.Console.instance.SubmitCmd(TestGame.Player, command);
            Assert.Equal(1, N(item));
            int mark = TestGame.Mark();
            // With a null sender the command gives nothing and logs the failure message; the mark
            // scopes the check to this call.
            RoR2.Console.instance.SubmitCmd(null, command);
            Assert.Contains(TestGame.Since(mark), l => l.Contains($"Command \"{command}\" failed: No live player inventory or item definition."));
        }
        Assert.True(TestGame.Logged("UPDATE1_COMMAND_CHECK: READY"));
    });

    [Fact]
    public void Load_StopsOnAMissingAmbiguousOrUnloadableAddress()
    {
        const string key = "RoR2/DLC4/BlightZone/BlightZone.asset", other = "RoR2/DLC4/Old/BlightZone.asset";
        ItemDef lily = TestGame.Item("BlightZone");
        var created = new List<ItemQualityGroup>();
        // The non-public constructor is called with a list to collect created groups and a no-op
        // progress reporter.
        var args = (QualityContentLoadArgs)Activator.CreateInstance(typeof(QualityContentLoadArgs), BindingFlags.NonPublic | BindingFlags.Instance, null,
            new object[] { created, new Progress<float>() }, null);
        string Fail()
        {
            // Load is an iterator, so it is driven to the end inside Assert.Throws, and the
            // exception message is returned.
            var load = (IEnumerator)AccessTools.Method(T("VanillaPPHallowedQuality.QualityVariants"), "Load").Invoke(null, new object[] { args });
            return Assert.Throws<InvalidOperationException>(() => { while (load.MoveNext()) { } }).Message;
        }
        try
        {
            // Three faults in turn: no address, an address holding a BuffDef, and two addresses
            // for the same item name.
            Addressables.UnregisterAsset(key);
            Assert.Equal("Missing installed DLC4 item address: BlightZone", Fail());
            Addressables.RegisterAsset(key, ScriptableObject.CreateInstance<BuffDef>());
            Assert.Equal("Failed loading Hallowed item: " + key, Fail());
            Addressables.RegisterAsset(key, lily);
            Addressables.RegisterAsset(other, lily);
            Assert.Equal("Ambiguous item address: BlightZone", Fail());
        }
        finally
        {
            // The extra address is removed and the real one restored, whatever the outcome.
            Addressables.UnregisterAsset(other);
            Addressables.RegisterAsset(key, lily);
        }
        // None of the failing loads added a group, and the groups built at boot still map Corpse
        // Lily to the real item.
        Assert.Empty(created);
        Assert.Equal(lily.itemIndex, Groups["Corpse Lily"].BaseItemIndex);
    }

    [Fact]
    public void Effects_SumGradesOrTakeTheBestAndNeedTheirTrigger() => InGame(() =>
    {
        CharacterBody body = TestGame.Body, enemy = Enemy(3f);
        Give(Q("RechargeableJump", U), 2);
        Give(Q("RechargeableJump", E));
        body.characterMotor.isGrounded = false;
        TestGame.Advance(0.02f);
        // Two Uncommon and one Epic vessel sum to 1 + 2 × 3 + 8 = 15 crit in the air.
        Assert.Equal(1f + 2 * 3f + 8f, body.crit, 3);

        Give(Q("DreamDemon", U));
        Give(Q("DreamDemon", L));
        DemonDies(enemy.transform.position);
        // With Uncommon and Legendary demons only the best grade's terror buff is applied, not the
        // lowest.
        Assert.True(enemy.HasBuff(Buff("VPP_TERROR_FIELD_3")) && !enemy.HasBuff(Buff("VPP_TERROR_FIELD_0")));

        Give(Q("GoldenGoose", L));
        var goose = body.gameObject.AddComponent<GoldenGooseBodyBehavior>();
        (goose.body, goose.stack) = (body, 0);
        var hit = new DamageMacroData { damageCalculation = 100f, attackerBody = body };
        goose.MidasTouch(ref hit);
        Assert.Equal(100f, hit.damageCalculation);

        Give(Q("SanguineChalice", L));
        // A direct hit without a bleed gives no frenzy stack, even with the Legendary chalice.
        enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = body.gameObject });
        Assert.Equal(0, body.GetBuffCount(Buff("VPP_BLOOD_FRENZY")));

        Give(Q("VengefulSpirit", L));
        var spirit = new GameObject("Spirit").AddComponent<VengefulSpiritAttachmentController>();
        spirit.attachedBody = body;
        // The inflictor is the enemy rather than the spirit, so no invincibility is granted.
        spirit.OnSpiritDefeatedServer(null, SpiritDefeat(enemy.gameObject));
        Assert.False(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
    });

    [Fact]
    public void Scrapping_GradeFollowsQualityAndVoidComesBeforeHallowed() => InGame(() =>
    {
        var scrapper = Object.FindObjectOfType<ScrapperController>();
        scrapper.AssignPotentialInteractor(TestGame.Body.GetComponent<Interactor>());
        foreach (var (item, scrap) in new[] { (Q("BleedOnHitVoid", E), "VanillaPP_Void_Standard_Epic"), (I("BlightZone"), "VanillaPP_Hallowed_Standard_Normal"),
            (Q("WispOnKill", L), "VanillaPP_Hallowed_Standard_Legendary") })
        {
            Give(item);
            scrapper.BeginScrapping(new UniquePickup(PickupCatalog.FindPickupIndex(item)));
            // A graded item gives scrap of the same grade and a plain one gives ungraded scrap.
            // Each lands in the inventory rather than the print queue.
            Assert.Equal((0, 1), (N(item), N(I(scrap))));
        }
        Assert.Empty(scrapper.pickupPrintQueue);
        // Hexes of any grade and Hallowed scrap itself cannot be scrapped.
        Assert.All(new[] { I("HexCurse"), Q("HexCurse", R), I("VanillaPP_Hallowed_Standard_Rare") }, i => Assert.False(ItemUtils.IsScrappable(ItemCatalog.GetItemDef(i))));
    });

    [Fact]
    public void HexCost_CountsQualityHexesOnlyForTheHexCostAndBazaarRefusesHexes() => InGame(() =>
    {
        Interactor interactor = TestGame.Body.GetComponent<Interactor>();
        Give(I("Blindness"));
        Give(Q("HexCurse", R), 2);
        // Blindness and two Rare hexes cover a hex cost of 3 but not 4. Quality hexes do not count
        // toward a money cost.
        Assert.True(CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Hex).IsAffordable(3, interactor));
        Assert.False(CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Hex).IsAffordable(4, interactor));
        Assert.False(CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Money).IsAffordable(5000, interactor));

        TestGame.LoadStage(GameWorld.Bazaar);
        Give(I("VanillaPP_Void_Standard_Rare"));
        int orbs = PurchaseInteraction.itemTakenOrbs.Count;
        // Void scrap is never taken by the Bazaar cauldron, and with only hexes and Void scrap
        // held nothing is taken, every count is unchanged and no picker appears.
        UseCauldron(1f);
        Assert.Equal(orbs, PurchaseInteraction.itemTakenOrbs.Count);
        Assert.Equal((1, 2, 1), (N(I("Blindness")), N(Q("HexCurse", R)), N(I("VanillaPP_Void_Standard_Rare"))));
        Assert.Null(Object.FindObjectOfType<PickupPickerController>());
    });
}
