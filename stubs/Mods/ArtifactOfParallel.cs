// Working replacement for Artifact of Parallel: with the artifact on, private chests get an owner
// each after a stage populates, and only the owner sees them as theirs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
    public enum PrivateType { None, Chest, Shop }

    public static class ParallelArtifact
    {
        public static bool Enabled { get; set; }
    }

    public static class PrivatePrefabs
    {
        public static readonly Dictionary<SpawnCard, PrivateType> typeByCard = new Dictionary<SpawnCard, PrivateType>();
        public static readonly Dictionary<string, SpawnCard> cardByNameToken = new Dictionary<string, SpawnCard>();
        public static bool IsPrivate(SpawnCard card) => card && typeByCard.ContainsKey(card);

        /// <summary>The game's chests are private: their prefabs carry an owner.</summary>
        internal static void RegisterChests(DirectorCardCategorySelection dccs)
        {
            foreach (DirectorCard card in dccs.categories.SelectMany(c => c.cards))
            {
                if (!card.spawnCard || !card.spawnCard.name.StartsWith("iscChest", StringComparison.Ordinal) || typeByCard.ContainsKey(card.spawnCard)) continue;
                typeByCard[card.spawnCard] = PrivateType.Chest;
                if (!card.spawnCard.prefab.GetComponent<ParallelOwner>()) card.spawnCard.prefab.AddComponent<ParallelOwner>();
                PurchaseInteraction purchase = card.spawnCard.prefab.GetComponent<PurchaseInteraction>();
                if (purchase) cardByNameToken[purchase.displayNameToken] = card.spawnCard;
            }
        }
    }

    public class ParallelOwner : NetworkBehaviour
    {
        public bool HasOwner { get; private set; }
        public NetworkUserId OwnerId { get; private set; }
        public bool IsPrivate { get; private set; }
        private float nextUpdate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOwner(NetworkUser owner)
        {
            HasOwner = owner;
            OwnerId = owner ? owner.id : default;
            IsPrivate = HasOwner;
        }

        /// <summary>Keeps the chest with its owner while they play; shared (or ownerless) makes it public.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerUpdateState(NetworkUser currentOwner, bool shared)
        {
            if (shared || !currentOwner) { HasOwner = false; IsPrivate = false; OwnerId = default; }
            else SetOwner(currentOwner);
        }

        public bool IsVisibleToLocalPlayer()
        {
            NetworkUser local = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            return !IsPrivate || !HasOwner || local && local.id == OwnerId;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !HasOwner || Time.fixedTime < nextUpdate) return;
            nextUpdate = Time.fixedTime + 1f;
            NetworkUser owner = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.id == OwnerId);
            ServerUpdateState(owner, !ParallelArtifact.Enabled);
        }
    }

    public static class LootAssigner
    {
        /// <summary>Deals the stage's private chests out to the participating players in turn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPostPopulate(SceneDirector director)
        {
            if (!NetworkServer.active || !ParallelArtifact.Enabled) return;
            NetworkUser[] players = NetworkUser.readOnlyInstancesList.Where(u => u && u.isParticipating).ToArray();
            if (players.Length == 0) return;
            int next = 0;
            foreach (ParallelOwner owner in UnityEngine.Object.FindObjectsOfType<ParallelOwner>().Where(o => !o.HasOwner).OrderBy(o => o.GetInstanceID()))
                owner.SetOwner(players[next++ % players.Length]);
        }
    }

    [BepInPlugin("kaitorque.ArtifactOfParallel", "Artifact of Parallel", "1.0.3")]
    public sealed class ParallelPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            SceneDirector.onGenerateInteractableCardSelection += (director, dccs) => PrivatePrefabs.RegisterChests(dccs);
            SceneDirector.onPostPopulateSceneServer += LootAssigner.OnPostPopulate;
        }
    }
}
