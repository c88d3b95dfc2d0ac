// Working replacements for BazaarIsMyHaven (bazaar donation altars with reward previews, per-player
// shop items) and OlligameDonations (a void donation altar paid in void items, per-player yellow
// donation prices in a ledger, and quality for donation rewards).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ItemQualities;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BazaarIsMyHaven
{
    [BepInPlugin("com.bazaarismyhaven", "BazaarIsMyHaven", "1.4.0")]
    public sealed class BazaarPlugin : BaseUnityPlugin
    {
        private void Awake() => SceneManager.sceneLoaded += OnSceneLoaded;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!NetworkServer.active || scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return;
            foreach (ShopTerminalBehavior terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                terminal.gameObject.AddComponent<InstancedPurchase>();
            GameObject altar = DonationAltar.Create("DonateAltarYellow", "YELLOW_DONATION_NAME", CostTypeIndex.Money, 3, new Vector3(-110f, -26f, 8f));
            Language.currentLanguage.SetStringByToken("YELLOW_DONATION_NAME", "Yellow Donation");
            Language.currentLanguage.SetStringByToken("DONATE_CONTEXT", "Donate");
            altar.GetComponent<PurchaseInteraction>().onPurchase.AddPersistentListener(altar.GetComponent<DonationAltar>(), nameof(DonationAltar.Donate));
        }
    }

    /// <summary>A donation altar: a purchasable with a reward preview.</summary>
    public class DonationAltar : MonoBehaviour
    {
        public static GameObject Create(string name, string nameToken, CostTypeIndex costType, int cost, Vector3 position)
        {
            var altar = new GameObject(name, typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(DonationRewardDisplay), typeof(DonationAltar));
            altar.transform.position = position;
            PurchaseInteraction purchase = altar.GetComponent<PurchaseInteraction>();
            purchase.displayNameToken = nameToken;
            purchase.contextToken = "DONATE_CONTEXT";
            purchase.costType = costType;
            purchase.cost = cost;
            NetworkServer.Spawn(altar);
            return altar;
        }

        public void Donate(Interactor activator) => BazaarDonate.PurchaseInteraction_OnInteractionBegin((p, a) => { }, GetComponent<PurchaseInteraction>(), activator);
    }

    public class DonationRewardDisplay : MonoBehaviour
    {
        public Dictionary<PickupIndex, int> shownReward;

        /// <summary>Shows the reward preview as buds on the altar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject altar)
        {
            foreach (Transform bud in altar.transform.Cast<Transform>().Where(t => t.name == "RewardBud").ToArray()) UnityEngine.Object.Destroy(bud.gameObject);
            foreach (var pair in shownReward ?? new Dictionary<PickupIndex, int>())
                new GameObject("RewardBud").transform.SetParent(altar.transform, false);
        }

        /// <summary>Rolls the reward this player would get at their next donation and shows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowNextReward(PlayerCharacterMasterController player)
        {
            Dictionary<PickupIndex, int> reward = null;
            int amount = 0;
            if (!BazaarDonate.TryGetReward(player, BazaarDonate.DonationCount(GetComponent<PurchaseInteraction>()) + 1, ref reward, ref amount)) return;
            shownReward = reward;
            Apply(gameObject);
        }
    }

    public static class BazaarDonate
    {
        /// <summary>Donations made at each altar, by every player: the next one's count sets its reward.</summary>
        private static readonly Dictionary<PurchaseInteraction, int> donations = new Dictionary<PurchaseInteraction, int>();
        private static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(17);

        public static int DonationCount(PurchaseInteraction altar) => altar && donations.TryGetValue(altar, out int count) ? count : 0;

        /// <summary>A donation: the altar's count goes up and the player gets the reward rolled for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PurchaseInteraction_OnInteractionBegin(Action<PurchaseInteraction, Interactor> orig, PurchaseInteraction self, Interactor activator)
        {
            orig(self, activator);
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            PlayerCharacterMasterController player = body && body.master ? body.master.playerCharacterMasterController : null;
            if (!player) return;
            int count = DonationCount(self) + 1;
            donations[self] = count;
            Dictionary<PickupIndex, int> reward = null;
            int amount = 0;
            if (TryGetReward(player, count, ref reward, ref amount)) GiveReward(body.master, reward, amount);
        }

        /// <summary>The reward for a donation count: that many of one random boss item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetReward(PlayerCharacterMasterController player, int donationCount, ref Dictionary<PickupIndex, int> reward, ref int itemAmount)
        {
            ItemDef[] bossItems = ItemCatalog.allItemDefs.Where(d => d.tier == ItemTier.Boss && !d.ContainsTag(ItemTag.Scrap) && QualityCatalog.GetQualityTier(d.itemIndex) == QualityTier.None).ToArray();
            if (donationCount <= 0 || bossItems.Length == 0) return false;
            itemAmount = donationCount;
            reward = new Dictionary<PickupIndex, int> { { PickupCatalog.FindPickupIndex(bossItems[rng.RangeInt(0, bossItems.Length)].itemIndex), itemAmount } };
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GiveReward(CharacterMaster master, Dictionary<PickupIndex, int> reward, int itemAmount)
        {
            foreach (var pair in reward)
            {
                PickupDef pickup = PickupCatalog.GetPickupDef(pair.Key);
                if (pickup != null && master.inventory) master.inventory.GiveItemPermanent(pickup.itemIndex, pair.Value);
            }
        }
    }

    /// <summary>A shop terminal's item as each player sees it: rolled for them, of the same tier.</summary>
    public class InstancedPurchase : MonoBehaviour
    {
        public class View
        {
            public UniquePickup pickup;
        }
        private readonly Dictionary<PlayerCharacterMasterController, View> views = new Dictionary<PlayerCharacterMasterController, View>();

        public View GetOrCreate(PlayerCharacterMasterController player)
        {
            if (views.TryGetValue(player, out View view)) return view;
            PickupDef shown = PickupCatalog.GetPickupDef(GetComponent<ShopTerminalBehavior>().pickup.pickupIndex);
            ItemTier tier = shown != null ? ItemCatalog.GetItemDef(shown.itemIndex).tier : ItemTier.Tier1;
            ItemDef[] items = ItemCatalog.allItemDefs.Where(d => d.tier == tier && !d.ContainsTag(ItemTag.Scrap) && QualityCatalog.GetQualityTier(d.itemIndex) == QualityTier.None).ToArray();
            var rng = new Xoroshiro128Plus((ulong)(player.GetInstanceID() * 31 + GetInstanceID()));
            return views[player] = new View { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(items[rng.RangeInt(0, items.Length)].itemIndex)) };
        }
    }
}

namespace OlligameDonations
{
    using BazaarIsMyHaven;

    [BepInPlugin("com.olligame.donations", "OlligameDonations", "1.1.0")]
    [BepInDependency("com.bazaarismyhaven")]
    [BepInDependency("com.Gorakh.ItemQualities")]
    public sealed class VoidDonation : BaseUnityPlugin
    {
        public DonationQuality qualityRewards = new DonationQuality();
        public YellowDonationPrices yellowPricing = new YellowDonationPrices { ledger = new DonationLedger() };
        private static VoidDonation instance;
        private static CostTypeDef voidCost;

        public static string Key(PlayerCharacterMasterController player) =>
            player && player.networkUser ? "user:" + player.networkUser.id : null;

        private void Awake()
        {
            instance = this;
            CostTypeCatalog.modHelper.getAdditionalEntries += entries => entries.Add(voidCost = new CostTypeDef
            {
                name = "VoidDonationCost", costStringFormatToken = "VOID_DONATION_COST",
                isAffordable = (def, context) => BazaarPaymentFix.VoidItems(context.activator).Count >= context.cost,
                payCost = (context, results) =>
                {
                    CostTypeDef.PayCostResults paid = BazaarPaymentFix.Pay(context.cost, context.activator, context.purchasedObject, context.rng, context.avoidedItemIndex);
                    foreach (Inventory.ItemAndStackValues taken in paid.itemStacksTaken) { Inventory.ItemAndStackValues copy = taken; results.AddTakenItems(ref copy); }
                },
            });
            Language.currentLanguage.SetStringByToken("VOID_DONATION_NAME", "Void Donation");
            Language.currentLanguage.SetStringByToken("VOID_DONATION_COST", "{0} Void Items");
            SceneManager.sceneLoaded += OnSceneLoaded;
            var harmony = new Harmony("com.olligame.donations");
            harmony.Patch(AccessTools.Method(typeof(BazaarDonate), nameof(BazaarDonate.GiveReward)), prefix: new HarmonyMethod(typeof(VoidDonation), nameof(GradeReward)));
            harmony.Patch(AccessTools.Method(typeof(BazaarDonate), nameof(BazaarDonate.PurchaseInteraction_OnInteractionBegin)),
                postfix: new HarmonyMethod(typeof(VoidDonation), nameof(RecordDonation)));
            harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin)),
                prefix: new HarmonyMethod(typeof(VoidDonation), nameof(ChargeLedgerPrice)), postfix: new HarmonyMethod(typeof(VoidDonation), nameof(RestoreCost)));
        }

        /// <summary>A yellow donation the ledger refuses is not charged; an accepted one costs the donor's ledger price.</summary>
        private static bool ChargeLedgerPrice(PurchaseInteraction __instance, Interactor activator, out int __state)
        {
            __state = __instance.cost;
            if (__instance.name != "DonateAltarYellow") return true;
            if (!CheckLedger(__instance, activator)) return false;
            __instance.cost = instance.yellowPricing.ledger.Price(Key(activator.GetComponent<CharacterBody>().master.playerCharacterMasterController), 3);
            return true;
        }

        private static void RestoreCost(PurchaseInteraction __instance, int __state) => __instance.cost = __state;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!NetworkServer.active || scene.name.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) < 0) return;
            GameObject altar = DonationAltar.Create("VoidDonateAltar", "VOID_DONATION_NAME", voidCost.costTypeIndex, 3, new Vector3(-115f, -26f, 8f));
            foreach (Type part in new[] { typeof(TextMeshProUGUI), typeof(ParticleSystem), typeof(Light), typeof(MeshRenderer) })
                new GameObject(part.Name, part).transform.SetParent(altar.transform, false);
        }

        private static void GradeReward(Dictionary<PickupIndex, int> reward) => instance.qualityRewards.Apply(reward);

        private static bool CheckLedger(PurchaseInteraction self, Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return self.name != "DonateAltarYellow" || body && body.master && instance.yellowPricing.CanGetReward(body.master.playerCharacterMasterController);
        }

        private static void RecordDonation(PurchaseInteraction self, Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            string key = body && body.master ? Key(body.master.playerCharacterMasterController) : null;
            if (self.name == "DonateAltarYellow" && key != null) instance.yellowPricing.ledger.Record(key);
        }
    }

    /// <summary>Yellow donations per player key: at most three, each dearer than the last.</summary>
    public class DonationLedger
    {
        private readonly Dictionary<string, int> donations = new Dictionary<string, int>();
        public int Count(string key) => key != null && donations.TryGetValue(key, out int count) ? count : 0;
        public bool CanDonate(string key) => Count(key) < 3;
        public int Price(string key, int baseCost) => baseCost + 2 * Count(key);
        public void Record(string key) => donations[key] = Count(key) + 1;
    }

    public class YellowDonationPrices
    {
        public DonationLedger ledger;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanGetReward(PlayerCharacterMasterController player) => player;
    }

    /// <summary>Turns each rewarded item into a rolled quality grade of it.</summary>
    public class DonationQuality
    {
        private readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(23);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(Dictionary<PickupIndex, int> reward)
        {
            foreach (var pair in reward.ToArray())
            {
                PickupDef pickup = PickupCatalog.GetPickupDef(pair.Key);
                ItemIndex graded = pickup == null ? ItemIndex.None : QualityCatalog.GetItemIndexOfQuality(pickup.itemIndex, DropTableQualityHandler.rollQuality(rng));
                if (graded == ItemIndex.None) continue;
                reward.Remove(pair.Key);
                reward[PickupCatalog.FindPickupIndex(graded)] = pair.Value;
            }
        }
    }

    public static class BazaarPaymentFix
    {
        internal static List<ItemIndex> VoidItems(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            var items = new List<ItemIndex>();
            if (!body || !body.inventory) return items;
            foreach (ItemDef def in ItemCatalog.allItemDefs.Where(d => d.canRemove && d.tier.ToString().StartsWith("VoidTier")))
                items.AddRange(Enumerable.Repeat(def.itemIndex, body.inventory.GetItemCountPermanent(def.itemIndex)));
            return items;
        }

        /// <summary>Takes the cost in random void items (never the avoided one).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CostTypeDef.PayCostResults Pay(int cost, Interactor activator, GameObject purchased, Xoroshiro128Plus rng, ItemIndex avoided)
        {
            var results = new CostTypeDef.PayCostResults();
            List<ItemIndex> items = VoidItems(activator).Where(i => i != avoided).ToList();
            Inventory inventory = activator.GetComponent<CharacterBody>().inventory;
            for (int paid = 0; paid < cost && items.Count > 0; paid++)
            {
                int pick = rng.RangeInt(0, items.Count);
                inventory.RemoveItemPermanent(items[pick], 1);
                Inventory.ItemAndStackValues taken = Inventory.ItemAndStackValues.Create().WithItemIndex(items[pick]);
                taken.stackValues.permanentStacks = taken.stackValues.totalStacks = 1;
                results.AddTakenItems(ref taken);
                items.RemoveAt(pick);
            }
            return results;
        }
    }
}
