// G1-G9: the Bazaar Gambler plugin (002) from the booted game: settings and text, the chest row,
// price and payment, the roulette and its roll sync, reward and reuse, prompt/hologram/client sync,
// save and load, shopkeepers, legacy donations; then the rules those rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GalvoRix.BazaarGambler;
using ItemQualities;
using ProperSave;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoRix.Tests;

/// <summary>
/// Every test runs on the one booted game, and each loads the bazaar through Bazaar so the gambler
/// row is rebuilt. Players added with Join are removed with Leave, and changed settings are
/// restored in finally. Helpers reach the plugin's private fields, properties and messages by
/// reflection, and Receive and Roll feed hand-written message bytes through the same
/// deserialize-and-handle path a client uses.
/// </summary>
public class GamblerJobTests
{
    /// <summary>
    /// Every member kind, so Field, Press and Cycling can reach the private state of the plugin's
    /// types.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Assembly Gambler = typeof(BazaarGamblerPlugin).Assembly;
    static ConfigFile Cfg => Chainloader.PluginInfos[BazaarGamblerPlugin.Guid].Instance.Config;
    /// <summary>
    /// Writes through the existing config entry for that section and key, changing the loaded
    /// config without touching the file.
    /// </summary>
    static void Set(string section, string key, object value) => Cfg[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>Loads the bazaar and waits past the spawn (1 s) and the price sync (1.25 s); an
    /// earlier load's pending spawn is waited out first, as it would add a second row.</summary>
    static void Bazaar() { TestGame.Advance(1.3f); TestGame.LoadStage("bazaar"); TestGame.Advance(1.3f); }
    static PurchaseInteraction[] Purchasables() => Object.FindObjectsOfType<PurchaseInteraction>();
    /// <summary>
    /// Single fails when the bazaar holds no gambler of that family or more than one, which is how
    /// a doubled row shows.
    /// </summary>
    static PurchaseInteraction Chest(string family) => Purchasables().Single(p => p.name == "VPP_" + family + "Gambler");
    static RouletteChestController Wheel(PurchaseInteraction chest) => chest.GetComponent<RouletteChestController>();
    /// <summary>
    /// Reading TestGame.Player first boots the game before a second player is added; the new player
    /// gets the listed items at once.
    /// </summary>
    static NetworkUser Join(string name, params (string item, int count)[] items) { _ = TestGame.Player; var user = GameWorld.AddPlayer(name, false); Give(user, items); return user; }
    static void Give(NetworkUser user, params (string item, int count)[] items) { foreach (var (item, count) in items) user.master.inventory.GiveItemPermanent(TestGame.Item(item).itemIndex, count); }
    static int Count(NetworkUser user, string item) => user.master.inventory.GetItemCountPermanent(TestGame.Item(item).itemIndex);
    static Interactor Hand(NetworkUser user) => user.master.GetBody().GetComponent<Interactor>();
    static void Use(NetworkUser user, PurchaseInteraction chest) => Hand(user).AttemptInteraction(chest.gameObject);
    /// <summary>A use of the spinning chest: the game calls the chest's own handler.</summary>
    static void Press(NetworkUser user, PurchaseInteraction chest) =>
        typeof(RouletteChestController).GetMethod("HandleInteractionServer", Any, new[] { typeof(Interactor) }).Invoke(Wheel(chest), new object[] { Hand(user) });
    /// <summary>
    /// isCycling is not public, so it is read by reflection.
    /// </summary>
    static bool Cycling(PurchaseInteraction chest) => (bool)typeof(RouletteChestController).GetProperty("isCycling", Any).GetValue(Wheel(chest));
    static object Field(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);
    /// <summary>
    /// The wheel's private entries array, copied out as objects because its element type is not
    /// public.
    /// </summary>
    static object[] Entries(PurchaseInteraction chest) => ((Array)Field(Wheel(chest), "entries")).Cast<object>().ToArray();
    static PickupIndex Pickup(object entry) => ((UniquePickup)Field(entry, "pickup")).pickupIndex;
    static ItemDef ItemOf(PickupIndex pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup).itemIndex);
    static int PickupOf(string item) => PickupCatalog.FindPickupIndex(TestGame.Item(item).itemIndex).value;
    /// <summary>
    /// Every message delivered to this user's connection whose runtime type has the given name, in
    /// delivery order.
    /// </summary>
    static IEnumerable<object> SentTo(NetworkUser user, string type) => NetworkingAPI.delivered.Where(d => d.connection == user.connectionToClient && d.message.GetType().Name == type).Select(d => d.message);
    /// <summary>The last price and used flag of a family that the user's client was sent.</summary>
    static (int, bool) CostTo(NetworkUser user, int family) => SentTo(user, "GamblerCostSyncMessage").Where(m => (int)Field(m, "family") == family).Select(m => ((int)Field(m, "nextCost"), (bool)Field(m, "usedThisVisit"))).Last();
    /// <summary>
    /// Builds a throwaway hologram, lets the chest fill it for the viewer, and returns the price it
    /// shows; a null viewer passes a null transform. Object.Destroy is deferred, so displayValue
    /// can still be read afterwards.
    /// </summary>
    static int Hologram(PurchaseInteraction chest, NetworkUser viewer)
    {
        var content = new GameObject("Hologram", typeof(CostHologramContent)).GetComponent<CostHologramContent>();
        chest.UpdateHologramContent(content.gameObject, viewer ? viewer.master.GetBody().transform : null);
        Object.Destroy(content.gameObject);
        return content.displayValue;
    }
    /// <summary>What a client does with a message's bytes: a new message reads them and handles itself.</summary>
    static void Receive(string type, Action<NetworkWriter> write)
    {
        var writer = new NetworkWriter();
        write(writer);
        var message = (INetMessage)Activator.CreateInstance(Gambler.GetType("GalvoRix.BazaarGambler." + type));
        message.Deserialize(new NetworkReader(writer.ToArray()));
        message.OnReceived();
    }
    /// <summary>
    /// Writes netId, family and the entry count, then one pickup index and end time per entry. Some
    /// tests below write counts that do not match the entries that follow.
    /// </summary>
    static void Roll(uint netId, int family, params (string item, float end)[] entries) => Receive("GamblerRollSyncMessage", w =>
    {
        w.Write(netId); w.Write(family); w.Write(entries.Length);
        foreach (var (item, end) in entries) { w.Write(PickupOf(item)); w.Write(end); }
    });
    static PickupIndex Shown(PurchaseInteraction chest) => Wheel(chest).pickupDisplay.GetPickupIndex();
    static void Leave(params NetworkUser[] users) { foreach (NetworkUser user in users) GameWorld.RemovePlayer(user); }

    [Fact]
    public void G1_SettingsFromTheConfigFileAndGamblerText()
    {
        // The file's text before the test. The finally block writes it back and reloads, which
        // undoes the changed starting cost.
        string text = File.ReadAllText(Cfg.ConfigFilePath);
        foreach (string line in new[] { "[Placement]", "Anchor X = -138.48784", "Spacing = 5.25", "[Economy]", "Starting Cost = 3", "Cost Increase = 2",
            "[Quality Weights]", "Normal = 55", "Legendary = 3", "Maximum Quality Items Per Roll = 7" })
            Assert.Contains(line, text);
        // Names, stop prompt and void price text come from the plugin's language tokens, and the
        // cost token formats its argument as an item count.
        Assert.Equal(("Boss Gambler", "Void Gambler", "Hallowed Gambler", "Stop roulette", "4 Items"), (Language.GetString("VPP_GAMBLER_BOSS_NAME"),
            Language.GetString("VPP_GAMBLER_VOID_NAME"), Language.GetString("VPP_GAMBLER_HALLOWED_NAME"), Language.GetString("VPP_GAMBLER_STOP"),
            Language.GetStringFormatted("VPP_GAMBLER_VOID_COST", 4)));
        try
        {
            // Editing the file and reloading the config must reach the next bazaar's chests: the
            // Hallowed chest then costs 4, and its prompt counts the player's eligible items.
            File.WriteAllText(Cfg.ConfigFilePath, text.Replace("Starting Cost = 3", "Starting Cost = 4"));
            Cfg.Reload();
            Bazaar();
            Assert.Equal(4, Chest("Hallowed").cost);
            Assert.Equal("Hallowed Gambler — 4 eligible items", Chest("Hallowed").GetContextString(Hand(TestGame.Player)));
        }
        finally { File.WriteAllText(Cfg.ConfigFilePath, text); Cfg.Reload(); }
    }

    static string[] Gamblers() => Purchasables().Select(p => p.name).Where(n => n.StartsWith("VPP_")).ToArray();

    [Fact]
    public void G2_ThreeChestsInARowOneSecondAfterTheBazaarLoads()
    {
        // Waits out a row still pending from an earlier load, as Bazaar does.
        TestGame.Advance(1.3f);
        TestGame.LoadStage("bazaar");
        // A transcendent pedestal added right after the load, to check that the row's spawn
        // removes it.
        NetworkServer.Spawn(new GameObject("TranscendentPedestal", typeof(NetworkIdentity), typeof(PurchaseInteraction)));
        // At 0.9 s no gambler exists yet and the void donation altar is still there. At 1.1 s
        // after the load, the three gamblers appear in Boss, Void, Hallowed order.
        TestGame.Advance(0.9f);
        Assert.Empty(Gamblers());
        Assert.Contains(Purchasables(), p => p.name == "VoidDonateAltar");
        TestGame.Advance(0.2f);
        string[] families = { "Boss", "Void", "Hallowed" };
        Assert.Equal(families.Select(f => "VPP_" + f + "Gambler"), Gamblers());
        var anchor = new Vector3(-138.48784f, -26f, -23.40712f);
        for (int i = 0; i < 3; i++)
        {
            PurchaseInteraction chest = Chest(families[i]);
            // Chest i stands 5.25 × i along forward from the anchor, that is at 0, 5.25 and 10.5
            // units, within 0.001.
            Assert.True(Vector3.Distance(anchor + Vector3.forward * (5.25f * i), chest.transform.position) < 1e-3f, chest.transform.position.ToString());
            // Each chest has its own family cost type and the default starting price of 3. A netId
            // other than 0 shows that it was spawned on the network.
            Assert.Equal(("VPP_" + families[i] + "GamblerCost", 3), (CostTypeCatalog.GetCostTypeDef(chest.costType).name, chest.cost));
            Assert.NotEqual(0u, chest.GetComponent<NetworkIdentity>().netId.Value);
        }
        // Once the row exists, the donation altar and the pedestal are gone.
        Assert.DoesNotContain(Purchasables(), p => p.name.Contains("Donat") || p.name.Contains("Transcendent"));

        TestGame.LoadStage("stage1");
        TestGame.Advance(1.3f);
        Assert.Empty(Gamblers());
        NetworkConnection connection = TestGame.Player.connectionToClient;
        int mark = TestGame.Mark();
        try
        {
            // With the local player's connection removed there is no connected master, so the
            // bazaar gets no row and the plugin logs why; the connection is restored in finally.
            TestGame.Player.connectionToClient = null;
            Bazaar();
            Assert.Empty(Gamblers());
            Assert.Contains(TestGame.Since(mark), l => l.Contains("No connected player masters were available for Gambler spawning."));
        }
        finally { TestGame.Player.connectionToClient = connection; }
    }

    [Fact]
    public void G3_FamilyItemsPayScrapFirstAndPricesRisePerVisit()
    {
        // Yellow scrap and void clover, but no Knurl, the Boss family's item here.
        NetworkUser a = Join("G3", ("ScrapYellow", 2), ("CloverVoid", 3));
        try
        {
            Bazaar();
            PurchaseInteraction chest = Chest("Boss");
            // Two yellow scrap are not enough for a price of 3, so the chest is unusable; three
            // Knurl make it usable.
            Assert.Equal(Interactability.ConditionsNotMet, chest.GetInteractability(Hand(a)));
            Give(a, ("Knurl", 3));
            Assert.Equal(Interactability.Available, chest.GetInteractability(Hand(a)));
            Use(a, chest);
            // Payment takes the 2 scrap first and then 1 Knurl to reach 3, and leaves the void
            // clover untouched.
            Assert.Equal((0, 2, 3), (Count(a, "ScrapYellow"), Count(a, "Knurl"), Count(a, "CloverVoid")));
            // Later in the same visit the chest still reports Available, but using it takes no
            // Knurl and starts no roulette.
            TestGame.Advance(3.6f);
            Give(a, ("Knurl", 5));
            int knurl = Count(a, "Knurl");
            Assert.Equal(Interactability.Available, chest.GetInteractability(Hand(a)));
            Use(a, chest);
            Assert.Equal(knurl, Count(a, "Knurl"));
            Assert.False(Cycling(chest));
            // Each new visit raises the price by 2: the second visit costs 5 and the third 7.
            foreach (int price in new[] { 5, 7 })
            {
                Bazaar();
                Give(a, ("Knurl", 7));
                knurl = Count(a, "Knurl");
                Use(a, Chest("Boss"));
                Assert.Equal(knurl - price, Count(a, "Knurl"));
            }
        }
        finally { Leave(a); }
    }

    [Fact]
    public void G4_WheelDrawsTheFamilyPoolWithQualityFromPositionFiveAndClientsGetTheRoll()
    {
        // Three void scrap pay the starting price of 3.
        NetworkUser a = Join("G4", ("VanillaPP_Void_Standard_Normal", 3));
        try
        {
            Bazaar();
            PurchaseInteraction chest = Chest("Void");
            Use(a, chest);
            Assert.Equal(0, Count(a, "VanillaPP_Void_Standard_Normal"));
            object[] entries = Entries(chest);
            Assert.Equal(12, entries.Length);
            // Every entry is a void item that is not scrap. Entries 0 to 4 are plain items, and
            // every entry from index 5 on has a quality grade.
            for (int i = 0; i < entries.Length; i++)
            {
                ItemDef item = ItemOf(Pickup(entries[i]));
                Assert.Contains("Void", item.tier.ToString());
                Assert.False(item.ContainsTag(ItemTag.Scrap));
                Assert.Equal(i >= 5, QualityCatalog.GetQualityTier(item.itemIndex) != QualityTier.None);
            }
            // The last roll sent to this user names the chest by netId and carries the same
            // pickups and end times as the server's entries.
            object roll = SentTo(a, "GamblerRollSyncMessage").Last();
            Assert.Equal(chest.GetComponent<NetworkIdentity>().netId.Value, (uint)Field(roll, "netId"));
            Assert.Equal(entries.Select(e => Pickup(e).value), (int[])Field(roll, "pickups"));
            Assert.Equal(entries.Select(e => ((Run.FixedTimeStamp)Field(e, "endTime")).t), (float[])Field(roll, "endTimes"));
            TestGame.Advance(0.8f);
            // Once 0.8 s has passed, three roll messages for this chest have reached the user in
            // total.
            Assert.Equal(3, SentTo(a, "GamblerRollSyncMessage").Count(m => Equals(Field(m, "netId"), Field(roll, "netId"))));
            float now = Run.FixedTimeStamp.now.t;
            // The display shows the first entry whose end time is still ahead of now.
            Assert.Equal(Pickup(entries.First(e => now < ((Run.FixedTimeStamp)Field(e, "endTime")).t)), Shown(chest));
        }
        finally { Leave(a); }
    }

    static Dictionary<ItemIndex, int> Items(NetworkUser user) => ItemCatalog.allItemDefs.ToDictionary(d => d.itemIndex, d => user.master.inventory.GetItemCountPermanent(d.itemIndex));

    [Fact]
    public void G5_RewardGoesToThePayerAndTheChestIsUsableAgain()
    {
        NetworkUser a = Join("G5a", ("Knurl", 3)), b = Join("G5b", ("Pearl", 3));
        try
        {
            Bazaar();
            PurchaseInteraction chest = Chest("Boss");
            Use(a, chest);
            TestGame.Advance(0.5f);
            // The second player's use while the wheel spins is ignored: the wheel keeps spinning
            // and, as checked below, no pearls are taken.
            Use(b, chest);
            Assert.True(Cycling(chest));
            var before = Items(a);
            int drops = Object.FindObjectsOfType<GenericPickupController>().Length;
            PickupIndex shown = Shown(chest);
            // Stopping by the payer ends the spin and adds exactly one of the shown item to the
            // payer's inventory; no pickup is dropped into the world.
            Press(a, chest);
            Assert.False(Cycling(chest));
            var gained = Items(a).Where(p => p.Value != before[p.Key]).ToList();
            Assert.Equal((ItemOf(shown).itemIndex, 1), gained.Select(p => (p.Key, p.Value - before[p.Key])).Single());
            Assert.Equal(drops, Object.FindObjectsOfType<GenericPickupController>().Length);
            Assert.Equal(3, Count(b, "Pearl"));
            TestGame.Advance(0.5f);
            // 0.5 s after stopping, the chest's state machine is back in Idle, and the second
            // player can pay 3 pearls and start a spin.
            Assert.IsType<RouletteChestController.Idle>(chest.GetComponent<EntityStateMachine>().state);
            Use(b, chest);
            Assert.Equal(0, Count(b, "Pearl"));
            Assert.True(Cycling(chest));
        }
        finally { Leave(a, b); }
    }

    [Fact]
    public void G6_PromptHologramAndTheClientsPricesAndRoll()
    {
        NetworkUser a = Join("G6", ("Knurl", 3));
        try
        {
            Bazaar();
            PurchaseInteraction chest = Chest("Boss");
            // Before any use, the prompt counts 3 eligible items and the hologram shows the price
            // of 3.
            Assert.Equal(("Boss Gambler — 3 eligible items", 3), (chest.GetContextString(Hand(a)), Hologram(chest, a)));
            Use(a, chest);
            // After a use, the prompt says it is used and the hologram shows the next price of 5.
            // The client was sent 5 and the used flag for family 0 (Boss).
            Assert.Equal(("Boss Gambler — already used this visit", 5), (chest.GetContextString(Hand(a)), Hologram(chest, a)));
            Assert.Equal((5, true), CostTo(a, 0));
            try
            {
                // With the server inactive the chest acts as a client, so the local player's
                // prompt and a hologram with no viewer must show the values synced to it.
                NetworkServer.active = false;
                Assert.Equal(("Boss Gambler — already used this visit", 5), (chest.GetContextString(Hand(TestGame.Player)), Hologram(chest, null)));
            }
            finally { NetworkServer.active = true; }

            TestGame.Advance(0.8f);
            uint netId = chest.GetComponent<NetworkIdentity>().netId.Value;
            float now = Run.FixedTimeStamp.now.t;
            // A roll message with one entry ending 9 s from now must change what the chest shows
            // once the engine steps.
            Roll(netId, 0, ("PearlLegendary", now + 9f));
            Engine.Step();
            Assert.Equal(PickupOf("PearlLegendary"), Shown(chest).value);
            // A direct call with two pickups but only one end time leaves the display unchanged.
            Gambler.GetType("GalvoRix.BazaarGambler.GamblerRuntime").GetMethod("ReceiveRollSync", Any)
                .Invoke(null, new object[] { netId, 0, new[] { PickupOf("KnurlRare"), PickupOf("Knurl") }, new[] { now + 9f } });
            Engine.Step();
            Assert.Equal(PickupOf("PearlLegendary"), Shown(chest).value);
            // A declared count of 1000 followed by a single entry still shows that entry.
            Receive("GamblerRollSyncMessage", w => { w.Write(netId); w.Write(0); w.Write(1000); w.Write(PickupOf("KnurlEpic")); w.Write(now + 9f); });
            Engine.Step();
            Assert.Equal(PickupOf("KnurlEpic"), Shown(chest).value);
        }
        finally { Leave(a); }
    }

    [Fact]
    public void G7_PurchaseCountsSurviveASaveAndLoad()
    {
        NetworkUser a = Join("G7", ("Knurl", 8));
        string path = Path.Combine(TestGame.Root, "gambler-save.json");
        try
        {
            Bazaar();
            Use(a, Chest("Boss"));
            SaveFile.Save(path);
            // The saved progression is a JSON string under its own key, holding one purchase under
            // a key built from family, user ID and name.
            Assert.Contains("\"Boss:user:" + a.id + ":G7\":1", System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))["GalvoRix.BazaarGambler.Progression.v1"]);
            // A second visit's purchase takes 5 more Knurl, leaving 0 of 8, and raises the next
            // price to 7.
            Bazaar();
            Use(a, Chest("Boss"));
            Assert.Equal((0, 7), (Count(a, "Knurl"), Hologram(Chest("Boss"), a)));
            // Loading the save restores one purchase, so the price drops back to 5. After 1.1 s
            // the client is resent 5 with the used flag set.
            Loading.Load(path);
            Assert.Equal(5, Hologram(Chest("Boss"), a));
            TestGame.Advance(1.1f);
            Assert.Equal((5, true), CostTo(a, 0));
        }
        finally { Leave(a); }
    }

    /// <summary>
    /// A shopkeeper at a fixed bazaar point on the neutral team. Its maximum health can be set so
    /// that tests can tell two apart.
    /// </summary>
    static CharacterBody Shopkeeper(float health = 2000f)
    {
        CharacterBody body = GameWorld.SpawnCharacter(GameWorld.shopkeeperBodyPrefab, TeamIndex.Neutral, new Vector3(-100f, -26f, 30f));
        body.baseMaxHealth = health;
        return body;
    }
    /// <summary>
    /// One hit large enough to kill any body built here.
    /// </summary>
    static void Kill(CharacterBody body) => body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });

    [Fact]
    public void G8_ASecondShopkeeperRemovesTheDeadOneAndAKilledOneFades()
    {
        TestGame.LoadStage("bazaar");
        CharacterBody first = Shopkeeper();
        // A single living shopkeeper is left alone.
        TestGame.Advance(0.8f);
        Assert.True(first);
        int mark = TestGame.Mark();
        // With the first one dead and a second spawned, the dead one is still there 0.7 s later
        // and gone at 0.8 s, with a log line for the removal.
        Kill(first);
        CharacterBody second = Shopkeeper();
        TestGame.Advance(0.7f);
        Assert.True(first);
        TestGame.Advance(0.1f);
        Assert.False(first);
        Assert.Contains(TestGame.Since(mark), l => l.Contains("NEWT_DUPLICATE_REMOVED"));
        // The second shopkeeper is killed and fades. 0.76 s after death its renderer's fade is
        // about half and all its colliders are off, and by 1.56 s it is gone.
        Kill(second);
        Renderer renderer = second.GetComponentInChildren<Renderer>(true);
        TestGame.Advance(0.76f);
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        Assert.InRange(block.GetFloat("_Fade"), 0.4f, 0.6f);
        Assert.All(second.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        TestGame.Advance(0.8f);
        Assert.False(second);
        Assert.Contains(TestGame.Since(mark), l => l.Contains("NEWT_TANK_CORPSE_CLEANED"));
    }

    [Fact]
    public void G9_LegacyVoidDonationNoLongerSpawns()
    {
        TestGame.LoadStage("bazaar");
        // Calls the donation mod's scene-loaded handler directly for the bazaar. Its altar must
        // appear, with no legacy void donation alongside it.
        ZalvalorDonations.VoidDonation.SceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        Assert.Contains(Purchasables(), p => p.name == "VoidDonateAltar");
        Assert.DoesNotContain(Purchasables(), p => p.name == "LegacyVoidDonation");
        // Waits past the row's pending spawn so that it does not land in the next test's bazaar.
        TestGame.Advance(1.3f);
    }

    /// <summary>
    /// One flag per wheel entry, telling whether its item has a quality grade.
    /// </summary>
    static bool[] Qualities(PurchaseInteraction chest) => Entries(chest).Select(e => QualityCatalog.GetQualityTier(ItemOf(Pickup(e)).itemIndex) != QualityTier.None).ToArray();

    [Fact]
    public void QualitySlotsFollowTheSettingsAndFallBackToPlainItems()
    {
        NetworkUser a = Join("Rolls", ("Knurl", 3), ("VanillaPP_Void_Standard_Normal", 3), ("VanillaPP_Hallowed_Standard_Normal", 3));
        string[] grades = { "Uncommon", "Rare", "Epic", "Legendary" };
        try
        {
            Bazaar();
            // With at most 2 quality items per roll, the Boss wheel has none in entries 0 to 4,
            // one in entries 5 to 7 and one from 8 on.
            Set("Quality Weights", "Maximum Quality Items Per Roll", 2);
            Use(a, Chest("Boss"));
            bool[] boss = Qualities(Chest("Boss"));
            Assert.Equal((0, 1, 1), (boss[..5].Count(q => q), boss[5..8].Count(q => q), boss[8..].Count(q => q)));
            Set("Quality Weights", "Maximum Quality Items Per Roll", 7);
            // With every quality grade's weight at 0, no entry is a quality item, even with the
            // maximum back at 7.
            foreach (string grade in grades) Set("Quality Weights", grade, 0f);
            Use(a, Chest("Void"));
            Assert.DoesNotContain(true, Qualities(Chest("Void")));
            foreach (string grade in grades) Set("Quality Weights", grade, 1f);
            // Limited to three entries, only the last one is a quality item.
            Wheel(Chest("Hallowed")).maxEntries = 3;
            Use(a, Chest("Hallowed"));
            Assert.Equal(new[] { false, false, true }, Qualities(Chest("Hallowed")));
        }
        finally
        {
            Set("Quality Weights", "Maximum Quality Items Per Roll", 7);
            // Sets the weights back to the default values written in the config file.
            foreach (var (grade, weight) in grades.Zip(new[] { 22f, 13f, 7f, 3f })) Set("Quality Weights", grade, weight);
            Leave(a);
        }
    }

    [Fact]
    public void PricesFloorAtOneAndOnlyTheFamilysScrapAndItemsPay()
    {
        NetworkUser a = Join("Prices", ("HexCurse", 3), ("Blindness", 3), ("VanillaPP_Void_Standard_Normal", 3), ("Knurl", 3));
        try
        {
            // A negative starting cost gives a price of 1.
            Set("Economy", "Starting Cost", -5);
            Bazaar();
            PurchaseInteraction chest = Chest("Hallowed");
            Assert.Equal((1, "Hallowed Gambler — 1 eligible items"), (chest.cost, chest.GetContextString(Hand(a))));
            // Use is refused until Corpse Lilies are given.
            Assert.Equal(Interactability.ConditionsNotMet, chest.GetInteractability(Hand(a)));
            Give(a, ("BlightZone", 2));
            Use(a, chest);
            // Paying 1 takes only one Corpse Lily; the HexCurse, Blindness, void scrap and Knurl
            // counts all stay at 3.
            Assert.Equal((1, 3, 3, 3, 3), (Count(a, "BlightZone"), Count(a, "HexCurse"), Count(a, "Blindness"), Count(a, "VanillaPP_Void_Standard_Normal"), Count(a, "Knurl")));
            // A negative cost increase must not push the next price below 1.
            Set("Economy", "Cost Increase", -4);
            Assert.Equal(1, Hologram(chest, a));
        }
        finally { Set("Economy", "Starting Cost", 3); Set("Economy", "Cost Increase", 2); Leave(a); }
    }

    [Fact]
    public void ClientIgnoresUnknownFamiliesAndEmptyRollsAndFloorsPrices()
    {
        NetworkUser a = Join("Client", ("VanillaPP_Void_Standard_Normal", 3));
        try
        {
            Bazaar();
            PurchaseInteraction chest = Chest("Void");
            try
            {
                NetworkServer.active = false;
                // Family 1 (Void) with a price of -4 is shown as 1. The price 9 sent for families
                // 3 and -1 is ignored, so the prompt and hologram keep family 1's values.
                Receive("GamblerCostSyncMessage", w => { w.Write(1); w.Write(-4); w.Write(false); });
                foreach (int family in new[] { 3, -1 }) Receive("GamblerCostSyncMessage", w => { w.Write(family); w.Write(9); w.Write(true); });
                Assert.Equal(("Void Gambler — 1 eligible items", 1), (chest.GetContextString(Hand(a)), Hologram(chest, null)));
            }
            finally { NetworkServer.active = true; }
            Use(a, chest);
            TestGame.Advance(0.8f);
            uint netId = chest.GetComponent<NetworkIdentity>().netId.Value;
            float end = Run.FixedTimeStamp.now.t + 9f;
            // A roll for family 1 is shown. A roll for family 7 and one with a count of -3 are
            // ignored, so the first one's item remains.
            Roll(netId, 1, ("CloverVoidLegendary", end));
            Roll(netId, 7, ("MissileVoid", end));
            Receive("GamblerRollSyncMessage", w => { w.Write(netId); w.Write(1); w.Write(-3); w.Write(PickupOf("MissileVoid")); w.Write(end); });
            Engine.Step();
            Assert.Equal(PickupOf("CloverVoidLegendary"), Shown(chest).value);
        }
        finally { Leave(a); }
    }

    [Fact]
    public void LoadingSkipsEmptyKeysNegativeCountsAndMissingData()
    {
        NetworkUser a = Join("Load");
        string path = Path.Combine(TestGame.Root, "gambler-hand.json"), user = "user:" + a.id + ":Load";
        try
        {
            Bazaar();
            // The empty key and the negative Void count are skipped, so only Boss gets 2
            // purchases: 3 + 2 × 2 = 7, while Void stays at 3.
            string data = "{\"Purchases\":{\"\":4,\"Boss:" + user + "\":2,\"Void:" + user + "\":-3}}";
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { { "GalvoRix.BazaarGambler.Progression.v1", data } }));
            int mark = TestGame.Mark();
            Loading.Load(path);
            Assert.Equal((7, 3), (Hologram(Chest("Boss"), a), Hologram(Chest("Void"), a)));
            // An empty object holds no progression, which clears the restored counts: Boss goes
            // back to 3, and the log reports 0 entries.
            File.WriteAllText(path, "{}");
            Loading.Load(path);
            Assert.Equal(3, Hologram(Chest("Boss"), a));
            Assert.Equal(new[] { "entries=1.", "entries=0." }, TestGame.Since(mark).Where(l => l.Contains("Restored Gambler progression")).Select(l => l.Split(' ').Last()));
        }
        finally { Leave(a); }
    }

    [Fact]
    public void TheWeakerLivingShopkeeperGoesAndNoneOutsideTheBazaar()
    {
        TestGame.LoadStage("bazaar");
        // Of two living shopkeepers, the one with 500 health is removed and the one with 2000
        // stays.
        CharacterBody strong = Shopkeeper(), weak = Shopkeeper(500f);
        TestGame.Advance(0.8f);
        Assert.Equal((true, false), ((bool)strong, (bool)weak));
        TestGame.Advance(0.5f);
        // Outside the bazaar, neither a killed shopkeeper nor a second one is removed.
        TestGame.LoadStage("stage1");
        CharacterBody dead = Shopkeeper(), other = Shopkeeper(500f);
        TestGame.Advance(0.8f);
        Kill(dead);
        TestGame.Advance(1.6f);
        Assert.Equal((true, true), ((bool)dead, (bool)other));
    }
}
