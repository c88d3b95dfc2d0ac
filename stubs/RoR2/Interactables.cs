// Stand-in for the game's purchasables and pickups: cost types and their catalog, purchase
// interactions, chests, shop terminals, the scrapper, pickups, droplets and drop tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject { }
}

namespace RoR2
{
    public enum CostTypeIndex { None = -1, Money = 0, PercentHealth = 1, WhiteItem = 3, GreenItem = 4, RedItem = 5, BossItem = 9, Hex = 18 }
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public class CostTypeDef
    {
        public string name;
        public string costStringFormatToken;
        public bool saturateWorldStyledCostString = true;
        public bool darkenWorldStyledCostString = true;
        public CostTypeIndex costTypeIndex { get; internal set; } = CostTypeIndex.None;

        public delegate Color GetCostColorDelegate(CostTypeDef costTypeDef, bool forWorldDisplay);
        public delegate bool IsAffordableDelegate(CostTypeDef costTypeDef, IsAffordableContext context);
        public delegate void PayCostDelegate(PayCostContext context, PayCostResults result);
        public GetCostColorDelegate getCostColor;
        public IsAffordableDelegate isAffordable;
        public PayCostDelegate payCost;

        public struct IsAffordableContext
        {
            public int cost;
            public Interactor activator;
        }

        public class PayCostContext
        {
            public int cost;
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public GameObject purchasedObject;
            public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
            public CostTypeDef costTypeDef;
        }

        public class PayCostResults
        {
            public readonly List<ItemIndex> itemsTaken = new List<ItemIndex>();
            public readonly List<Inventory.ItemAndStackValues> itemStacksTaken = new List<Inventory.ItemAndStackValues>();
            public void AddTakenItems(ref Inventory.ItemAndStackValues itemAndStackValues)
            {
                itemStacksTaken.Add(itemAndStackValues);
                for (int i = 0; i < itemAndStackValues.stackValues.totalStacks; i++) itemsTaken.Add(itemAndStackValues.itemIndex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAffordable(int cost, Interactor activator) =>
            isAffordable == null || isAffordable(this, new IsAffordableContext { cost = cost, activator = activator });

        public PayCostResults PayCost(int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex) =>
            Pay(Context(this, cost, activator, purchasedObject, rng, avoidedItemIndex));

        internal PayCostResults Pay(PayCostContext context)
        {
            var results = new PayCostResults();
            payCost?.Invoke(context, results);
            return results;
        }

        internal static PayCostContext Context(CostTypeDef def, int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return new PayCostContext
            {
                cost = cost, activator = activator, activatorBody = body, activatorMaster = body ? body.master : null,
                purchasedObject = purchasedObject, rng = rng, avoidedItemIndex = avoidedItemIndex, costTypeDef = def,
            };
        }
    }

    public class CatalogModHelper<TEntry>
    {
        public event Action<List<TEntry>> getAdditionalEntries;
        internal void CollectAdditionalEntries(List<TEntry> entries) => getAdditionalEntries?.Invoke(entries);
    }

    public static class CostTypeCatalog
    {
        public static readonly CatalogModHelper<CostTypeDef> modHelper = new CatalogModHelper<CostTypeDef>();
        private static CostTypeDef[] costTypeDefs = new CostTypeDef[0];
        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex) =>
            costTypeIndex >= 0 && (int)costTypeIndex < costTypeDefs.Length ? costTypeDefs[(int)costTypeIndex] : null;

        /// <summary>The game's cost types at their fixed indices, then the ones mods add.</summary>
        internal static void Init(Dictionary<CostTypeIndex, CostTypeDef> vanilla)
        {
            var entries = new List<CostTypeDef>(new CostTypeDef[(int)CostTypeIndex.Hex + 1]);
            foreach (var pair in vanilla) entries[(int)pair.Key] = pair.Value;
            var added = new List<CostTypeDef>();
            modHelper.CollectAdditionalEntries(added);
            entries.AddRange(added);
            costTypeDefs = entries.ToArray();
            for (int i = 0; i < costTypeDefs.Length; i++) if (costTypeDefs[i] != null) costTypeDefs[i].costTypeIndex = (CostTypeIndex)i;
        }
    }

    [Serializable] public class PurchaseEvent : UnityEvent<Interactor> { }
    [Serializable] public class DetailedPurchaseEvent : UnityEvent<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> { }

    public class PurchaseInteraction : NetworkBehaviour
    {
        public string displayNameToken = string.Empty;
        public string contextToken = string.Empty;
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;
        public int solitudeCost;
        public bool automaticallyScaleCostWithDifficulty;
        public string requiredUnlockable = string.Empty;
        public ExpansionManagement.ExpansionDef requiredExpansion;
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();
        /// <summary>
        /// Fixed seed in this stub, so every interaction rolls the same sequence; the game seeds
        /// each purchase interaction from the run's treasure generator on the server.
        /// </summary>
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(11);
        private CharacterBody viewerBody;
        public static readonly List<(Vector3 origin, GameObject target, ItemIndex item)> itemTakenOrbs = new List<(Vector3, GameObject, ItemIndex)>();

        public bool Networkavailable { get => available; set => available = value; }
        public CostTypeIndex NetworkcostType { get => costType; set => costType = value; }
        public int Networkcost { get => cost; set => cost = value; }

        /// <summary>
        /// Only records the call in the static list above, where the game spawns the item-taken orb
        /// effect that flies from the origin to the target.
        /// </summary>
        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex) =>
            itemTakenOrbs.Add((effectOrigin, targetObject, itemIndex));

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            return def == null || def.IsAffordable(cost, activator);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetContextString(Interactor activator)
        {
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            string costText = def == null ? string.Empty : " (" + Language.GetStringFormatted(def.costStringFormatToken, cost) + ")";
            return Language.GetString(contextToken) + costText;
        }

        /// <summary>Shows this purchase's cost on the viewer's hologram.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHologramContent(GameObject hologramContentObject, Transform viewer)
        {
            viewerBody = viewer ? viewer.GetComponent<CharacterBody>() : null;
            CostHologramContent content = hologramContentObject ? hologramContentObject.GetComponent<CostHologramContent>() : null;
            if (!content) return;
            content.displayValue = cost;
            content.costType = costType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        /// <summary>Pays the cost, then tells the purchase's listeners.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !available || !CanBeAffordedByInteractor(activator)) return;
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            CostTypeDef.PayCostContext context = CostTypeDef.Context(def, cost, activator, gameObject, rng, ItemIndex.None);
            CostTypeDef.PayCostResults results = def != null ? def.Pay(context) : new CostTypeDef.PayCostResults();
            onDetailedPurchaseServer.Invoke(context, results);
            onPurchase.Invoke(activator);
        }
    }

    public class CostHologramContent : MonoBehaviour
    {
        public int displayValue;
        public CostTypeIndex costType;
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public bool isOpened;
        /// <summary>
        /// Rolls and drops in one call here; the game's chest rolls its item when it starts and
        /// drops it later, partway through opening.
        /// </summary>
        public void Open()
        {
            if (isOpened) return;
            isOpened = true;
            GetComponent<PurchaseInteraction>().available = false;
            UniquePickup pickup = dropTable ? dropTable.GeneratePickup(Run.instance ? Run.instance.treasureRng : new Xoroshiro128Plus(0)) : UniquePickup.none;
            if (pickup.pickupIndex != PickupIndex.none)
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup }, transform.position + Vector3.up * 2f, Vector3.up * 10f);
        }
    }

    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public UniquePickup pickup;
        public bool hasBeenPurchased;
        public void SetPickup(UniquePickup newPickup) => pickup = newPickup;
        /// <summary>
        /// Drops from a fixed offset with a fixed upward speed, where the game's terminal uses its
        /// own drop transform and configured drop velocity.
        /// </summary>
        public void DropPickup()
        {
            if (hasBeenPurchased) return;
            hasBeenPurchased = true;
            GetComponent<PurchaseInteraction>().available = false;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup }, transform.position + Vector3.up, Vector3.up * 5f);
        }
    }

    public class PingerController : NetworkBehaviour
    {
        public struct PingInfo
        {
            public bool active;
            public Vector3 origin;
            public GameObject targetGameObject;
        }
        public static event Action<PingerController, PingInfo> onPingSet;
        public PingInfo currentPing;
        public void SetCurrentPing(PingInfo newPingInfo)
        {
            currentPing = newPingInfo;
            onPingSet?.Invoke(this, newPingInfo);
        }
    }

    public class ScrapperController : NetworkBehaviour
    {
        private Interactor interactor;
        public List<UniquePickup> pickupPrintQueue { get; private set; } = new List<UniquePickup>();

        public void AssignPotentialInteractor(Interactor potentialInteractor) => interactor = potentialInteractor;

        /// <summary>Takes one of the item from the user and queues scrap of its tier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginScrapping(UniquePickup pickupToTake)
        {
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            PickupDef pickup = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex);
            ItemDef item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            if (!body || !body.inventory || !item || body.inventory.GetItemCountPermanent(item.itemIndex) <= 0) return;
            body.inventory.RemoveItemPermanent(item.itemIndex, 1);
            ItemDef scrap = ScrapForTier(item.tier);
            if (scrap) pickupPrintQueue.Add(new UniquePickup(PickupCatalog.FindPickupIndex(scrap.itemIndex)));
        }

        /// <summary>
        /// Scrap is found by tag, tier and a name prefix in this stub, so a tier with no matching
        /// item gives no scrap; the game looks up the scrap pickup for each tier through its pickup
        /// catalog.
        /// </summary>
        private static ItemDef ScrapForTier(ItemTier tier) => ItemCatalog.allItemDefs.FirstOrDefault(d => d.ContainsTag(ItemTag.Scrap) && d.tier == tier && d.name.StartsWith("Scrap"));

        /// <summary>
        /// Prints the next queued scrap on each fixed step, with no delay, where the game's
        /// scrapper first waits through its scrapping states.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || pickupPrintQueue.Count == 0) return;
            UniquePickup next = pickupPrintQueue[0];
            pickupPrintQueue.RemoveAt(0);
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = next }, transform.position + Vector3.up, Vector3.up * 5f);
        }
    }

    public class GenericPickupController : NetworkBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupPickerController.Option[] pickerOptions;
            public Vector3 position;
            public Quaternion rotation;
        }

        public UniquePickup pickup;
        private bool consumed;

        /// <summary>Gives the pickup's item to the body and is used up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptGrant(CharacterBody body)
        {
            if (!NetworkServer.active || consumed || !body || !body.inventory) return;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return;
            body.inventory.GiveItemPermanent(def.itemIndex, 1);
            consumed = true;
            Destroy(gameObject);
        }

        /// <summary>
        /// Builds a bare object at the given position and ignores the rotation, where the game
        /// instantiates its pickup prefab with both position and rotation.
        /// </summary>
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            var obj = new GameObject("GenericPickup", typeof(NetworkIdentity));
            obj.transform.position = createPickupInfo.position;
            var controller = obj.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            NetworkServer.Spawn(obj);
            return controller;
        }
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }
        public Option[] options = new Option[0];
    }

    public static class PickupDropletController
    {
        /// <summary>The droplet lands at once: a pickup, or a choice when options are given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            if (!NetworkServer.active) return;
            pickupInfo.position = position;
            if (pickupInfo.pickerOptions != null && pickupInfo.pickerOptions.Length > 0)
            {
                var obj = new GameObject("OptionPickup", typeof(NetworkIdentity));
                obj.transform.position = position;
                obj.AddComponent<PickupPickerController>().options = pickupInfo.pickerOptions.ToArray();
                NetworkServer.Spawn(obj);
                return;
            }
            GenericPickupController.CreatePickup(in pickupInfo);
        }
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => GeneratePickupPreReplacement(rng);
        protected abstract UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng);
    }

    /// <summary>Weighted by tier; scrap and hidden items are never dropped.</summary>
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = 0.8f, tier2Weight = 0.2f, tier3Weight = 0.01f, bossWeight, voidTier1Weight;

        protected override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
        {
            var weights = new Dictionary<ItemTier, float> { { ItemTier.Tier1, tier1Weight }, { ItemTier.Tier2, tier2Weight }, { ItemTier.Tier3, tier3Weight }, { ItemTier.Boss, bossWeight }, { ItemTier.VoidTier1, voidTier1Weight } };
            // Candidates come from the whole item catalog, unlike the game's table, which draws
            // from the run's available drop lists and also weighs equipment and lunar tiers.
            var candidates = ItemCatalog.allItemDefs
                .Where(d => !d.hidden && !d.ContainsTag(ItemTag.Scrap) && weights.TryGetValue(d.tier, out float w) && w > 0).ToList();
            if (candidates.Count == 0) return UniquePickup.none;
            float roll = rng.nextNormalizedFloat * candidates.Sum(d => weights[d.tier]);
            foreach (ItemDef item in candidates)
            {
                roll -= weights[item.tier];
                if (roll < 0) return new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex));
            }
            return new UniquePickup(PickupCatalog.FindPickupIndex(candidates[candidates.Count - 1].itemIndex));
        }
    }

    public class PickupDisplay : MonoBehaviour
    {
        [Serializable]
        public struct Wave { public float amplitude, frequency; }
        public Wave verticalWave = new Wave { amplitude = 0.25f, frequency = 0.5f };
        private PickupIndex pickupIndex = PickupIndex.none;
        /// <summary>
        /// Only the index is kept here; the game's display also builds and animates a model of the
        /// pickup.
        /// </summary>
        public void SetPickup(ref UniquePickup newPickup) => pickupIndex = newPickup.pickupIndex;
        public PickupIndex GetPickupIndex() => pickupIndex;
    }

    /// <summary>The adaptive chest: paying spins a wheel of entries, each shown until its end
    /// time; using it again (or the last entry running out) stops it and ejects the entry shown.</summary>
    public class RouletteChestController : NetworkBehaviour
    {
        private struct Entry
        {
            public UniquePickup pickup;
            public Run.FixedTimeStamp endTime;
        }

        public int maxEntries = 12;
        public float secondsPerEntry = 0.25f;
        public PickupDropTable dropTable;
        public PickupDisplay pickupDisplay;
        public Transform ejectionTransform;
        private Entry[] entries = new Entry[0];
        private Xoroshiro128Plus rng;

        private bool isCycling { get; set; }
        private EntityStateMachine stateMachine => GetComponent<EntityStateMachine>();
        private PurchaseInteraction purchaseInteraction => GetComponent<PurchaseInteraction>();

        private void Awake() => rng = new Xoroshiro128Plus(Run.instance ? Run.instance.treasureRng.nextUlong : 3UL);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GenerateEntriesServer()
        {
            Run.FixedTimeStamp start = Run.FixedTimeStamp.now;
            entries = new Entry[maxEntries];
            for (int i = 0; i < maxEntries; i++)
                entries[i] = new Entry { pickup = dropTable.GeneratePickup(rng), endTime = start + secondsPerEntry * (i + 1) };
        }

        private UniquePickup GetPickupForTime(Run.FixedTimeStamp time)
        {
            foreach (Entry entry in entries)
                if (time < entry.endTime) return entry.pickup;
            return entries.Length > 0 ? entries[entries.Length - 1].pickup : UniquePickup.none;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (!isCycling) return;
            UniquePickup shown = GetPickupForTime(Run.FixedTimeStamp.now);
            if (pickupDisplay) pickupDisplay.SetPickup(ref shown);
            if (NetworkServer.active && entries.Length > 0 && !(Run.FixedTimeStamp.now < entries[entries.Length - 1].endTime)) Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleInteractionServer(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
        {
            if (!(stateMachine.state is Idle)) return;
            GenerateEntriesServer();
            isCycling = true;
            stateMachine.SetNextState(new Cycling());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleInteractionServer(Interactor activator)
        {
            if (isCycling && stateMachine.state is Cycling) Stop();
        }

        private void Stop()
        {
            UniquePickup pickup = GetPickupForTime(Run.FixedTimeStamp.now);
            isCycling = false;
            EjectPickupServer(pickup);
            stateMachine.SetNextState(new Opened());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectPickupServer(UniquePickup pickup)
        {
            Vector3 origin = ejectionTransform ? ejectionTransform.position : transform.position + Vector3.up * 2f;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup }, origin, Vector3.up * 10f);
        }

        public class Idle : EntityState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                GetComponent<PurchaseInteraction>().available = true;
            }
        }

        public class Cycling : EntityState { }

        public class Opened : EntityState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnEnter()
            {
                base.OnEnter();
                GetComponent<PurchaseInteraction>().available = false;
            }
        }
    }

    /// <summary>The hallowed cauldron: a purchase starts draining the user's items.</summary>
    public class DrainItemsAndDropMultiChoicePotentialController : NetworkBehaviour
    {
        public int maxItemsToTake = 5;
        public void OnPurchase(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!body) return;
            GetComponent<EntityStateMachine>().SetNextState(new EntityStates.HallowedCauldron.DrainingItems
                { targetBody = body, targetInventory = body.inventory, controller = this });
        }
    }
}
