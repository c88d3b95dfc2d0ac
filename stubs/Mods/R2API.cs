// Working replacement for R2API (language, content, prefab, stats and networking modules):
// what the project calls, doing the work through the game stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api", "R2API", "5.1.0")]
    public sealed class R2APIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.bepis.r2api");
            harmony.Patch(AccessTools.Method(typeof(Language), nameof(Language.GetLocalizedStringByToken)),
                prefix: new HarmonyMethod(typeof(LanguageAPI), nameof(LanguageAPI.LocalizedStringPrefix)));
            ContentManager.collectContentPackProviders += add => add(new ContentAddition.Provider());
        }
    }

    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.4.0")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class RecalculateStatsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.bepis.r2api.recalculatestats").Patch(
            AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
            postfix: new HarmonyMethod(typeof(RecalculateStatsAPI), nameof(RecalculateStatsAPI.ApplyStatHooks)));
    }

    public static class LanguageAPI
    {
        private static readonly Dictionary<string, string> added = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<LanguageOverlay> overlays = new List<LanguageOverlay>();

        public class LanguageOverlay
        {
            internal readonly Dictionary<string, string> strings;
            internal LanguageOverlay(Dictionary<string, string> strings) { this.strings = strings; }
            public void Remove() => overlays.Remove(this);
        }

        public static void Add(string key, string value) => added[key] = value;

        /// <summary>Text that wins over added text until removed; "generic" applies to every language.</summary>
        public static LanguageOverlay AddOverlay(Dictionary<string, Dictionary<string, string>> tokenDictionary)
        {
            var strings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var language in tokenDictionary.Where(l => l.Key == "generic" || l.Key == Language.currentLanguageName))
                foreach (var pair in language.Value) strings[pair.Key] = pair.Value;
            var overlay = new LanguageOverlay(strings);
            overlays.Add(overlay);
            return overlay;
        }

        internal static bool LocalizedStringPrefix(string token, ref string __result)
        {
            if (token == null) return true;
            for (int i = overlays.Count - 1; i >= 0; i--)
                if (overlays[i].strings.TryGetValue(token, out __result)) return false;
            return !added.TryGetValue(token, out __result);
        }
    }

    public static class ContentAddition
    {
        private static readonly List<ItemDef> items = new List<ItemDef>();
        private static readonly List<BuffDef> buffs = new List<BuffDef>();
        public static bool AddItemDef(ItemDef itemDef) { if (!itemDef || items.Contains(itemDef)) return false; items.Add(itemDef); return true; }
        public static bool AddBuffDef(BuffDef buffDef) { if (!buffDef || buffs.Contains(buffDef)) return false; buffs.Add(buffDef); return true; }

        internal sealed class Provider : IContentPackProvider
        {
            public string identifier => "R2API";
            public IEnumerator LoadStaticContentAsync(ContentPack contentPack)
            {
                contentPack.itemDefs.AddRange(items);
                contentPack.buffDefs.AddRange(buffs);
                yield break;
            }
        }
    }

    public static class PrefabAPI
    {
        private static GameObject holder;

        /// <summary>A copy kept as a prefab (under an inactive holder), optionally network-registered.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) { holder = new GameObject("R2API Prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            GameObject clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork && clone.GetComponent<NetworkIdentity>()) ClientScene.RegisterPrefab(clone);
            return clone;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float damageMultAdd, critAdd, attackSpeedMultAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void ApplyStatHooks(CharacterBody __instance)
        {
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler handler in GetStatCoefficients?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(__instance, args); }
                catch (Exception e) { Debug.LogError(e); }
            }
            // Here the finished stats are scaled after RecalculateStats has run. R2API instead
            // folds these values into the game's own stat formula during the calculation, and its
            // hook arguments have many more fields than these five. Example: damage 12 with
            // damageMultAdd 0.5 gives 12 × 1.5 = 18.
            __instance.SetStats(__instance.damage * (1f + args.damageMultAdd), __instance.crit + args.critAdd,
                __instance.attackSpeed * (1f + args.attackSpeedMultAdd),
                __instance.moveSpeed * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd));
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            Compatibility = compatibility; VersionStrictness = versionStrictness;
        }
        public CompatibilityLevel Compatibility { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}

namespace R2API.Networking
{
    /// <summary>Messages go out as bytes (a type code, then the message's own fields) and are read
    /// back on the receiving side into a new message, which then handles itself.</summary>
    public static class NetworkingAPI
    {
        private static readonly Dictionary<int, Type> messageTypes = new Dictionary<int, Type>();
        /// <summary>Every delivery, by connection, as the receiving client saw it.</summary>
        public static readonly List<(NetworkConnection connection, INetMessage message)> delivered = new List<(NetworkConnection, INetMessage)>();

        private static int Code(Type type) => type.FullName.Aggregate(17, (h, c) => h * 31 + c);

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            int code = Code(typeof(TMessage));
            if (messageTypes.ContainsKey(code)) return false;
            messageTypes[code] = typeof(TMessage);
            return true;
        }

        internal static void Send(INetMessage message, NetworkConnection target)
        {
            if (!messageTypes.ContainsKey(Code(message.GetType()))) throw new ArgumentException("Message type is not registered: " + message.GetType());
            var writer = new NetworkWriter();
            writer.Write(Code(message.GetType()));
            message.Serialize(writer);
            // The bytes never cross a network. Receive runs at once in this process for the target
            // connection, so OnReceived happens inside Send; R2API would send them to the remote
            // client instead.
            Receive(target, writer.ToArray());
        }

        /// <summary>The client side of a connection getting the bytes.</summary>
        public static void Receive(NetworkConnection connection, byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            if (!messageTypes.TryGetValue(reader.ReadInt32(), out Type type)) return;
            var message = (INetMessage)Activator.CreateInstance(type);
            message.Deserialize(reader);
            delivered.Add((connection, message));
            message.OnReceived();
        }
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkConnection target) => NetworkingAPI.Send(message, target);
    }
}
