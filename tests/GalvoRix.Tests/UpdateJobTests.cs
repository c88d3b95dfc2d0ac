// Jobs U1–U9 of GalvoRix.Update1.Update1Plugin, each from the booted game through the stand-in
// game and mods, then the rules and fallbacks those jobs rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArtifactOfParallel;
using BazaarIsMyHaven;
using BepInEx.Bootstrap;
using ItemQualities;
using LookingGlass.ItemStatsNameSpace;
using MoreMountains;
using OlligameDonations;
using RoR2;
using RoR2.UI;
using StageDebrief;
using StageDebrief.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoRix.Tests;

/// <summary>
/// Every test runs against the single booted game and shares its run, inventory, money and static
/// state, so a test that changes these puts them back in finally for the tests after it.
/// </summary>
public class UpdateJobTests
{
    /// <summary>
    /// Touching Player in the constructor makes the static boot finish before any test body runs.
    /// </summary>
    public UpdateJobTests() => _ = TestGame.Player;

    [Fact]
    public void U1_MoreMountainsCountersResetOncePerServerRun()
    {
        try
        {
            // Counters(5) sets all six counters to 5, so a sum of 30 means none were reset and 0
            // means all were.
            Counters(5);
            int mark = TestGame.Mark();
            // Ending the run on the server must clear the counters and log the teardown line.
            GameWorld.EndRun();
            Assert.Equal(0, Counters());
            Assert.Contains(TestGame.Since(mark), l => l.Contains("Cleared MoreMountains Crimson/Amber state at run teardown"));
            Counters(5);
            // With the server flag off, a Run created and stepped counts as a client-side run
            // start, and the counters must stay at 30.
            NetworkServer.active = false;
            Run clientRun = new GameObject("Run", typeof(NetworkIdentity)).AddComponent<Run>();
            Engine.Step();
            NetworkServer.active = true;
            Object.DestroyImmediate(clientRun.gameObject);
            // The sum is still 30 after the client Run is destroyed, so neither its start nor its
            // removal touched the counters.
            Assert.Equal(30, Counters());
            mark = TestGame.Mark();
            // A new server run resets the counters to 0 and logs the new-run line.
            GameWorld.StartRun(1234UL);
            Assert.Equal(0, Counters());
            Assert.Contains(TestGame.Since(mark), l => l.Contains("Reset MoreMountains Crimson/Amber and boss-drop run counters for the new run."));
            Counters(5);
            // Raising onRunStartGlobal again for the same Run leaves the sum at 30, so the reset
            // happens once per run and not once per event.
            Raise(typeof(Run), "onRunStartGlobal", null, Run.instance);
            Assert.Equal(30, Counters());
        }
        finally
        {
            // The server flag goes back on, a run is started if the test left none, and the
            // counters are zeroed for the tests that follow.
            NetworkServer.active = true;
            if (!Run.instance) GameWorld.StartRun(1234UL);
            Counters(0);
        }
    }

    [Fact]
    public void U2_CalypsoCheckLogsValidatedChangedInflatedAndDeferred()
    {
        // The plugin entry is kept as a key/value pair so it can be removed from PluginInfos below
        // and put back under the same key.
        var sunny = Chainloader.PluginInfos.First(p => p.Value.Instance is FeedbackSunnyDifficulty.Base);
        DifficultyDef calypso = ((FeedbackSunnyDifficulty.Base)sunny.Value.Instance).calypsoDifficultyDef;
        // Both validation lines were written at boot, while the values were still unchanged.
        Assert.True(TestGame.Logged("Calypso definition validated at original scalingValue 4.5."));
        Assert.True(TestGame.Logged("ItemQualities difficulty multiplier validated at 1.0"));
        try
        {
            // With the scaling value and the multiplier changed, replaying the load event must log
            // both error lines.
            calypso.scalingValue = 4.6f;
            Configs.General.DifficultyCoefficientMultiplier.Value = 2f;
            // Load replays only the Update1 plugin's onLoad handler, so the lines collected come
            // from that plugin alone.
            List<string> lines = Load();
            Assert.Contains(lines, l => l.StartsWith("[Error") && l.Contains("Calypso definition changed: expected scalingValue 4.5"));
            Assert.Contains(lines, l => l.StartsWith("[Error") && l.Contains("ItemQualities is inflating Calypso"));
            // Without the plugin entry the definition cannot be found, and exactly one warning
            // line is logged.
            Chainloader.PluginInfos.Remove(sunny.Key);
            lines = Load();
            Assert.Equal("[Warning: Vanilla++ Update 1] Calypso balance validation deferred: difficulty definition was not available.", Assert.Single(lines));
        }
        finally
        {
            // The entry, scaling value and multiplier are restored so later tests see the state as
            // it was at boot.
            Chainloader.PluginInfos[sunny.Key] = sunny.Value;
            calypso.scalingValue = 4.5f;
            Configs.General.DifficultyCoefficientMultiplier.Value = 1f;
        }
    }

    [Fact]
    public void U3_DebriefAndScoreboardReleaseFocusInsideThem()
    {
        EventSystem events = EventSystem.current;
        // FocusScene builds a debrief panel with a button under its cursor holder, an unrelated
        // object, and a scoreboard with one row.
        var (panel, button, elsewhere, board, row) = FocusScene();
        bool fastRefresh = StageDebriefPlugin.Tracker.FastRefresh;
        try
        {
            // Disabling interaction or hiding the panel while its own button is selected must
            // clear the selection.
            events.SetSelectedGameObject(button);
            panel.SetInteractive(false);
            Assert.Null(events.currentSelectedGameObject);
            events.SetSelectedGameObject(button);
            panel.Hide();
            Assert.Null(events.currentSelectedGameObject);
            // When the selection lies outside the panel, Show with its last argument true turns
            // FastRefresh off, and Hide leaves that outside selection alone.
            events.SetSelectedGameObject(elsewhere);
            panel.Show(new StageDebrief.Tracking.StageRecord(), 2, "Stage 2", true);
            Assert.False(StageDebriefPlugin.Tracker.FastRefresh);
            panel.Hide();
            Assert.Same(elsewhere, events.currentSelectedGameObject);
            // Deactivating the scoreboard while one of its rows is selected clears the selection
            // as well.
            events.SetSelectedGameObject(row);
            board.SetActive(false);
            Assert.Null(events.currentSelectedGameObject);
        }
        finally
        {
            // FastRefresh lives on the shared tracker, so its starting value is written back.
            StageDebriefPlugin.Tracker.FastRefresh = fastRefresh;
            events.SetSelectedGameObject(null);
            foreach (GameObject o in new[] { panel.gameObject, elsewhere, board }) Object.Destroy(o);
        }
    }

    [Fact]
    public void U4_VoidDonationAltarSkipsPreviewAndLosesEffects()
    {
        int mark = TestGame.Mark();
        TMP_Text chestText = null;
        // Before the bazaar populates, the handler adds a purchasable chest with a text label; the
        // chest is not an altar and must not take the altar's label colour.
        Action<SceneDirector> voidChest = _ =>
        {
            var chest = new GameObject("VoidChest", typeof(PurchaseInteraction));
            chest.GetComponent<PurchaseInteraction>().displayNameToken = "VOID_CHEST_NAME";
            chestText = new GameObject("Label", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            chestText.transform.SetParent(chest.transform, false);
        };
        // The handler is attached only around this one LoadStage, and finally detaches it even if
        // loading throws.
        SceneDirector.onPrePopulateSceneServer += voidChest;
        try { TestGame.LoadStage("bazaar"); }
        finally { SceneDirector.onPrePopulateSceneServer -= voidChest; }
        Assert.NotEqual(new Color(1f, 0.22f, 0.72f, 1f), chestText.color);
        Object.Destroy(chestText.transform.parent.gameObject);
        GameObject voidAltar = Altar("VoidDonateAltar"), yellow = Altar("DonateAltarYellow");
        // The optimization marker is logged exactly once for this stage load.
        Assert.Single(TestGame.Since(mark), l => l.Contains("VOID_ALTAR_OPTIMIZED"));
        Assert.Equal(new Color(1f, 0.22f, 0.72f, 1f), voidAltar.GetComponentInChildren<TMP_Text>(true).color);
        // Stopped particles with none alive, a disabled light and shadows off are the effect
        // removal the void altar must show.
        ParticleSystem particles = voidAltar.GetComponentInChildren<ParticleSystem>(true);
        Assert.False(particles.isPlaying);
        Assert.Equal(0, particles.particleCount);
        Assert.False(voidAltar.GetComponentInChildren<Light>(true).enabled);
        Assert.Equal(ShadowCastingMode.Off, voidAltar.GetComponentInChildren<Renderer>(true).shadowCastingMode);
        mark = TestGame.Mark();
        // Each altar is given a one-item reward: the void altar ends with no bud and the yellow
        // altar with one, and the suppression is logged once.
        Assert.Equal(new[] { 0, 1 }, Preview(voidAltar, yellow));
        Assert.Single(TestGame.Since(mark), l => l.Contains("Suppressed Void Donation reward-preview"));
    }

    [Fact]
    public void U5_ShopPingSeesThePlayersOwnPickup()
    {
        TestGame.LoadStage("bazaar");
        ShopTerminalBehavior terminal = Object.FindObjectsOfType<ShopTerminalBehavior>().First();
        UniquePickup original = terminal.pickup;
        // The player's own view of the terminal gets a different pickup from the shared one.
        InstancedPurchase.View own = terminal.GetComponent<InstancedPurchase>().GetOrCreate(Me);
        own.pickup = new UniquePickup(Pickup("Crowbar"));
        // Pinging as the player must report the player's own pickup, while the terminal's shared
        // pickup stays as it was.
        TestGame.Player.master.GetComponent<PingerController>().SetCurrentPing(new PingerController.PingInfo { active = true, targetGameObject = terminal.gameObject });
        Assert.Equal(own.pickup, ItemStats.lastPingedPickup);
        Assert.StartsWith("Crowbar:", ItemStats.lastPingText);
        Assert.Equal(original, terminal.pickup);
    }

    [Fact]
    public void U6_YellowDonationsUsePersonalPriceAndReplayPreviews()
    {
        VoidDonation donation = Object.FindObjectOfType<VoidDonation>();
        // The ledger is swapped for an empty one so earlier donations do not count; finally puts
        // the original back.
        DonationLedger ledger = donation.yellowPricing.ledger;
        donation.yellowPricing.ledger = new DonationLedger();
        var snap = Snap();
        uint money = TestGame.Player.master.money;
        NetworkUser second = null;
        try
        {
            TestGame.LoadStage("bazaar");
            second = GameWorld.AddPlayer("Second", false);
            GameObject altar = Altar("DonateAltarYellow");
            var purchase = altar.GetComponent<PurchaseInteraction>();
            var display = altar.GetComponent<DonationRewardDisplay>();
            // ShowNextReward for the first player displays exactly one reward, and it must be an
            // item with a quality tier.
            display.ShowNextReward(Me);
            var shown = display.shownReward.Single();
            ItemIndex shownItem = PickupCatalog.GetPickupDef(shown.Key).itemIndex;
            Assert.NotEqual(QualityTier.None, QualityCatalog.GetQualityTier(shownItem));
            // The donation grants exactly the shown item, one of it, and takes 3 money.
            purchase.OnInteractionBegin(Interactor);
            Assert.Equal(new Dictionary<ItemIndex, int> { { shownItem, 1 } }, Diff(snap));
            Assert.Equal(money - 3, TestGame.Player.master.money);
            // After one donation the context text and the hologram show 5, while purchase.cost
            // stays 3, so the shown price belongs to the player and the shared cost field is
            // unchanged.
            Assert.EndsWith("($5)", purchase.GetContextString(Interactor));
            var hologram = new GameObject("Hologram", typeof(CostHologramContent));
            purchase.UpdateHologramContent(hologram, TestGame.Body.transform);
            Assert.Equal(5, hologram.GetComponent<CostHologramContent>().displayValue);
            Assert.Equal(3, purchase.cost);
            display.ShowNextReward(Me);
            // The second player donates in between, and then the first player's donation adds 3 of
            // one item; the money ends 3 + 5 = 8 below the start.
            purchase.OnInteractionBegin(second.master.GetBody().GetComponent<Interactor>());
            var before = Snap();
            purchase.OnInteractionBegin(Interactor);
            Assert.Equal(3, Assert.Single(Diff(before)).Value);
            Assert.Equal(money - 8, TestGame.Player.master.money);
        }
        finally
        {
            // Ledger, money, the second player and all item changes are undone.
            donation.yellowPricing.ledger = ledger;
            TestGame.Player.master.money = money;
            GameWorld.RemovePlayer(second);
            Restore(snap);
        }
    }

    [Fact]
    public void U7_VoidDonationTakesCustomVoidScrapFirst()
    {
        var snap = Snap();
        try
        {
            TestGame.LoadStage("bazaar");
            GameObject altar = Altar("VoidDonateAltar");
            // One each is given: the custom normal void scrap, the custom rare one, and two
            // ordinary void items.
            foreach (string item in new[] { VoidScrap, "VanillaPP_Void_Standard_Rare", "BleedOnHitVoid", "MissileVoid" }) TestGame.Inventory.GiveItemPermanent(I(item));
            int mark = TestGame.Mark();
            // A cost of 3 takes the normal custom scrap first, then the rare one, then either
            // ordinary void item.
            List<ItemIndex> taken = PayVoid(altar, 3);
            Assert.Equal(new[] { I(VoidScrap), I("VanillaPP_Void_Standard_Rare") }, taken.Take(2));
            Assert.Contains(taken[2], new[] { I("BleedOnHitVoid"), I("MissileVoid") });
            Assert.Equal(3, taken.Count);
            Assert.Equal(new[] { 0, 0, 1 }, new[] { N(VoidScrap), N("VanillaPP_Void_Standard_Rare"), N("BleedOnHitVoid") + N("MissileVoid") });
            // After the first payment one ordinary void item is left, so adding 2 more makes 3,
            // and the second payment takes all of them; the scrap-payment line still appears only
            // once.
            TestGame.Inventory.GiveItemPermanent(I("BleedOnHitVoid"), 2);
            Assert.Equal(3, PayVoid(altar, 3).Count);
            Assert.Equal(0, N("BleedOnHitVoid") + N("MissileVoid"));
            Assert.Single(TestGame.Since(mark), l => l.Contains("VOID_DONATION_SCRAP_PAYMENT: paid 3 item(s)"));
        }
        finally { Restore(snap); }
    }

    [Fact]
    public void U8_GradedOriginalsCorruptToTheSameGradeOrTheBase()
    {
        var snap = Snap();
        try
        {
            // The graded originals stay after a step while their void counterparts are absent.
            TestGame.Inventory.GiveItemPermanent(I("BleedOnHitRare"));
            TestGame.Inventory.GiveItemPermanent(I("ExtraLifeEpic"));
            Engine.Step();
            Assert.Equal(new[] { 1, 1 }, new[] { N("BleedOnHitRare"), N("ExtraLifeEpic") });
            // Once the void items arrive, BleedOnHitRare turns into BleedOnHitVoidRare, and
            // ExtraLifeEpic turns into plain ExtraLifeVoid: 1 given + 1 corrupted = 2.
            TestGame.Inventory.GiveItemPermanent(I("BleedOnHitVoid"));
            TestGame.Inventory.GiveItemPermanent(I("ExtraLifeVoid"));
            Engine.Step();
            Assert.Equal(new[] { 0, 1, 1, 0, 2 }, new[] { N("BleedOnHitRare"), N("BleedOnHitVoidRare"), N("BleedOnHitVoid"), N("ExtraLifeEpic"), N("ExtraLifeVoid") });
        }
        finally { Restore(snap); }
    }

    [Fact]
    public void U9_ParallelQualityChestsGoToThePlayerWithFewerAwards()
    {
        var snap = Snap();
        bool enabled = ParallelArtifact.Enabled;
        NetworkUser second = null;
        var spawned = new List<GameObject>();
        try
        {
            // The run is ended and started again so the spawns below happen in a fresh run.
            GameWorld.EndRun();
            GameWorld.StartRun(1234UL);
            ParallelArtifact.Enabled = true;
            second = GameWorld.AddPlayer("Second", false);
            // After the first player receives one graded item, the quality chests among 20
            // small-chest spawns (4 to 6 of them) go to the second player.
            Grant(TestGame.Body, "HoofRare");
            var quality = Spawn(GameWorld.chest1Card, 20, spawned).Where(IsQuality).ToList();
            Assert.InRange(quality.Count, 4, 6);
            Assert.All(quality, c => Assert.StartsWith("QualityChest1", c.name));
            Assert.All(quality, c => Assert.Equal(second.id, c.GetComponent<ParallelOwner>().OwnerId));
            // With two graded items the second player is now ahead, so quality chests from the
            // larger card go to the first player.
            Grant(second.master.GetBody(), "HoofRare");
            Grant(second.master.GetBody(), "SyringeEpic");
            quality = Spawn(GameWorld.chest2Card, 12, spawned).Where(IsQuality).ToList();
            Assert.NotEmpty(quality);
            Assert.All(quality, c => Assert.StartsWith("QualityChest2", c.name));
            Assert.All(quality, c => Assert.Equal(TestGame.Player.id, c.GetComponent<ParallelOwner>().OwnerId));
            // With the artifact off, none of 12 spawns is a quality chest.
            ParallelArtifact.Enabled = false;
            Assert.DoesNotContain(Spawn(GameWorld.chest1Card, 12, spawned), IsQuality);
        }
        finally
        {
            ParallelArtifact.Enabled = enabled;
            foreach (GameObject chest in spawned) Object.Destroy(chest);
            GameWorld.RemovePlayer(second);
            Restore(snap);
        }
    }

    [Fact]
    public void DonationRules_LedgerEligibilityViewerlessHologramAndPaymentFallbacks()
    {
        TestGame.LoadStage("bazaar");
        VoidDonation donation = Object.FindObjectOfType<VoidDonation>();
        DonationLedger ledger = donation.yellowPricing.ledger;
        donation.yellowPricing.ledger = new DonationLedger();
        var snap = Snap();
        uint money = TestGame.Player.master.money;
        GameObject stray = Object.Instantiate(GameWorld.playerMasterPrefab);
        try
        {
            // A player master created outside the run cannot get a reward, while the real player
            // can.
            Assert.False(donation.yellowPricing.CanGetReward(stray.GetComponent<PlayerCharacterMasterController>()));
            Assert.True(donation.yellowPricing.CanGetReward(Me));
            // Three recorded donations under the player's key make that player ineligible.
            for (int i = 0; i < 3; i++) donation.yellowPricing.ledger.Record(VoidDonation.Key(Me));
            Assert.False(donation.yellowPricing.CanGetReward(Me));
            var yellow = Altar("DonateAltarYellow").GetComponent<PurchaseInteraction>();
            // Interacting while ineligible changes no item count.
            yellow.OnInteractionBegin(Interactor);
            Assert.Empty(Diff(snap));
            var hologram = new GameObject("Hologram", typeof(CostHologramContent));
            // With no viewer transform the hologram shows the base cost, 3.
            yellow.UpdateHologramContent(hologram, null);
            Assert.Equal(3, hologram.GetComponent<CostHologramContent>().displayValue);

            TestGame.Inventory.GiveItemPermanent(I(VoidScrap));
            TestGame.Inventory.GiveItemPermanent(I("BleedOnHitVoid"));
            int mark = TestGame.Mark();
            // In this state the void payment takes only the ordinary void item, and the custom
            // scrap stays.
            Assert.Equal(new[] { I("BleedOnHitVoid") }, PayVoid(Altar("VoidDonateAltar"), 3));
            TestGame.Inventory.GiveItemPermanent(I("BleedOnHitVoid"));
            // With a shop terminal as the purchased object, cost 1 likewise takes the ordinary
            // void item; neither payment logs the scrap-payment line.
            Assert.Equal(new[] { I("BleedOnHitVoid") }, PayVoid(Object.FindObjectOfType<ShopTerminalBehavior>().gameObject, 1));
            Assert.Equal(1, N(VoidScrap));
            Assert.DoesNotContain(TestGame.Since(mark), l => l.Contains("VOID_DONATION_SCRAP_PAYMENT"));
        }
        finally
        {
            donation.yellowPricing.ledger = ledger;
            TestGame.Player.master.money = money;
            Object.Destroy(stray);
            Restore(snap);
        }
    }

    [Fact]
    public void AltarAndFocusRules_OnlyMatchingTargetsChange()
    {
        TestGame.LoadStage("bazaar");
        // The language entry lets one altar be matched only through its displayed text, not
        // through its token.
        Language.currentLanguage.SetStringByToken("TEST_ALTAR_B_NAME", "Small Void Donation");
        // The objects are matched by a lowercase token, matched only by text, given an unrelated
        // token, and a matching one that will be inactive.
        GameObject byToken = Purchasable("AltarA", "test_void_donation_altar"), byText = Purchasable("AltarB", "TEST_ALTAR_B_NAME"),
            plain = Purchasable("AltarC", "SHOPTERMINAL_NAME"), asleep = Purchasable("AltarD", "TEST_VOID_DONATION_ALTAR");
        // Both matching objects get no reward bud; the unrelated one gets one.
        Assert.Equal(new[] { 0, 0, 1 }, Preview(byToken, byText, plain));
        // byToken's lamp is deactivated and asleep is deactivated whole, so the pass below must
        // find inactive lights and skip inactive altars.
        foreach (GameObject altar in new[] { byToken, plain, asleep }) new GameObject("Lamp", typeof(Light)).transform.SetParent(altar.transform, false);
        byToken.transform.GetChild(0).gameObject.SetActive(false);
        asleep.SetActive(false);
        // Only the optimize handler is raised, so other post-populate handlers do not run on these
        // objects.
        Raise(typeof(SceneDirector), "onPostPopulateSceneServer", h => h.Method.Name == "OptimizeVoidDonationAltar", Object.FindObjectOfType<SceneDirector>());
        // byToken's inactive lamp is turned off; plain does not match and asleep is inactive, so
        // both keep their lights on.
        Assert.Equal(new[] { false, true, true }, new[] { byToken, plain, asleep }.Select(a => a.GetComponentInChildren<Light>(true).enabled));

        EventSystem events = EventSystem.current;
        var (panel, button, elsewhere, board, row) = FocusScene();
        bool fastRefresh = StageDebriefPlugin.Tracker.FastRefresh;
        try
        {
            events.SetSelectedGameObject(button);
            // Show with its last argument false keeps the selection on the panel's button and
            // leaves FastRefresh as it was.
            panel.Show(new StageDebrief.Tracking.StageRecord(), 3, "Stage 3", false);
            Assert.Same(button, events.currentSelectedGameObject);
            Assert.Equal(fastRefresh, StageDebriefPlugin.Tracker.FastRefresh);
            events.SetSelectedGameObject(elsewhere);
            // Deactivating the scoreboard does not clear a selection outside it.
            board.SetActive(false);
            Assert.Same(elsewhere, events.currentSelectedGameObject);
        }
        finally
        {
            StageDebriefPlugin.Tracker.FastRefresh = fastRefresh;
            events.SetSelectedGameObject(null);
            foreach (GameObject o in new[] { panel.gameObject, elsewhere, board, byToken, byText, plain, asleep }) Object.Destroy(o);
        }
    }

    private const string VoidScrap = "VanillaPP_Void_Standard_Normal";
    private static PlayerCharacterMasterController Me => TestGame.Player.master.playerCharacterMasterController;
    private static Interactor Interactor => TestGame.Body.GetComponent<Interactor>();
    private static ItemIndex I(string name) => ItemCatalog.FindItemIndex(name);
    private static int N(string name) => TestGame.Inventory.GetItemCountPermanent(I(name));
    private static PickupIndex Pickup(string name) => PickupCatalog.FindPickupIndex(I(name));

    /// <summary>
    /// When given a value, Counters sets all six fields to it; it always returns their sum, so 5
    /// gives 30.
    /// </summary>
    private static int Counters(int? set = null)
    {
        if (set is int n)
        {
            ShrineActivationTracker.crimsonShrinesHit = ShrineActivationTracker.amberShrinesHit = n;
            BossDropManager.NumberRedDropsForStage = BossDropManager.NumberYellowDropsForStage = n;
            BossDropManager.NumberRedDropsForRun = BossDropManager.NumberYellowDropsForRun = n;
        }
        return ShrineActivationTracker.crimsonShrinesHit + ShrineActivationTracker.amberShrinesHit + BossDropManager.NumberRedDropsForStage
            + BossDropManager.NumberYellowDropsForStage + BossDropManager.NumberRedDropsForRun + BossDropManager.NumberYellowDropsForRun;
    }

    /// <summary>Raises a static game event to its handlers (or to those the filter picks).</summary>
    private static void Raise(Type owner, string name, Func<Delegate, bool> which, params object[] args)
    {
        // Reads the private static backing field of the event and invokes each handler with args,
        // or only the handlers the filter accepts.
        foreach (Delegate handler in ((Delegate)owner.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).GetInvocationList())
            if (which == null || which(handler)) handler.DynamicInvoke(args);
    }

    /// <summary>The game's load event as it reaches the Update 1 plugin; the lines it logged.</summary>
    private static List<string> Load()
    {
        int mark = TestGame.Mark();
        Raise(typeof(RoR2Application), "onLoad", h => h.Target is GalvoRix.Update1.Update1Plugin);
        return TestGame.Since(mark);
    }

    /// <summary>
    /// Takes the first purchasable whose object name matches exactly; First throws if none does.
    /// </summary>
    private static GameObject Altar(string name) => Object.FindObjectsOfType<PurchaseInteraction>().First(p => p.name == name).gameObject;

    private static GameObject Purchasable(string name, string token)
    {
        // These are the components that the altar code and Preview read.
        var altar = new GameObject(name, typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(DonationRewardDisplay));
        altar.GetComponent<PurchaseInteraction>().displayNameToken = token;
        return altar;
    }

    /// <summary>Shows a one-item reward on each altar; how many reward buds each then carries.</summary>
    private static int[] Preview(params GameObject[] altars) => altars.Select(altar =>
    {
        var display = altar.GetComponent<DonationRewardDisplay>();
        // The shown reward is replaced by one Knurl, and only direct children named RewardBud are
        // counted.
        display.shownReward = new Dictionary<PickupIndex, int> { { Pickup("Knurl"), 1 } };
        display.Apply(altar);
        return altar.transform.Cast<Transform>().Count(t => t.name == "RewardBud");
    }).ToArray();

    private static (DebriefPanel, GameObject, GameObject, GameObject, GameObject) FocusScene()
    {
        var panel = new GameObject("Debrief", typeof(DebriefPanel)).GetComponent<DebriefPanel>();
        // The button sits under cursorHolder, the region the panel checks when it releases focus.
        panel.cursorHolder = Child(panel.gameObject, "CursorHolder");
        var board = new GameObject("Scoreboard", typeof(ScoreboardController));
        return (panel, Child(panel.cursorHolder, "Button"), new GameObject("Elsewhere"), board, Child(board, "Row"));
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>The void altar's cost type paying this cost for the first player.</summary>
    private static List<ItemIndex> PayVoid(GameObject purchased, int cost) =>
        CostTypeCatalog.GetCostTypeDef(Altar("VoidDonateAltar").GetComponent<PurchaseInteraction>().costType)
            .PayCost(cost, Interactor, purchased, new Xoroshiro128Plus(7), ItemIndex.None).itemsTaken;

    private static void Grant(CharacterBody body, string item) =>
        GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(Pickup(item)) }).AttemptGrant(body);

    private static List<GameObject> Spawn(SpawnCard card, int count, List<GameObject> spawned)
    {
        // Spawns are spaced 3 units apart on x, and each takes its index as its RNG seed.
        var batch = Enumerable.Range(0, count).Select(i => DirectorCore.instance.TrySpawnObject(
            new DirectorSpawnRequest(card, new DirectorPlacementRule { position = new Vector3(3f * i, 0f, 40f) }, new Xoroshiro128Plus((ulong)i)))).ToList();
        spawned.AddRange(batch);
        return batch;
    }

    private static bool IsQuality(GameObject chest) => chest.name.StartsWith("QualityChest");

    /// <summary>
    /// Records the permanent count of every catalog item.
    /// </summary>
    private static Dictionary<ItemIndex, int> Snap() => ItemCatalog.allItemDefs.ToDictionary(d => d.itemIndex, d => TestGame.Inventory.GetItemCountPermanent(d.itemIndex));

    /// <summary>
    /// Keeps only the items whose count changed, with the signed change: new minus old.
    /// </summary>
    private static Dictionary<ItemIndex, int> Diff(Dictionary<ItemIndex, int> before) =>
        Snap().Where(p => p.Value != before[p.Key]).ToDictionary(p => p.Key, p => p.Value - before[p.Key]);

    private static void Restore(Dictionary<ItemIndex, int> snap)
    {
        // Each change is reversed: gains are removed and losses are given back.
        foreach (var (item, change) in Diff(snap))
            if (change > 0) TestGame.Inventory.RemoveItemPermanent(item, change);
            else TestGame.Inventory.GiveItemPermanent(item, -change);
    }
}
