// Working replacement for StageDebrief: a run tracker that scans each stage's purchasables into a
// stage record (again every few seconds), and the debrief panel shown between stages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine;

namespace StageDebrief
{
    [BepInPlugin("com.stagedebrief", "StageDebrief", "1.2.0")]
    public sealed class StageDebriefPlugin : BaseUnityPlugin
    {
        public static Tracking.RunTracker Tracker { get; private set; }
        private float nextScan;

        private void Awake()
        {
            Tracker = new Tracking.RunTracker();
            SceneDirector.onPostPopulateSceneServer += director => Tracker.BeginStage();
        }

        private void FixedUpdate()
        {
            if (Tracker.CurrentStage == null || Time.fixedTime < nextScan) return;
            nextScan = Time.fixedTime + (Tracker.FastRefresh ? 0.5f : 2f);
            Tracking.LootScanner.Scan(Tracker.CurrentStage);
        }
    }
}

namespace StageDebrief.Tracking
{
    public enum LootCategory { Chests, Shops, Other }

    public class LootEntry
    {
        public string Name;
        public LootCategory Category;
        public bool Opened;
    }

    public class StageRecord
    {
        public string SceneName;
        public readonly Dictionary<int, LootEntry> Loot = new Dictionary<int, LootEntry>();
    }

    public class RunTracker
    {
        public bool FastRefresh { get; set; } = true;
        public readonly List<StageRecord> Stages = new List<StageRecord>();
        public StageRecord CurrentStage { get; private set; }

        public void BeginStage()
        {
            CurrentStage = new StageRecord { SceneName = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : string.Empty };
            Stages.Add(CurrentStage);
            LootScanner.Scan(CurrentStage);
        }
    }

    public static class LootScanner
    {
        public static void Scan(StageRecord stage)
        {
            foreach (PurchaseInteraction purchase in Object.FindObjectsOfType<PurchaseInteraction>())
            {
                LootCategory category = purchase.GetComponent<ChestBehavior>() ? LootCategory.Chests
                    : purchase.GetComponent<ShopTerminalBehavior>() ? LootCategory.Shops : LootCategory.Other;
                Record(stage, purchase.GetInstanceID(), category, Language.GetString(purchase.displayNameToken), !purchase.available);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Record(StageRecord stage, int instanceId, LootCategory category, string displayName, bool opened) =>
            stage.Loot[instanceId] = new LootEntry { Name = displayName, Category = category, Opened = opened };
    }
}

namespace StageDebrief.UI
{
    public class DebriefPanel : MonoBehaviour
    {
        public GameObject cursorHolder;
        public bool interactive;
        public Tracking.StageRecord shownStage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInteractive(bool value) => interactive = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Tracking.StageRecord stage, int stageNumber, string title, bool stageCompleted)
        {
            shownStage = stage;
            gameObject.SetActive(true);
            SetInteractive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hide()
        {
            interactive = false;
            gameObject.SetActive(false);
        }
    }
}
