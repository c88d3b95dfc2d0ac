// Jobs C1-C7 of GalvoRix.Compatibility.Plugin (003) from the booted game, then the rules, branches
// and error paths they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ArtifactOfParallel;
using BepInEx.Bootstrap;
using ItemQualities;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using StageDebrief.Tracking;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoRix.Tests;

/// <summary>
/// Each test works on the one booted game reached through TestGame, so anything it changes
/// (inventory, extra players, the ParallelArtifact flag, config values, spawned objects) is put
/// back in a finally block; without that, counts and owners would leak into the next test. The
/// private helpers at the end spawn chests, fire projectiles, count effect clones and reach the
/// compatibility assembly's non-public static members by name through reflection.
/// </summary>
public class CompatibilityJobTests
{
    private static Inventory Inv => TestGame.Inventory;
    /// <summary>
    /// The compatibility plugin's assembly. Policy and Hook look its internal types up here by full
    /// name, so renaming one of those types breaks these tests only at run time.
    /// </summary>
    private static readonly Assembly Compat = typeof(GalvoRix.Compatibility.Plugin).Assembly;
    /// <summary>
    /// Non-public static members only: Policy, Hook and the manipulator targets below are all
    /// private static methods, and a public or instance method with the same name would not be
    /// found.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    static CompatibilityJobTests() => _ = TestGame.Player; // boots the game before a test reaches it

    [Fact]
    public void C1_BloomNeverUpgradesCustomScrapButUpgradesOrdinaryItems()
    {
        // Snapshot of every held item and its permanent count, taken before the inventory is
        // emptied, so the finally block can rebuild exactly what the other tests expect the player
        // to hold.
        var held = Inv.itemAcquisitionOrder.ToDictionary(i => i, i => Inv.GetItemCountPermanent(i));
        var scrap = new[] { "Void_Standard_Normal", "Hallowed_Standard_Epic", "Void_Standard_Legendary" }.Select(n => ItemCatalog.FindItemIndex("VanillaPP_" + n)).ToArray();
        // The queue's length before the test; skipping that many entries later leaves only the
        // upgrades made here.
        int pushed = CharacterMasterNotificationQueue.pushed.Count;
        try
        {
            // An empty inventory leaves two of each of the three scrap items and a single Hoof as
            // the only upgrade candidates.
            SetInventory(new Dictionary<ItemIndex, int>());
            foreach (ItemIndex item in scrap) Inv.GiveItemPermanent(item, 2);
            Inv.GiveItemPermanent(RoR2Content.Items.Hoof);
            for (int i = 0; i < 4; i++) TestGame.Player.master.TryCloverVoidUpgrades();
            // Every scrap count must still be 2 after four upgrade passes.
            Assert.All(scrap, item => Assert.Equal(2, Inv.GetItemCountPermanent(item)));
            var upgrades = CharacterMasterNotificationQueue.pushed.Skip(pushed).ToList();
            // Four notifications for four calls, and each must start where the previous one ended:
            // the first turns the Hoof into something, the next upgrades that result, and so on,
            // so scrap never enters the chain.
            Assert.Equal(4, upgrades.Count);
            Assert.Equal(RoR2Content.Items.Hoof.itemIndex, upgrades[0].from);
            for (int i = 1; i < 4; i++) Assert.Equal(upgrades[i - 1].to, upgrades[i].from);
            Assert.True(TestGame.Logged("BLOOM_EXCLUDED: VanillaPP_Void_Standard_Normal, VanillaPP_Void_Standard_Uncommon"));
        }
        finally { SetInventory(held); }
    }

    [Fact]
    public void C2_QualityChestOpensOnlyForItsOwnerAndKeepsItsOwner()
    {
        NetworkUser second = GameWorld.AddPlayer("Second", false);
        // End turns this back off in the finally block.
        ParallelArtifact.Enabled = true;
        // Both chests start out owned by the second player.
        GameObject quality = Chest(ItemQualitiesContent.SpawnCards.QualityChest1, second), normal = Chest(GameWorld.chest1Card, second);
        try
        {
            var purchase = quality.GetComponent<PurchaseInteraction>();
            Interactor mine = TestGame.Body.GetComponent<Interactor>(), owners = second.master.GetBody().GetComponent<Interactor>();
            // The local player is refused, and even calling OnInteractionBegin directly must leave
            // the chest unbought.
            Assert.Equal(Interactability.Disabled, purchase.GetInteractability(mine));
            purchase.OnInteractionBegin(mine);
            Assert.True(purchase.available);
            Assert.Equal(Interactability.Available, purchase.GetInteractability(owners));
            purchase.OnInteractionBegin(owners);
            Assert.True(quality.GetComponent<ChestBehavior>().isOpened);

            NetworkUserId ownerId = second.id;
            // The owner leaves and 1.1 s of game time passes. Afterwards the quality chest must
            // still carry the departed user's ID, while the ordinary chest has lost its owner.
            GameWorld.RemovePlayer(second);
            TestGame.Advance(1.1f);
            Assert.True(quality.GetComponent<ParallelOwner>().HasOwner);
            Assert.Equal(ownerId, quality.GetComponent<ParallelOwner>().OwnerId);
            Assert.False(normal.GetComponent<ParallelOwner>().HasOwner);

            // An ordinary chest card with weight 24 and placement settings that the added quality
            // card is expected to match.
            var chest = new DirectorCard { spawnCard = GameWorld.chest1Card, selectionWeight = 24, minimumStageCompletions = 2, preventOverhead = true, spawnDistance = DirectorCard.MonsterSpawnDistance.Far };
            var dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            dccs.categories = new[] { new DirectorCardCategorySelection.Category { name = "Chests", cards = new[] { chest } } };
            // This is set to 20 so that the expected 15 below shows tryAddCustomInteractables
            // writing the cost back onto the quality spawn card itself, since added.spawnCard is
            // that same card.
            ItemQualitiesContent.SpawnCards.QualityChest1.directorCreditCost = 20;
            CustomInteractableHandler.tryAddCustomInteractables(dccs);
            DirectorCard added = dccs.categories[0].cards.Single(c => c.spawnCard == ItemQualitiesContent.SpawnCards.QualityChest1);
            // The chest card's weight of 24 must drop to 21 and the new quality card must get 7.
            // Its stage completions, overhead prevention and spawn distance must equal the chest
            // card's 2, true and Far.
            Assert.Equal((21, 7), (chest.selectionWeight, added.selectionWeight));
            Assert.Equal((15, 2, true, DirectorCard.MonsterSpawnDistance.Far),
                (added.spawnCard.directorCreditCost, added.minimumStageCompletions, added.preventOverhead, added.spawnDistance));
        }
        finally { End(second, quality, normal); }
    }

    [Fact]
    public void C3_TwoPlayersEndWithEqualPrivateChestsAQuarterOfThemQuality()
    {
        NetworkUser second = GameWorld.AddPlayer("Second", false);
        ParallelArtifact.Enabled = true;
        // World positions of every interactable the director spawns, filled by the placed handler.
        var places = new List<Vector3>();
        // Seven small chests (105 credits, 15 each), so the players' first deal is uneven.
        Action<SceneDirector, DirectorCardCategorySelection> small = (director, dccs) =>
        {
            director.interactableCredit = 105;
            // Keeps only the cards that cost 15 in every category, so each spawn is one small
            // chest.
            for (int i = 0; i < dccs.categories.Length; i++)
                dccs.categories[i].cards = dccs.categories[i].cards.Where(c => c.spawnCard.directorCreditCost == 15).ToArray();
        };
        Action<SceneDirector, GameObject, DirectorCard> placed = (director, chest, card) => places.Add(chest.transform.position);
        // Both handlers go on static events; the finally block unsubscribes them so later stage
        // loads spawn normally.
        SceneDirector.onGenerateInteractableCardSelection += small;
        SceneDirector.onSpawnInteractableServer += placed;
        // Log position before the load; Since(mark) later returns only the lines written after it.
        int mark = TestGame.Mark();
        try
        {
            TestGame.LoadStage("stage1");
            Assert.Equal(7, places.Count);
            var lines = TestGame.Since(mark);
            // Seven eligible chests over two players gives 3 each with 1 left over, so one chest
            // is removed to make the shares equal.
            Assert.Contains(lines, l => l.Contains("players=2, eligibleBefore=7, perPlayer=3, removed=1"));
            // Owner slots follow the users' ID order; chests that Update1 swapped count as quality.
            var slots = new[] { TestGame.Player, second }.OrderBy(u => u.id.ToString(), StringComparer.Ordinal).ToList();
            for (int slot = 1; slot <= slots.Count; slot++)
            {
                // Slots are 1-based in the log, hence slots[slot - 1].
                var owned = Object.FindObjectsOfType<ParallelOwner>().Where(o => o.HasOwner && o.OwnerId == slots[slot - 1].id).ToList();
                Assert.Equal(3, owned.Count);
                // Quality chests are counted by the name prefix of their spawned object.
                int quality = owned.Count(o => o.name.StartsWith("QualityChest1", StringComparison.Ordinal));
                Assert.True(quality >= 1);
                // The per-slot log line must report this slot, 3 eligible chests and the same
                // quality count found in the scene.
                Assert.Contains(lines, l => l.Contains($"ownerSlot={slot}, eligibleChests=3, ") && l.EndsWith($"qualityAfter={quality}"));
                // Each owned chest, quality or not, must stand where the director placed one, so a
                // swapped chest takes the place of the one it replaced.
                Assert.All(owned, o => Assert.Contains(o.transform.position, places));
            }
        }
        finally
        {
            SceneDirector.onGenerateInteractableCardSelection -= small;
            SceneDirector.onSpawnInteractableServer -= placed;
            End(second);
        }
    }

    [Fact]
    public void C4_HallowedVariantTextAndLiveTotalsInTooltipAndInspectPanel()
    {
        ItemIndex lily = ItemCatalog.FindItemIndex("BlightZone");
        // The same Corpse Lily item at two quality grades. The rare one's text is checked, and
        // both are later given to the player.
        ItemIndex uncommon = QualityCatalog.GetItemIndexOfQuality(lily, QualityTier.Uncommon), rare = QualityCatalog.GetItemIndexOfQuality(lily, QualityTier.Rare);
        ItemDef def = ItemCatalog.GetItemDef(rare);
        // The part of the description shared by the catalog text and the live text; only the
        // damage figure and the stack suffix differ.
        const string text = "Leave a blighting zone.\n<sprite name=\"Quality\"> Blighted enemies explode on death for <style=cIsDamage>";
        Assert.Equal("Corpse Lily <sprite name=\"QualityRare\">", Language.GetString(def.nameToken));
        // The catalog text gives the rare grade's 90% base damage plus 90% per stack, and the
        // pickup text must be identical to it.
        Assert.Equal(text + "90%</style> base damage <style=cStack>(+90% per stack)</style>.", Language.GetString(def.descriptionToken));
        Assert.Equal(Language.GetString(def.descriptionToken), Language.GetString(def.pickupToken));

        var hud = new GameObject("HUD", typeof(HUD));
        var icon = new GameObject("ItemIcon", typeof(TooltipProvider), typeof(ItemIcon)).GetComponent<ItemIcon>();
        var panel = new GameObject("InspectPanel", typeof(InspectPanelController)).GetComponent<InspectPanelController>();
        var description = new GameObject("Description", typeof(TextMeshProUGUI), typeof(LanguageTextMeshController));
        // worldPositionStays false keeps the new objects' local values. The icon and panel must
        // sit under the HUD object, which is destroyed in finally together with all of them.
        icon.transform.SetParent(hud.transform, false);
        panel.transform.SetParent(hud.transform, false);
        description.transform.SetParent(panel.transform, false);
        // The panel's description target is a private field, so it is set by reflection to make
        // the panel write into this text component.
        typeof(InspectPanelController).GetField("InspectDescription", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, description.GetComponent<LanguageTextMeshController>());
        icon.inspectPanel = panel;
        try
        {
            var tooltip = icon.GetComponent<TooltipProvider>();
            // Before the HUD targets a body, the tooltip shows the catalog description unchanged.
            icon.SetItemIndex(rare, 1, false);
            Assert.Equal(Language.GetString(def.descriptionToken), tooltip.bodyText);
            Inv.GiveItemPermanent(uncommon, 2);
            Inv.GiveItemPermanent(rare, 1);
            // With two uncommon and one rare lily held and the player's body targeted, the tooltip
            // must switch to a live total of 210% and drop the per-stack suffix.
            hud.GetComponent<HUD>().targetBodyObject = TestGame.Body.gameObject;
            string live = text + "210%</style> base damage.";
            Assert.Equal(live, tooltip.bodyText);
            // Passing true as the third argument must add a red Disabled line above the same live
            // text.
            icon.SetItemIndex(rare, 1, true);
            Assert.Equal("<style=cDeath>Disabled</style>\n" + live, tooltip.bodyText);
            // Clicking the icon must copy the live text, without the Disabled line, into the
            // inspect panel's description.
            icon.ItemClicked();
            Assert.Equal(live, description.GetComponent<TMP_Text>().text);
        }
        finally
        {
            Inv.RemoveItemPermanent(uncommon, 2);
            Inv.RemoveItemPermanent(rare, 1);
            // Destroying the HUD also destroys the icon, panel and description built under it.
            Object.DestroyImmediate(hud);
        }
    }

    [Fact]
    public void C5_GhostCapImpactFilterDeathEffectBudgetAndLagFixBypass()
    {
        var fired = new List<GameObject>();
        GameObject rocket = GameWorld.rocketProjectilePrefab, orb = ItemQualitiesContent.Prefabs.SharedSufferingOrbOnKillProjectile;
        GameObject death = ItemQualitiesContent.Prefabs.SharedSufferingOrbDeathEffect, owner = TestGame.Body.gameObject;
        try
        {
            var rockets = Fire(fired, rocket, 30, owner);
            // All thirty rockets are fired, but only 24 of them may show a ghost.
            Assert.Equal((30, 24), (rockets.Count, rockets.Count(r => r.ghost)));
            // Destroying five rockets that had ghosts frees five places under the cap, so of six
            // new rockets exactly five get ghosts.
            foreach (var shown in rockets.Where(r => r.ghost).Take(5)) Object.Destroy(shown.gameObject);
            var again = Fire(fired, rocket, 6, owner);
            Assert.Equal((6, 5), (again.Count, again.Count(r => r.ghost)));

            TestGame.Advance(1.1f);
            var crystal = Fire(fired, orb, 2, owner).Single(); // LagFix merges the second one
            var deploy = crystal.GetComponent<ProjectileInstantiateDeployableOnImpact>();
            // Two impacts on the same crystal must deploy only once.
            crystal.Impact(default);
            crystal.Impact(default);
            Assert.Equal(1, deploy.deployed);
            // An orb with no owner must deploy nothing on impact and be destroyed within the next
            // 0.02 s step. Assert.False relies on a destroyed Unity object converting to false.
            var orphan = Fire(fired, orb, 1, null).Single();
            orphan.Impact(default);
            Assert.Equal(0, orphan.GetComponent<ProjectileInstantiateDeployableOnImpact>().deployed);
            TestGame.Advance(0.02f);
            Assert.False(orphan);

            int before = Effects().Count;
            // One EffectData is reused for all twelve calls, so checking its scale afterwards
            // shows the clamp is applied only to the spawned objects.
            var data = new EffectData { scale = 35f };
            for (int i = 0; i < 12; i++) EffectManager.SpawnEffect(death, data, false);
            var effects = Effects().Skip(before).ToList();
            // Of twelve death effects spawned at one moment, only 8 appear, each scaled down from
            // 35 to 20.
            Assert.Equal(8, effects.Count);
            Assert.All(effects, e => Assert.Equal(20f, e.transform.localScale.x));
            Assert.Equal(35f, data.scale);
            // After 1.02 s the budget is open again, so one more spawn brings the count to before
            // + 9.
            TestGame.Advance(1.02f);
            EffectManager.SpawnEffect(death, data, false);
            Assert.Equal(before + 9, Effects().Count);
        }
        finally
        {
            // Besides every fired projectile, this removes any orb clones spawned by the impacts,
            // found by their clone name.
            foreach (GameObject o in fired.Concat(Object.FindObjectsOfType<GameObject>().Where(g => g.name == "QualitySharedSufferingOrb(Clone)"))) if (o) Object.Destroy(o);
            // One step lets the deferred Object.Destroy calls take effect before the next test.
            TestGame.Advance(0.02f);
        }
    }

    [Fact]
    public void C6_StageDebriefDropsForeignPrivateChestsOnly()
    {
        NetworkUser second = GameWorld.AddPlayer("Second", false);
        ParallelArtifact.Enabled = true;
        // Three ordinary chests with no owner yet; ownership is set only after the first scan.
        GameObject[] chests = { Chest(GameWorld.chest1Card, null), Chest(GameWorld.chest1Card, null), Chest(GameWorld.chest1Card, null) };
        // The loot record is keyed by each chest's PurchaseInteraction instance ID, not by its
        // GameObject.
        int[] ids = chests.Select(c => c.GetComponent<PurchaseInteraction>().GetInstanceID()).ToArray();
        try
        {
            StageRecord stage = StageDebrief.StageDebriefPlugin.Tracker.CurrentStage;
            // 2.1 s of game time lets the tracker scan, and all three unowned chests must be
            // recorded.
            TestGame.Advance(2.1f);
            Assert.All(ids, id => Assert.True(stage.Loot.ContainsKey(id)));
            // After another scan, only the chest owned by the other player is dropped; the local
            // player's chest and the unowned one stay.
            chests[0].GetComponent<ParallelOwner>().SetOwner(second);
            chests[1].GetComponent<ParallelOwner>().SetOwner(TestGame.Player);
            TestGame.Advance(2.1f);
            Assert.Equal(new[] { false, true, true }, ids.Select(stage.Loot.ContainsKey));
        }
        finally { End(second, chests); }
    }

    [Fact]
    public async Task C7_ValidationStartPassesItsAssertionsAndQuitsByItself()
    {
        // Derives the example host's output folder from the test's own by swapping the
        // tests/GalvoRix.Tests part of the path for example/Host.
        string host = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "GalvoRix.Tests"), Path.Combine("example", "Host")), "Host.dll");
        string cache = Path.Combine(Path.GetDirectoryName(host), "BepInEx", "cache", "VppValidationQuality");
        // Deleting the cache first means the groups.txt check at the end can pass only if this run
        // wrote the file.
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(host);
        start.ArgumentList.Add("--vpp-validate");
        using Process process = Process.Start(start); // standard input stays open: the host must quit by itself
        // One 60 s token bounds both the read and the wait. If it fires, the awaits throw and the
        // finally block kills the process and its children.
        using var timeout = new CancellationTokenSource(60000);
        try
        {
            string output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // The host must report all 225 assertions as passed, print no failure line, and exit
            // with code 0.
            Assert.Contains("VPP_RUNTIME_PASS: 225 startup/catalog assertions.", output);
            Assert.DoesNotContain("VPP_RUNTIME_FAIL", output);
            Assert.Equal(0, process.ExitCode);
            Assert.True(File.Exists(Path.Combine(cache, "ItemGroups", "groups.txt")));
        }
        finally { if (!process.HasExited) process.Kill(true); }
    }

    [Fact]
    public void Policies_WeightQuotaShareValueAndNameRules()
    {
        Assert.Equal(2, Policy<int>("ChestWeightUnit", 6, 4)); // 2.5 rounds to even
        // With both inputs zero, the unit is still 1.
        Assert.Equal(1, Policy<int>("ChestWeightUnit", 0, 0));
        // Zero, eight and nine chests require 0, 2 and 3 quality chests.
        Assert.Equal(new[] { 0, 2, 3 }, new[] { 0, 8, 9 }.Select(n => Policy<int>("RequiredQualityChestCount", n)));
        // The expected deficits fit a need of 3 for 9 chests. One held leaves 2, and a negative
        // count leaves 3 as if none were held. Four chests with 3 held give 0 rather than a
        // negative number.
        Assert.Equal(new[] { 2, 3, 0 }, new[] { (9, 1), (9, -2), (4, 3) }.Select(p => Policy<int>("QualityChestQuotaDeficit", p.Item1, p.Item2)));
        // Ten chests over three players give 3 each; zero players give 0 rather than failing.
        Assert.Equal(new[] { 3, 0 }, new[] { (10, 3), (5, 0) }.Select(p => Policy<int>("EqualChestCountPerPlayer", p.Item1, p.Item2)));
        // Ten over three leaves 1; with zero players all 7 remain; a negative chest count leaves
        // 0.
        Assert.Equal(new[] { 1, 7, 0 }, new[] { (10, 3), (7, 0), (-2, 3) }.Select(p => Policy<int>("EqualChestRemainder", p.Item1, p.Item2)));
        float[] values = { 1f, 2f, 3f, 4f };
        // The values are 1 to 4 with base index 0. No counts give values[0] = 1. Counts {2,0,1,0}
        // give 2×1 + 1×3 = 5 when the flag is false, and 3, the value of the highest held slot,
        // when it is true. All-zero counts fall back to 1.
        Assert.Equal(new[] { 1f, 5f, 3f, 1f }, new (int[], bool)[] { (null, false), (new[] { 2, 0, 1, 0 }, false), (new[] { 2, 0, 1, 0 }, true), (new int[4], true) }
            .Select(c => Policy<float>("QualityValue", values, 0, c.Item1, c.Item2)));
        // Only the first case is excluded: the first three flags all true and the fourth false.
        // Any one of those three being false keeps the entry.
        Assert.Equal(new[] { false, true, true, true }, new[] { (true, true, true, false), (false, true, true, false), (true, false, true, false), (true, true, false, false) }
            .Select(c => Policy<bool>("ShouldIncludeStageLootEntry", c.Item1, c.Item2, c.Item3, c.Item4)));
        // Matching ignores case ("voidSCRAP") and accepts a hallowed scrap name. It rejects plain
        // white scrap and a void item that is not scrap, and gives false for null.
        Assert.Equal(new[] { true, true, false, false, false }, new[] { "voidSCRAP", "HallowedScrapGreen", "ScrapWhite", "BleedOnHitVoid", null }
            .Select(n => Policy<bool>("ProtectedScrapName", n)));
    }

    [Fact]
    public void Manipulators_ThrowWhenTheirPatternIsMissing()
    {
        // A method with none of the IL the manipulators look for, and one whose only local is a
        // UnityEngine.Object; both are used as hook targets below.
        MethodInfo noPattern = typeof(CompatibilityJobTests).GetMethod(nameof(NoPattern), Hidden);
        MethodInfo objectLocal = typeof(CompatibilityJobTests).GetMethod(nameof(ObjectLocal), Hidden);
        // Each manipulator applied to a method without its pattern must throw rather than leave
        // the method unpatched, and the message text tells which check failed.
        Assert.Contains("Bloom candidate-list hook did not match", Hook(noPattern, "ScrapProtection", "FilterCandidates"));
        Assert.Contains("Projectile ghost IL pattern missing", Hook(noPattern, "Performance", "LimitGhosts"));
        Assert.Contains("Projectile ghost prefab local missing", Hook(objectLocal, "Performance", "LimitGhosts"));
    }

    [Fact]
    public void QualityChestGuard_UnownedOpensMonstersRefusedOwnerKeptWhenShared()
    {
        GameObject unowned = Chest(ItemQualitiesContent.SpawnCards.QualityChest1, null);
        // An owned quality chest and an owned ordinary chest, both for the local player.
        GameObject owned = Chest(ItemQualitiesContent.SpawnCards.QualityChest2, TestGame.Player), normal = Chest(GameWorld.chest2Card, TestGame.Player);
        CharacterBody monster = GameWorld.SpawnCharacter(GameWorld.monsterBodyPrefab, TeamIndex.Monster, new Vector3(30f, 0f, -5f));
        try
        {
            // A quality chest with no owner stays usable by anyone.
            Assert.Equal(Interactability.Available, unowned.GetComponent<PurchaseInteraction>().GetInteractability(TestGame.Body.GetComponent<Interactor>()));
            // A monster's interactor is refused the owned quality chest.
            Assert.Equal(Interactability.Disabled, owned.GetComponent<PurchaseInteraction>().GetInteractability(monster.GetComponent<Interactor>()));
            TestGame.Advance(1.1f); // the artifact is off: owners are shared out
            // With the artifact off, the quality chest must still get an owner while the ordinary
            // chest gets none.
            Assert.True(owned.GetComponent<ParallelOwner>().HasOwner);
            Assert.False(normal.GetComponent<ParallelOwner>().HasOwner);
        }
        finally { End(null, unowned, owned, normal, monster.master.gameObject, monster.gameObject); }
    }

    [Fact]
    public void StageDebriefFilter_OtherCategoriesAndUnknownChestsStillRecord()
    {
        NetworkUser second = GameWorld.AddPlayer("Second", false);
        GameObject chest = Chest(GameWorld.chest1Card, null);
        // A fresh record rather than the tracker's current stage, so only the three calls below
        // fill it.
        var stage = new StageRecord();
        try
        {
            TestGame.Advance(0.02f);
            chest.GetComponent<ParallelOwner>().SetOwner(second);
            int id = chest.GetComponent<PurchaseInteraction>().GetInstanceID();
            // A Shops entry for the foreign chest and a Chests entry for an ID that no object has
            // (-1) are both recorded.
            LootScanner.Record(stage, id, LootCategory.Shops, "Chest", false);
            LootScanner.Record(stage, -1, LootCategory.Chests, "Gone", false);
            Assert.Equal(2, stage.Loot.Count);
            // Recording the foreign private chest under Chests removes its ID, including the Shops
            // entry stored under that same ID, which leaves only -1.
            LootScanner.Record(stage, id, LootCategory.Chests, "Chest", false);
            Assert.Equal(new[] { -1 }, stage.Loot.Keys);
        }
        finally { End(second, chest); }
    }

    [Fact]
    public void Performance_CrystalGhostCapExhaustSettingAndOtherEffects()
    {
        var fired = new List<GameObject>();
        // Bind returns the plugin's existing entry for this key, so setting Value changes the live
        // setting; the finally block sets it back to true.
        var bypass = Chainloader.PluginInfos[GalvoRix.Compatibility.Plugin.Id].Instance.Config.Bind("Compatibility", "BypassLossyExhaustMerge", true);
        // Fourteen owners for one crystal each, plus a fifteenth object used only as an effect
        // prefab.
        var owners = Enumerable.Range(0, 14).Select(i => new GameObject("Owner" + i)).Append(new GameObject("OtherEffect")).ToList();
        try
        {
            var crystals = owners.Take(14).SelectMany(o => Fire(fired, ItemQualitiesContent.Prefabs.SharedSufferingOrbOnKillProjectile, 1, o)).ToList();
            // All fourteen crystals from fourteen owners exist, but only 12 show a ghost.
            Assert.Equal((14, 12), (crystals.Count, crystals.Count(c => c.ghost)));
            bypass.Value = false;
            // With the bypass off, three rockets from the same owner in one step are merged into a
            // single projectile.
            Assert.Single(Fire(fired, GameWorld.rocketProjectilePrefab, 3, owners[0]));
            // Twelve spawns of another effect must all appear at their full scale of 35: the count
            // budget and the scale clamp apply only to the crystal's death effect.
            for (int i = 0; i < 12; i++) EffectManager.SpawnEffect(owners[14], new EffectData { scale = 35f }, true);
            Assert.Equal(12, Object.FindObjectsOfType<GameObject>().Count(g => g.name == "OtherEffect(Clone)" && g.transform.localScale.x == 35f));
        }
        finally
        {
            bypass.Value = true;
            foreach (GameObject o in fired.Concat(owners)) if (o) Object.Destroy(o);
            TestGame.Advance(0.02f);
        }
    }

    /// <summary>
    /// Calls a non-public static method of the Policies type with the given arguments and casts the
    /// boxed result. An exception inside that method reaches the test wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static T Policy<T>(string name, params object[] args) =>
        (T)Compat.GetType("GalvoRix.Compatibility.Policies").GetMethod(name, Hidden).Invoke(null, args);

    /// <summary>
    /// Builds an ILContext.Manipulator from a private static manipulator and applies it to target.
    /// Assert.ThrowsAny fails unless Modify throws, and ToString is returned so the messages of
    /// inner exceptions can be searched too.
    /// </summary>
    private static string Hook(MethodInfo target, string type, string manipulator)
    {
        var hook = (ILContext.Manipulator)Delegate.CreateDelegate(typeof(ILContext.Manipulator), Compat.GetType("GalvoRix.Compatibility." + type).GetMethod(manipulator, Hidden));
        return Assert.ThrowsAny<Exception>(() => HookEndpointManager.Modify(target, hook)).ToString();
    }

    private static int NoPattern(int x) => x * 2 + 1;
    /// <summary>
    /// Its only local has type UnityEngine.Object, not the prefab type that the ghost manipulator
    /// looks for.
    /// </summary>
    private static bool ObjectLocal(Object value) { Object local = value; return local && local.name == "x"; }

    private static void SetInventory(Dictionary<ItemIndex, int> items)
    {
        // The order is copied first, because removing every copy of an item changes
        // itemAcquisitionOrder while the loop runs.
        foreach (ItemIndex item in Inv.itemAcquisitionOrder.ToArray()) Inv.RemoveItemPermanent(item, Inv.GetItemCountPermanent(item));
        foreach (var pair in items) Inv.GiveItemPermanent(pair.Key, pair.Value);
    }

    /// <summary>
    /// Spawns at one fixed point; a null owner skips SetOwner.
    /// </summary>
    private static GameObject Chest(SpawnCard card, NetworkUser owner)
    {
        GameObject chest = card.DoSpawn(new Vector3(30f, 0f, 30f), Quaternion.identity, null);
        if (owner) chest.GetComponent<ParallelOwner>().SetOwner(owner);
        return chest;
    }

    /// <summary>
    /// Turns the artifact off before destroying anything, so every test that calls it leaves the
    /// flag off; null objects and a null player are skipped.
    /// </summary>
    private static void End(NetworkUser second, params GameObject[] objects)
    {
        ParallelArtifact.Enabled = false;
        foreach (GameObject o in objects) if (o) Object.DestroyImmediate(o);
        if (second) GameWorld.RemovePlayer(second);
    }

    /// <summary>
    /// Returns only the projectile controllers that are new after one 0.02 s step, so projectiles
    /// merged or destroyed within that step are not in the list. Every new one is also added to
    /// fired for cleanup.
    /// </summary>
    private static List<ProjectileController> Fire(List<GameObject> fired, GameObject prefab, int count, GameObject owner)
    {
        var before = Object.FindObjectsOfType<ProjectileController>().ToHashSet();
        for (int i = 0; i < count; i++)
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = owner, position = new Vector3(0f, 5f, 40f), rotation = Quaternion.identity });
        TestGame.Advance(0.02f);
        var now = Object.FindObjectsOfType<ProjectileController>().Where(p => !before.Contains(p)).ToList();
        fired.AddRange(now.Select(p => p.gameObject));
        return now;
    }

    /// <summary>
    /// Finds death-effect clones by their instance name.
    /// </summary>
    private static List<GameObject> Effects() =>
        Object.FindObjectsOfType<GameObject>().Where(g => g.name == "SharedSufferingOrbDeathEffect(Clone)").ToList();
}
