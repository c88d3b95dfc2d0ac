// Stand-in for the game's entity state machines and the states the project hooks: the hallowed
// cauldron's draining and hex granting, and a few item states.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string initialStateTypeName;
        public EntityStates.EntityState state { get; private set; }
        private EntityStates.EntityState nextState;

        public void SetNextState(EntityStates.EntityState newNextState) => nextState = newNextState;
        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void Start()
        {
            // Unlike the game, where a machine builds its first state from a serialized state type
            // through the state catalog, this stub looks the type name up in its own assembly,
            // builds it with its parameterless constructor and throws if the name is not found
            // there.
            if (state == null && !string.IsNullOrEmpty(initialStateTypeName))
                SetState((EntityStates.EntityState)Activator.CreateInstance(typeof(EntityStateMachine).Assembly.GetType(initialStateTypeName, true)));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }

    public class BaseState : EntityState { }
    public class Idle : BaseState { }
}

namespace EntityStates.HallowedCauldron
{
    /// <summary>Takes one item a quarter second at a time, then drops a choice of hallowed items.</summary>
    public class DrainingItems : BaseState
    {
        public Inventory targetInventory;
        public CharacterBody targetBody;
        public DrainItemsAndDropMultiChoicePotentialController controller;
        public int itemsTaken;
        private float timer;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active || (timer -= Time.fixedDeltaTime) > 1e-4f) return;
            timer = 0.25f;
            if (CheckIfDoneDraining())
            {
                if (itemsTaken > 0) CreatePotentialServer();
                outer.SetNextState(new Idle());
                return;
            }
            TakeItemServer();
        }

        private ItemDef NextHex() => ItemCatalog.allItemDefs.FirstOrDefault(d => d.tier == ItemTier.Hex && targetInventory.GetItemCountPermanent(d.itemIndex) > 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeItemServer()
        {
            ItemDef hex = targetInventory ? NextHex() : null;
            if (!hex) return;
            targetInventory.RemoveItemPermanent(hex.itemIndex, 1);
            itemsTaken++;
            PurchaseInteraction.CreateItemTakenOrb(targetBody.corePosition, controller.gameObject, hex.itemIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckIfDoneDraining() => itemsTaken >= controller.maxItemsToTake || !targetInventory || !NextHex();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreatePotentialServer()
        {
            var rng = new Xoroshiro128Plus((ulong)itemsTaken + (Run.instance ? Run.instance.seed : 0UL));
            ItemDef[] hallowed = GameWorld.hallowedItems.ToArray();
            var options = Enumerable.Range(0, Math.Min(3, hallowed.Length))
                .Select(_ => new PickupPickerController.Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(hallowed[rng.RangeInt(0, hallowed.Length)].itemIndex)), available = true })
                .ToArray();
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickerOptions = options, pickup = options.FirstOrDefault().pickup },
                controller.transform.position + Vector3.up * 2f, Vector3.up * 10f);
        }
    }

    /// <summary>A hallowed shrine's curse: drops hexes for the player to carry.</summary>
    public class GrantHexes : BaseState
    {
        public int hexCount = 1;
        private static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(13);

        public override void OnEnter()
        {
            base.OnEnter();
            for (int i = 0; i < hexCount; i++) SpawnHex();
            outer.SetNextState(new Idle());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnHex()
        {
            ItemDef[] hexes = GameWorld.hexItems.ToArray();
            if (hexes.Length == 0) return;
            ItemDef hex = hexes[rng.RangeInt(0, hexes.Length)];
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(hex.itemIndex)) },
                transform.position + Vector3.up * 2f, Vector3.up * 10f);
        }
    }
}

namespace EntityStates.DreamDemon
{
    /// <summary>The nightmare demon's end: its object is removed after the state.</summary>
    public class Death : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

namespace EntityStates.SprintDamage
{
    public class BaseSprintDamageState : BaseState
    {
        public CharacterBody attachedBody { get; set; }
    }

    public class Active : BaseSprintDamageState
    {
        public int impacts;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireAttackAuthority() => impacts++;
    }
}

namespace EntityStates.MushShot
{
    public class MushShotFall : BaseState
    {
        public CharacterBody body;
        public int stomps;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoStompExplosionAuthority() => stomps++;
    }
}
