// Stand-in for the game's content: its items, buffs, prefabs, spawn cards, scenes, language and
// addressable keys, the content-pack loading that mods join, and the catalog start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Builds the session's content and world in code. GameWorld.LoadGame creates the game's items,
    /// buffs and prefabs and registers the stage builders. It then appends the items and buffs of
    /// the packs from ContentManager.LoadModdedPacks after the game's own, and only then fills the
    /// item, buff, pickup, cost-type and scene catalogs, sets up void corruption and raises the
    /// application's load event. Providers must therefore be added on collectContentPackProviders
    /// before LoadGame, and Prefab needs LoadGame's inactive holder to exist. StartRun turns the
    /// server on, gives each network user a master and loads the first stage. LoadStage loads the
    /// scene, lets the director populate it on the server and spawns a body for each user who has a
    /// master.
    /// </summary>
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef Hoof, Syringe, Crowbar, Feather, Bandolier, Behemoth, Clover, Knurl, Pearl,
                ScrapWhite, ScrapGreen, ScrapRed, ScrapYellow, BleedOnHit, Missile, ExtraLife;
        }
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef BleedOnHitVoid, MissileVoid, ExtraLifeVoid, CloverVoid;
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static BuffDef MalignantAttractionActive, LowHealthOrbSpawnerReady;
        }
    }
}

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        public string identifier;
        public readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public readonly List<BuffDef> buffDefs = new List<BuffDef>();
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        /// <summary>
        /// The game's provider interface also has GenerateContentPackAsync and FinalizeAsync and
        /// passes argument objects to each stage. This stub has only the load stage and hands it
        /// the ContentPack to fill directly.
        /// </summary>
        IEnumerator LoadStaticContentAsync(ContentPack contentPack);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>Runs each provider's load to its end, waiting on whatever it yields.</summary>
        internal static List<ContentPack> LoadModdedPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
            {
                var pack = new ContentPack { identifier = provider.identifier };
                var stack = new Stack<IEnumerator>();
                stack.Push(provider.LoadStaticContentAsync(pack));
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                }
                packs.Add(pack);
            }
            return packs;
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        private static int nextConnectionId;
        /// <summary>A client's connection as the server sees it (the host's own is the first).</summary>
        public static NetworkConnection AcceptConnection() => new NetworkConnection(nextConnectionId++);
    }
}

namespace RoR2
{
    /// <summary>The game's part of a session as this stand-in plays it: content and catalogs at
    /// load, a server run with players, and stages that load and populate.</summary>
    public static class GameWorld
    {
        public const string FirstStage = "stage1", Bazaar = "bazaar";
        private static readonly List<ItemDef> items = new List<ItemDef>();
        private static readonly List<BuffDef> buffs = new List<BuffDef>();
        private static GameObject prefabHolder;
        private static ulong nextUserId = 76561198000000000UL;
        public static GameObject playerMasterPrefab, playerBodyPrefab, monsterBodyPrefab, shopkeeperBodyPrefab, casinoChestPrefab;
        /// <summary>The missile that Exhaust-style items fire; its ghost is what the player sees.</summary>
        public static GameObject rocketProjectilePrefab;
        public static InteractableSpawnCard chest1Card, chest2Card;
        public static DirectorCardCategorySelection stageInteractables;
        public static readonly List<ItemDef> hallowedItems = new List<ItemDef>(), hexItems = new List<ItemDef>();
        /// <summary>The game's own items (mods' items come after them in the catalog).</summary>
        public static IReadOnlyList<ItemDef> allGameItems => items;

        public static void LoadGame()
        {
            prefabHolder = new GameObject("Prefabs");
            prefabHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabHolder);
            CreateGameContent();
            foreach (ContentPack pack in ContentManager.LoadModdedPacks())
            {
                items.AddRange(pack.itemDefs);
                buffs.AddRange(pack.buffDefs);
            }
            ItemCatalog.SetItemDefs(items);
            BuffCatalog.SetBuffDefs(buffs);
            PickupCatalog.Init();
            CostTypeCatalog.Init(new Dictionary<CostTypeIndex, CostTypeDef>
            {
                { CostTypeIndex.Money, new CostTypeDef { name = "Money", costStringFormatToken = "COST_MONEY_FORMAT",
                    isAffordable = (def, context) => Master(context.activator) is CharacterMaster m && m.money >= context.cost,
                    payCost = (context, results) => { if (context.activatorMaster) context.activatorMaster.money -= (uint)context.cost; } } },
                { CostTypeIndex.Hex, new CostTypeDef { name = "Hex", costStringFormatToken = "COST_HEX_FORMAT",
                    isAffordable = (def, context) => Master(context.activator) is CharacterMaster m && m.inventory &&
                        hexItems.Sum(h => m.inventory.GetItemCountPermanent(h.itemIndex)) >= context.cost } },
            });
            SceneCatalog.sceneDefs.Clear();
            foreach (string scene in new[] { FirstStage, Bazaar })
            {
                var def = ScriptableObject.CreateInstance<SceneDef>();
                def.name = def.cachedName = def.baseSceneName = scene;
                SceneCatalog.sceneDefs.Add(def);
            }
            Items.ContagiousItemManager.Init(new[]
            {
                (RoR2Content.Items.BleedOnHit, DLC1Content.Items.BleedOnHitVoid), (RoR2Content.Items.Missile, DLC1Content.Items.MissileVoid),
                (RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid),
            }.Select(p => new Items.ContagiousItemManager.TransformationInfo { originalItem = p.Item1.itemIndex, transformedItem = p.Item2.itemIndex }));
            var systems = new GameObject("GameSystems", typeof(Console), typeof(EventSystem), typeof(Projectile.ProjectileManager), typeof(GameLoop));
            UnityEngine.Object.DontDestroyOnLoad(systems);
            Console.instance.RegisterCommands();
            RoR2Application.RaiseOnLoad();
        }

        private static CharacterMaster Master(Interactor activator) =>
            activator && activator.GetComponent<CharacterBody>() is CharacterBody body ? body.master : null;

        private sealed class GameLoop : MonoBehaviour
        {
            private void FixedUpdate() => Items.ContagiousItemManager.ProcessPendingChanges();
        }

        private static ItemDef Item(string name, ItemTier tier, string displayName, string description, params ItemTag[] tags)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            item.tier = tier;
            item.tags = tags;
            item.canRemove = tier < ItemTier.VoidTier1; // void, hallowed and hex items start unremovable
            string token = "ITEM_" + name.ToUpperInvariant();
            item.nameToken = token + "_NAME";
            item.pickupToken = token + "_PICKUP";
            item.descriptionToken = token + "_DESC";
            Language.currentLanguage.SetStringByToken(item.nameToken, displayName);
            Language.currentLanguage.SetStringByToken(item.pickupToken, description);
            Language.currentLanguage.SetStringByToken(item.descriptionToken, description);
            items.Add(item);
            return item;
        }

        private static BuffDef Buff(string name, bool canStack)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.canStack = canStack;
            buffs.Add(buff);
            return buff;
        }

        /// <summary>A prefab is kept under an inactive holder, so nothing in it wakes until copied.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name, typeof(NetworkIdentity));
            prefab.transform.SetParent(prefabHolder.transform, false);
            foreach (Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        private static void CreateGameContent()
        {
            var L = Language.currentLanguage;
            RoR2Content.Items.Hoof = Item("Hoof", ItemTier.Tier1, "Goat Hoof", "Move faster.");
            RoR2Content.Items.Syringe = Item("Syringe", ItemTier.Tier1, "Syringe", "Attack faster.");
            RoR2Content.Items.Crowbar = Item("Crowbar", ItemTier.Tier1, "Crowbar", "Hit healthy enemies harder.");
            RoR2Content.Items.BleedOnHit = Item("BleedOnHit", ItemTier.Tier1, "Dagger", "Hits may bleed.");
            RoR2Content.Items.Feather = Item("Feather", ItemTier.Tier2, "Feather", "Jump again.");
            RoR2Content.Items.Bandolier = Item("Bandolier", ItemTier.Tier2, "Bandolier", "Enemies may drop ammo.");
            RoR2Content.Items.Missile = Item("Missile", ItemTier.Tier2, "Missile Launcher", "Hits may fire a missile.");
            RoR2Content.Items.Behemoth = Item("Behemoth", ItemTier.Tier3, "Behemoth", "Hits explode.");
            RoR2Content.Items.Clover = Item("Clover", ItemTier.Tier3, "Clover", "Rolls twice.");
            RoR2Content.Items.ExtraLife = Item("ExtraLife", ItemTier.Tier3, "Extra Life", "Revive once.");
            RoR2Content.Items.Knurl = Item("Knurl", ItemTier.Boss, "Knurl", "More health.");
            RoR2Content.Items.Pearl = Item("Pearl", ItemTier.Boss, "Pearl", "More health.");
            RoR2Content.Items.ScrapWhite = Item("ScrapWhite", ItemTier.Tier1, "Item Scrap, White", "Printers prefer it.", ItemTag.Scrap);
            RoR2Content.Items.ScrapGreen = Item("ScrapGreen", ItemTier.Tier2, "Item Scrap, Green", "Printers prefer it.", ItemTag.Scrap);
            RoR2Content.Items.ScrapRed = Item("ScrapRed", ItemTier.Tier3, "Item Scrap, Red", "Printers prefer it.", ItemTag.Scrap);
            RoR2Content.Items.ScrapYellow = Item("ScrapYellow", ItemTier.Boss, "Item Scrap, Yellow", "Printers prefer it.", ItemTag.Scrap);
            DLC1Content.Items.BleedOnHitVoid = Item("BleedOnHitVoid", ItemTier.VoidTier1, "Void Dagger", "Hits may collapse. Corrupts all Daggers.");
            DLC1Content.Items.MissileVoid = Item("MissileVoid", ItemTier.VoidTier2, "Void Launcher", "Shields fire. Corrupts all Missile Launchers.");
            DLC1Content.Items.ExtraLifeVoid = Item("ExtraLifeVoid", ItemTier.VoidTier3, "Void Life", "Revive as void. Corrupts all Extra Lives.");
            DLC1Content.Items.CloverVoid = Item("CloverVoid", ItemTier.VoidTier3, "Benthic Bloom", "Upgrades items each stage.");
            RoR2Content.Buffs.HiddenInvincibility = Buff("HiddenInvincibility", false);
            DLC4Content.Buffs.MalignantAttractionActive = Buff("MalignantAttractionActive", false);
            DLC4Content.Buffs.LowHealthOrbSpawnerReady = Buff("LowHealthOrbSpawnerReady", false);

            foreach (var (name, displayName, text) in new[]
            {
                ("BlightZone", "Corpse Lily", "Leave a blighting zone."), ("LowHealthOrbSpawner", "Dream Crucible", "Restore when low."),
                ("RechargeableJump", "Earthbound Vessel", "Jump again after landing."), ("CausticPheromones", "Infernal Mark", "Mark enemies with Malignant Attraction."),
                ("DreamDemon", "Nightmare Demon", "Summon a demon that bursts."), ("SprintDamage", "Ritual Helmet", "Sprinting strikes."),
                ("SanguineChalice", "Sanguine Chalice", "Bleeding feeds you."), ("GhostBlades", "Stained Scimitar", "Ghost blades circle you."),
                ("GoldenGoose", "Totem of Avarice", "Midas Touch turns hits to gold."), ("VengefulSpirit", "Vengeful Spirit", "A spirit haunts you."),
                ("VileCenser", "Vile Censer", "Hits spread plague."), ("MushShot", "Mycelium Cap", "Stomp on landing."), ("WispOnKill", "Whispering Fragment", "Kills summon wisps."),
            })
                Register(hallowedItems, Item(name, ItemTier.Cursed, displayName, text));
            foreach (var (name, displayName) in new[]
            {
                ("HexCurse", "Hex: Curse"), ("RoamingItemDisable", "Hex: Roaming Disable"), ("SlipperyGround", "Hex: Slippery Ground"),
                ("IncreasedDifficulty", "Hex: Increased Difficulty"), ("RandomDebuffOnInteract", "Hex: Random Debuff"), ("Blindness", "Hex: Blindness"),
                ("WeakAssHamstring", "Hex: Hamstring"), ("OutOfTPRadius", "Hex: Out of Radius"), ("HexMountain", "Hex: Mountain"), ("LowerHealing", "Hex: Lower Healing"),
                ("HexHaunting", "Hex: Haunting"), ("Mimicry", "Hex: Mimicry"), ("BarrierEnemiesOnKill", "Hex: Barrier on Kill"), ("ShareItemsWithEnemies", "Hex: Share Items"),
            })
                Register(hexItems, Item(name, ItemTier.Hex, displayName, "A curse from a hallowed shrine."));

            L.SetStringByToken("TOOLTIP_ITEM_DISABLED", "<style=cDeath>Disabled</style>\n{0}");
            L.SetStringByToken("COST_MONEY_FORMAT", "${0}");
            L.SetStringByToken("COST_HEX_FORMAT", "{0} Hex");

            playerBodyPrefab = Body("CommandoBody", "COMMANDO_BODY_NAME");
            monsterBodyPrefab = Body("LemurianBody", "LEMURIAN_BODY_NAME");
            shopkeeperBodyPrefab = Body("ShopkeeperBody", "SHOPKEEPER_BODY_NAME");
            shopkeeperBodyPrefab.GetComponent<CharacterBody>().baseMaxHealth = 2000f;
            playerMasterPrefab = Prefab("PlayerMaster", typeof(Inventory), typeof(CharacterMaster), typeof(PlayerCharacterMasterController), typeof(PingerController));
            playerMasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = playerBodyPrefab;

            chest1Card = Card("iscChest1", Chest("Chest1", 25), 15);
            chest2Card = Card("iscChest2", Chest("Chest2", 50), 30);
            stageInteractables = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            stageInteractables.name = "dccsStageInteractables";
            stageInteractables.categories = new[] { new DirectorCardCategorySelection.Category { name = "Chests", selectionWeight = 1f, cards = new[]
            {
                new DirectorCard { spawnCard = chest1Card, selectionWeight = 24 }, new DirectorCard { spawnCard = chest2Card, selectionWeight = 4 },
            } } };

            casinoChestPrefab = Prefab("CasinoChest", typeof(PurchaseInteraction), typeof(EntityStateMachine), typeof(RouletteChestController));
            var casino = casinoChestPrefab.GetComponent<RouletteChestController>();
            casino.dropTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            var display = new GameObject("PickupDisplay", typeof(PickupDisplay));
            display.transform.SetParent(casinoChestPrefab.transform, false);
            casino.pickupDisplay = display.GetComponent<PickupDisplay>();
            Model(casinoChestPrefab, "mdlCasinoChest");
            casinoChestPrefab.GetComponent<EntityStateMachine>().initialStateTypeName = typeof(RouletteChestController.Idle).FullName;
            Purchasable(casinoChestPrefab, "CASINOCHEST_NAME", "CASINOCHEST_CONTEXT", CostTypeIndex.Money, 30);
            var purchase = casinoChestPrefab.GetComponent<PurchaseInteraction>();
            purchase.onDetailedPurchaseServer.AddPersistentListener(casino, "HandleInteractionServer");
            purchase.onPurchase.AddPersistentListener(casino, "HandleInteractionServer");
            L.SetStringByToken("CASINOCHEST_NAME", "Adaptive Chest");
            L.SetStringByToken("CASINOCHEST_CONTEXT", "Open adaptive chest");
            Addressables.RegisterAsset("RoR2/Base/CasinoChest/CasinoChest.prefab", casinoChestPrefab);
            rocketProjectilePrefab = Prefab("RocketProjectile", typeof(Projectile.ProjectileController));
            rocketProjectilePrefab.GetComponent<Projectile.ProjectileController>().ghostPrefab = Prefab("RocketGhost");

            UnityEngine.SceneManagement.SceneManager.RegisterScene(FirstStage, scene => BuildStage(false));
            UnityEngine.SceneManagement.SceneManager.RegisterScene(Bazaar, scene => BuildStage(true));
        }

        private static void Register(List<ItemDef> list, ItemDef item)
        {
            list.Add(item);
            Addressables.RegisterAsset("RoR2/DLC4/" + item.name + "/" + item.name + ".asset", item);
        }

        private static GameObject Body(string name, string token)
        {
            GameObject body = Prefab(name, typeof(CharacterBody), typeof(CharacterMotor), typeof(HealthComponent), typeof(TeamComponent),
                typeof(SkillLocator), typeof(GenericSkill), typeof(GenericSkill), typeof(GenericSkill), typeof(GenericSkill), typeof(Interactor));
            body.GetComponent<CharacterBody>().baseNameToken = token;
            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            SkillLocator locator = body.GetComponent<SkillLocator>();
            (locator.primary, locator.secondary, locator.utility, locator.special) = (skills[0], skills[1], skills[2], skills[3]);
            var hurtBox = new GameObject("HurtBox", typeof(SphereCollider), typeof(HurtBox)) { layer = LayerIndex.entityPrecise.intVal };
            hurtBox.transform.SetParent(body.transform, false);
            hurtBox.transform.localPosition = Vector3.up;
            hurtBox.GetComponent<HurtBox>().healthComponent = body.GetComponent<HealthComponent>();
            Model(body, "mdl" + name);
            return body;
        }

        private static void Model(GameObject owner, string name)
        {
            var model = new GameObject(name, typeof(MeshRenderer), typeof(BoxCollider));
            model.transform.SetParent(owner.transform, false);
            model.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material("mat" + name, "_Color", "_EmColor"), new Material("mat" + name + "Trim", "_Color") };
        }

        private static void Purchasable(GameObject owner, string nameToken, string contextToken, CostTypeIndex costType, int cost)
        {
            var purchase = owner.GetComponent<PurchaseInteraction>() ?? owner.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = nameToken;
            purchase.contextToken = contextToken;
            purchase.costType = costType;
            purchase.cost = cost;
        }

        private static GameObject Chest(string name, int cost)
        {
            GameObject chest = Prefab(name, typeof(PurchaseInteraction), typeof(ChestBehavior));
            Model(chest, "mdl" + name);
            Purchasable(chest, name.ToUpperInvariant() + "_NAME", "CHEST_CONTEXT", CostTypeIndex.Money, cost);
            chest.GetComponent<ChestBehavior>().dropTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            chest.GetComponent<PurchaseInteraction>().onPurchase.AddPersistentListener(chest.GetComponent<ChestBehavior>(), "Open");
            Language.currentLanguage.SetStringByToken(name.ToUpperInvariant() + "_NAME", name == "Chest1" ? "Chest" : "Large Chest");
            return chest;
        }

        private static InteractableSpawnCard Card(string name, GameObject prefab, int cost)
        {
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = name;
            card.prefab = prefab;
            card.directorCreditCost = cost;
            return card;
        }

        /// <summary>What a stage holds before the director runs; the bazaar adds its shop.</summary>
        private static void BuildStage(bool bazaar)
        {
            SceneCatalog.mostRecentSceneDef = SceneCatalog.FindSceneDef(bazaar ? Bazaar : FirstStage);
            float floor = bazaar ? -26f : 0f;
            var ground = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerIndex.world.intVal };
            ground.GetComponent<BoxCollider>().size = new Vector3(600f, 2f, 600f);
            ground.transform.position = new Vector3(0f, floor - 1f, 0f);
            var director = new GameObject("Director", typeof(DirectorCore), typeof(SceneDirector));
            if (!bazaar) director.GetComponent<SceneDirector>().interactableCategories = stageInteractables;
            var scrapper = new GameObject("Scrapper", typeof(NetworkIdentity), typeof(ScrapperController));
            scrapper.transform.position = new Vector3(10f, floor, 10f);
            GameObject cauldron = new GameObject("HallowedCauldron", typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(EntityStateMachine), typeof(DrainItemsAndDropMultiChoicePotentialController));
            cauldron.transform.position = new Vector3(-10f, floor, 10f);
            cauldron.GetComponent<EntityStateMachine>().initialStateTypeName = typeof(EntityStates.Idle).FullName;
            Purchasable(cauldron, "HALLOWEDCAULDRON_NAME", "HALLOWEDCAULDRON_CONTEXT", bazaar ? CostTypeIndex.None : CostTypeIndex.Hex, bazaar ? 0 : 1);
            cauldron.GetComponent<PurchaseInteraction>().onPurchase.AddPersistentListener(cauldron.GetComponent<DrainItemsAndDropMultiChoicePotentialController>(), "OnPurchase");
            var shrine = new GameObject("HallowedShrine", typeof(NetworkIdentity), typeof(EntityStateMachine));
            shrine.transform.position = new Vector3(0f, floor, 20f);
            if (!bazaar) return;
            for (int i = 0; i < 3; i++)
            {
                var terminal = new GameObject("ShopTerminal", typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(ShopTerminalBehavior));
                terminal.transform.position = new Vector3(-100f + 4f * i, floor, 0f);
                Purchasable(terminal, "SHOPTERMINAL_NAME", "SHOPTERMINAL_CONTEXT", CostTypeIndex.Money, 25);
                terminal.GetComponent<ShopTerminalBehavior>().SetPickup(new UniquePickup(PickupCatalog.FindPickupIndex(new[] { RoR2Content.Items.Syringe, RoR2Content.Items.Hoof, RoR2Content.Items.Feather }[i].itemIndex)));
                terminal.GetComponent<PurchaseInteraction>().onPurchase.AddPersistentListener(terminal.GetComponent<ShopTerminalBehavior>(), "DropPickup");
            }
        }

        /// <summary>Starts a server run: its start event reaches the game's listeners on the first
        /// frame, then the first stage loads.</summary>
        public static Run StartRun(ulong seed)
        {
            NetworkServer.active = true;
            var runObject = new GameObject("Run", typeof(NetworkIdentity));
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            run.SetSeed(seed);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) CreateMaster(user);
            Engine.Step();
            LoadStage(FirstStage);
            return run;
        }

        public static void EndRun()
        {
            if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
        }

        /// <summary>A player joins with a connection of their own; in a run they get a master and,
        /// on a loaded stage, a body.</summary>
        public static NetworkUser AddPlayer(string userName, bool local)
        {
            var userObject = new GameObject("NetworkUser", typeof(NetworkIdentity));
            UnityEngine.Object.DontDestroyOnLoad(userObject);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.userName = userName;
            user.id = new NetworkUserId(nextUserId++);
            user.connectionToClient = Networking.NetworkManagerSystem.AcceptConnection();
            NetworkServer.Spawn(userObject);
            if (local) LocalUserManager.localUsers.Add(user.localUser = new LocalUser { currentNetworkUser = user });
            if (Run.instance)
            {
                CreateMaster(user);
                if (SceneCatalog.mostRecentSceneDef) user.master.SpawnBody(new Vector3(2f * NetworkUser.readOnlyInstancesList.Count, SpawnHeight, 0f), Quaternion.identity);
            }
            return user;
        }

        /// <summary>A player leaves: their body, master and network user are gone.</summary>
        public static void RemovePlayer(NetworkUser user)
        {
            if (!user) return;
            if (user.master)
            {
                if (user.master.GetBodyObject()) UnityEngine.Object.DestroyImmediate(user.master.GetBodyObject());
                UnityEngine.Object.DestroyImmediate(user.master.gameObject);
            }
            LocalUserManager.localUsers.Remove(user.localUser);
            UnityEngine.Object.DestroyImmediate(user.gameObject);
        }

        private static float SpawnHeight => SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.isBazaar ? -26f : 0f;

        private static void CreateMaster(NetworkUser user)
        {
            if (user.master) return;
            GameObject masterObject = UnityEngine.Object.Instantiate(playerMasterPrefab);
            UnityEngine.Object.DontDestroyOnLoad(masterObject);
            NetworkServer.Spawn(masterObject);
            user.master = masterObject.GetComponent<CharacterMaster>();
            user.master.GetComponent<PlayerCharacterMasterController>().networkUser = user;
        }

        /// <summary>A character of a team, with a master of its own, standing at the position.</summary>
        public static CharacterBody SpawnCharacter(GameObject bodyPrefab, TeamIndex team, Vector3 position)
        {
            var masterObject = new GameObject(bodyPrefab.name + "Master", typeof(NetworkIdentity), typeof(Inventory), typeof(CharacterMaster));
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            return master.SpawnBody(position, Quaternion.identity);
        }

        /// <summary>Loads a stage: its objects, then (on the server) the director's spawns, then
        /// every player's body; the bodies start on the next frame.</summary>
        public static void LoadStage(string sceneName)
        {
            if (Run.instance && SceneCatalog.mostRecentSceneDef) Run.instance.stageClearCount++;
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
            if (NetworkServer.active) UnityEngine.Object.FindObjectOfType<SceneDirector>()?.PopulateScene();
            int slot = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user.master) user.master.SpawnBody(new Vector3(2f * slot++, SpawnHeight, 0f), Quaternion.identity);
            Engine.Step();
        }
    }
}
