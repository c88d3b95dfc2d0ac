/*
 * Registers placement, economy and quality-weight settings plus display strings at plugin start,
 * then hands control to GamblerRuntime for installation and teardown. Two network messages carry
 * shared state between peers: one holds a family's next cost and whether it was used this visit,
 * the other a whole roulette roll (a network id, a family, pickup values and a matching end time
 * for each). On receipt, each message passes its decoded fields straight to GamblerRuntime. A
 * marker component on each station records which renderers and colliders were on when it woke,
 * re-enables them when asked and every 0.1 s, and gives its collider list to GamblerRuntime for
 * interaction upkeep.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoRix.BazaarGambler
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.Goorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BazaarGamblerPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.pelvelia.galvorix.bazaargambler";
        public const string Name = "Vanilla++ Bazaar Gamblers";
        public const string Version = "0.1.25";

        /// <summary>
        /// These entries are static and assigned only in Awake, so they stay null until the plugin
        /// has woken; other classes read them directly rather than through the plugin instance.
        /// </summary>
        internal static ConfigEntry<float> AnchorX;
        internal static ConfigEntry<float> AnchorY;
        internal static ConfigEntry<float> AnchorZ;
        internal static ConfigEntry<float> Yaw;
        internal static ConfigEntry<float> RowYaw;
        internal static ConfigEntry<float> Spacing;
        internal static ConfigEntry<float> WallClearance;
        internal static ConfigEntry<int> StartingCost;
        internal static ConfigEntry<int> CostStep;
        internal static ConfigEntry<float> NormalWeight;
        internal static ConfigEntry<float> UncommonWeight;
        internal static ConfigEntry<float> RareWeight;
        internal static ConfigEntry<float> EpicWeight;
        internal static ConfigEntry<float> LegendaryWeight;
        internal static ConfigEntry<int> MaxQualityEntries;

        private Harmony harmony;

        private void Awake()
        {
            AnchorX = Config.Bind("Placement", "Anchor X", -138.48784f, "Boss Gambler world X, shifted toward the room centre from the previous altar row.");
            AnchorY = Config.Bind("Placement", "Anchor Y", -25.28975f, "Shared world Y before ground alignment.");
            AnchorZ = Config.Bind("Placement", "Anchor Z", -23.40712f, "Boss Gambler world Z, based on the previously saved in-game Bazaar placement.");
            Yaw = Config.Bind("Placement", "Yaw", 90f, "Chest-facing angle in degrees. This is independent from the row direction.");
            RowYaw = Config.Bind("Placement", "Row Yaw", 270f, "Direction across the open floor from the left marked position toward the Bazaar stations.");
            Spacing = Config.Bind("Placement", "Spacing", 5.25f, "Distance between Boss, Void and Hallowed chest centres.");
            WallClearance = Config.Bind("Placement", "Wall Clearance", 0f, "Moves the complete row forward from the marked rear flat strip.");
            StartingCost = Config.Bind("Economy", "Starting Cost", 3, "First successful trade cost per player and category.");
            CostStep = Config.Bind("Economy", "Cost Increase", 2, "Added after each successful trade across the run (3, 5, 7 by default).");
            // The five default weights add up to 100.
            NormalWeight = Config.Bind("Quality Weights", "Normal", 55f, "Relative chance for a displayed normal item.");
            UncommonWeight = Config.Bind("Quality Weights", "Uncommon", 22f, "Relative chance for a displayed Uncommon Quality item.");
            RareWeight = Config.Bind("Quality Weights", "Rare", 13f, "Relative chance for a displayed Rare Quality item.");
            EpicWeight = Config.Bind("Quality Weights", "Epic", 7f, "Relative chance for a displayed Epic Quality item.");
            LegendaryWeight = Config.Bind("Quality Weights", "Legendary", 3f, "Relative chance for a displayed Legendary Quality item.");
            MaxQualityEntries = Config.Bind("Quality Weights", "Maximum Quality Items Per Roll", 7, "Number of non-normal Quality items spread across random later positions in one complete roulette roll.");

            LanguageAPI.Add("VPP_GAMBLER_BOSS_NAME", "Boss Gambler");
            LanguageAPI.Add("VPP_GAMBLER_VOID_NAME", "Void Gambler");
            LanguageAPI.Add("VPP_GAMBLER_HALLOWED_NAME", "Hallowed Gambler");
            // The {0} placeholders in these strings are format slots that are filled in when the
            // text is displayed.
            LanguageAPI.Add("VPP_GAMBLER_CONTEXT", "Begin roulette ({0} eligible items)");
            LanguageAPI.Add("VPP_GAMBLER_STOP", "Stop roulette");
            LanguageAPI.Add("VPP_GAMBLER_BOSS_COST", "{0} Items");
            LanguageAPI.Add("VPP_GAMBLER_VOID_COST", "{0} Items");
            LanguageAPI.Add("VPP_GAMBLER_HALLOWED_COST", "{0} Items");

            // The Harmony instance uses the plugin Guid as its id, and it is kept in a field so
            // that OnDestroy can remove exactly the patches made under that id.
            harmony = new Harmony(Guid);
            GamblerRuntime.Install(this, harmony, Logger);
            Logger.LogInfo("Bazaar Gambler runtime installed. Existing 0.2.3 files and profiles were not modified.");
        }

        private void OnDestroy()
        {
            // Runtime teardown runs before patches are removed, and the null-conditional covers
            // the case where Awake never created the Harmony instance.
            GamblerRuntime.Uninstall();
            harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Carries one family's next cost and whether it was used this visit. The family enum travels
    /// as a plain int.
    /// </summary>
    internal sealed class GamblerCostSyncMessage : INetMessage, ISerializableObject
    {
        private int family;
        private int nextCost;
        private bool usedThisVisit;

        /// <summary>
        /// This constructor leaves every field at its default, so an empty message can be created
        /// and then filled by Deserialize.
        /// </summary>
        public GamblerCostSyncMessage()
        {
        }

        internal GamblerCostSyncMessage(GamblerFamily family, int nextCost, bool usedThisVisit)
        {
            this.family = (int)family;
            this.nextCost = nextCost;
            this.usedThisVisit = usedThisVisit;
        }

        /// <summary>
        /// Writes two ints and then a bool. Deserialize must read them back in this same order and
        /// with the same types.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(family);
            writer.Write(nextCost);
            writer.Write(usedThisVisit);
        }

        public void Deserialize(NetworkReader reader)
        {
            family = reader.ReadInt32();
            nextCost = reader.ReadInt32();
            usedThisVisit = reader.ReadBoolean();
        }

        /// <summary>
        /// Runs on the receiving peer and passes the raw int family on without converting it back
        /// to the enum.
        /// </summary>
        public void OnReceived()
        {
            GamblerRuntime.ReceiveCostSync(family, nextCost, usedThisVisit);
        }
    }

    /// <summary>
    /// Carries a complete roll as parallel arrays, so entry i of pickups matches entry i of
    /// endTimes.
    /// </summary>
    internal sealed class GamblerRollSyncMessage : INetMessage, ISerializableObject
    {
        private uint netId;
        private int family;
        private int[] pickups;
        private float[] endTimes;

        public GamblerRollSyncMessage()
        {
        }

        internal GamblerRollSyncMessage(uint netId, GamblerFamily family, int[] pickups, float[] endTimes)
        {
            this.netId = netId;
            this.family = (int)family;
            this.pickups = pickups;
            this.endTimes = endTimes;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(netId);
            writer.Write(family);
            // A null pickups array is written as zero entries. When pickups is not null, endTimes
            // must have at least as many entries, or the loop indexes past its end.
            int count = pickups == null ? 0 : pickups.Length;
            writer.Write(count);
            for (int index = 0; index < count; index++)
            {
                writer.Write(pickups[index]);
                writer.Write(endTimes[index]);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            netId = reader.ReadUInt32();
            family = reader.ReadInt32();
            // A negative count becomes 0. The count is then capped by the bytes left in the
            // reader, at 8 bytes per entry: for example, a claimed count of 1000 with 40 bytes
            // remaining reads only 5 entries.
            int count = System.Math.Max(0, reader.ReadInt32());
            long available = System.Math.Max(0L, (reader.Length - reader.Position) / (sizeof(int) + sizeof(float)));
            count = (int)System.Math.Min(count, available);
            pickups = new int[count];
            endTimes = new float[count];
            for (int index = 0; index < count; index++)
            {
                pickups[index] = reader.ReadInt32();
                endTimes[index] = reader.ReadSingle();
            }
        }

        public void OnReceived()
        {
            GamblerRuntime.ReceiveRollSync(netId, family, pickups, endTimes);
        }
    }

    /// <summary>
    /// Placed on each station. The snapshot taken in Awake decides which parts count as meant to be
    /// visible or interactive.
    /// </summary>
    internal sealed class GamblerMarker : MonoBehaviour
    {
        [SerializeField]
        internal GamblerFamily Family;

        internal string OwnerKey;

        private readonly List<Renderer> initiallyVisibleRenderers = new List<Renderer>();
        private readonly List<Collider> initiallyEnabledColliders = new List<Collider>();
        private float nextVisualRepair;

        private void Awake()
        {
            initiallyVisibleRenderers.Clear();
            // Inactive children are searched too, but only renderers and colliders that are
            // enabled and activeSelf at that moment are kept. Anything hidden at wake-up is never
            // restored later.
            initiallyVisibleRenderers.AddRange(GetComponentsInChildren<Renderer>(true).Where(renderer => renderer && renderer.enabled && renderer.gameObject.activeSelf));
            initiallyEnabledColliders.Clear();
            initiallyEnabledColliders.AddRange(GetComponentsInChildren<Collider>(true).Where(collider => collider && collider.enabled && collider.gameObject.activeSelf));
        }

        /// <summary>
        /// Unlike LateUpdate, this method also turns the recorded colliders back on, along with
        /// every ancestor below the marker.
        /// </summary>
        internal void RestorePresentation()
        {
            foreach (Renderer renderer in initiallyVisibleRenderers)
            {
                if (renderer)
                {
                    ActivateHierarchy(renderer.transform);
                    renderer.enabled = true;
                }
            }
            foreach (Collider collider in initiallyEnabledColliders)
            {
                if (collider)
                {
                    ActivateHierarchy(collider.transform);
                    collider.enabled = true;
                }
            }
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the 0.1 s repair interval running even when the game's time
            // scale is changed or zero.
            if (Time.unscaledTime < nextVisualRepair)
            {
                return;
            }
            nextVisualRepair = Time.unscaledTime + 0.1f;
            foreach (Renderer renderer in initiallyVisibleRenderers)
            {
                // A renderer is repaired if it is disabled or any ancestor is inactive, so a
                // hidden parent is also caught.
                if (renderer && (!renderer.enabled || !renderer.gameObject.activeInHierarchy))
                {
                    ActivateHierarchy(renderer.transform);
                    renderer.enabled = true;
                }
            }
            // Colliders are not forced on here. The recorded list is handed to GamblerRuntime,
            // which decides how they are kept.
            GamblerRuntime.MaintainSharedInteraction(this, initiallyEnabledColliders);
        }

        private void ActivateHierarchy(Transform child)
        {
            // The walk climbs from the child up to, but not including, the marker's own transform,
            // so the marker object itself is never activated here. The children come from
            // GetComponentsInChildren, so the walk always reaches this transform.
            for (Transform current = child; current && current != transform; current = current.parent)
            {
                current.gameObject.SetActive(true);
            }
        }
    }
}
