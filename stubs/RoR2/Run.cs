// Stand-in for the game's run, scenes and director: a run with a seed and stage count, scene
// definitions, and the director that fills a stage with interactables from weighted cards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the run, scene catalog and director: the run seeds its generators and counts fixed
    /// time, and the scene director spends credit on weighted interactable cards, spawning each
    /// through the director core until credit or cards run out or ten failures occur.
    /// </summary>
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public ulong seed;
        public Xoroshiro128Plus treasureRng;
        public Xoroshiro128Plus stageRng;
        public int stageClearCount;
        public float fixedTime;

        public struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);
            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
        }

        private void Awake()
        {
            instance = this;
            treasureRng = new Xoroshiro128Plus(seed);
            stageRng = new Xoroshiro128Plus(seed ^ 0x5DEECE66DUL);
        }

        /// <summary>The seed can be set after Awake and before the first frame.</summary>
        public void SetSeed(ulong runSeed)
        {
            seed = runSeed;
            treasureRng = new Xoroshiro128Plus(seed);
            stageRng = new Xoroshiro128Plus(seed ^ 0x5DEECE66DUL);
        }

        private void Start() => onRunStartGlobal?.Invoke(this);
        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public class DifficultyDef
    {
        public DifficultyDef(float scalingValue, string nameToken) { this.scalingValue = scalingValue; this.nameToken = nameToken; }
        public float scalingValue;
        public string nameToken;
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName;
        public string cachedName;
        public bool isBazaar => baseSceneName.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; internal set; }
        public static SceneDef FindSceneDef(string sceneName) => sceneDefs.FirstOrDefault(s => s.cachedName == sceneName);
    }

    public class UnlockableDef : ScriptableObject { }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        public bool sendOverNetwork = true;

        public virtual GameObject DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            GameObject spawned = Instantiate(prefab, position, rotation);
            if (sendOverNetwork) NetworkServer.Spawn(spawned);
            return spawned;
        }
    }

    public class InteractableSpawnCard : SpawnCard { }

    public class DirectorPlacementRule
    {
        public Vector3 position;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng;
        }
    }

    public class DirectorCard
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;
        public string requiredUnlockable = string.Empty;
        public string forbiddenUnlockable = string.Empty;
        public UnlockableDef requiredUnlockableDef;
        public UnlockableDef forbiddenUnlockableDef;
        public bool isExclusivelyElite;
        public ScriptableObject eliteDef;
        /// <summary>
        /// Only stage completions are checked here and the required and forbidden unlockables are
        /// ignored, whereas the game also rules a card out by them.
        /// </summary>
        public bool IsAvailable() => spawnCard && Run.instance && Run.instance.stageClearCount >= minimumStageCompletions;
        /// <summary>A stage's own copy, as the engine copies serialized classes on Instantiate.</summary>
        internal DirectorCard Copy() => (DirectorCard)MemberwiseClone();
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }
        public Category[] categories = new Category[0];

        public void AddCard(int categoryIndex, DirectorCard card)
        {
            categories[categoryIndex].cards = categories[categoryIndex].cards.Concat(new[] { card }).ToArray();
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void Awake() => instance = this;

        /// <summary>Spawns the request's card at its placement (or a free spot on the stage).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            SpawnCard card = directorSpawnRequest?.spawnCard;
            if (!card || !card.prefab) return null;
            // The game places objects by the rule's mode on the stage's node graph, while this
            // stub takes the rule's position or a random point within 60 units on each ground axis
            // at height zero.
            Vector3 position = directorSpawnRequest.placementRule?.position
                ?? new Vector3(directorSpawnRequest.rng.RangeFloat(-60f, 60f), 0f, directorSpawnRequest.rng.RangeFloat(-60f, 60f));
            return card.DoSpawn(position, Quaternion.identity, directorSpawnRequest);
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;
        /// <summary>Raised with a stage's copy of its interactable categories before any spawns.</summary>
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        public int interactableCredit = 200;
        public DirectorCardCategorySelection interactableCategories;
        public Xoroshiro128Plus rng;

        /// <summary>Spends the stage's credit on weighted interactable cards.</summary>
        internal void PopulateScene()
        {
            // Only interactables are placed here, whereas the game's scene population also spawns
            // the teleporter and starting monsters.
            if (!NetworkServer.active) return;
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 1UL);
            onPrePopulateSceneServer?.Invoke(this);
            DirectorCardCategorySelection selection = interactableCategories ? Instantiate(interactableCategories) : null;
            if (selection)
            {
                selection.categories = selection.categories.Select(c => new DirectorCardCategorySelection.Category
                    { name = c.name, selectionWeight = c.selectionWeight, cards = c.cards.Select(card => card.Copy()).ToArray() }).ToArray();
                onGenerateInteractableCardSelection?.Invoke(this, selection);
                var cards = selection.categories.SelectMany(c => c.cards).Where(c => c.IsAvailable() && c.selectionWeight > 0).ToList();
                int credit = interactableCredit;
                for (int failures = 0; credit > 0 && cards.Count > 0 && failures < 10;)
                {
                    DirectorCard card = Pick(cards);
                    if (card.spawnCard.directorCreditCost > credit) { failures++; continue; }
                    GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard, null, rng));
                    if (!spawned) { failures++; continue; }
                    credit -= card.spawnCard.directorCreditCost;
                    onSpawnInteractableServer?.Invoke(this, spawned, card);
                }
            }
            onPostPopulateSceneServer?.Invoke(this);
        }

        private DirectorCard Pick(List<DirectorCard> cards)
        {
            float roll = rng.nextNormalizedFloat * cards.Sum(c => c.selectionWeight);
            foreach (DirectorCard card in cards)
            {
                if (roll < card.selectionWeight) return card;
                roll -= card.selectionWeight;
            }
            return cards[cards.Count - 1];
        }
    }
}
