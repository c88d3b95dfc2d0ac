/*
 * Replaces how the Bazaar's Hallowed cauldron takes payment and registers the custom Scrap items
 * that can pay it. Harmony prefixes on the cauldron's draining state take one Hallowed Scrap of
 * any grade, or else one plain or Quality Hallowed item, from the player's inventory. When a
 * graded Scrap or Quality item is paid, the grade is passed on to HexQualityIntegration.
 * ScrapRuntimeRegistry creates the Scrap ItemDefs from ScrapRegistryPlan, later links them into
 * ItemQualities groups, rewrites their display text, and attaches 2D icon displays once the game
 * has loaded. Console commands hand out test items and check that the commands are registered.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ItemQualities;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GalvoRix.ScrapRegistration;

namespace GalvoRix.Update1
{
    /// <summary>
    /// Bazaar Hallowed cauldron payment: accepts Hallowed Scrap of any grade or a normal/Quality
    /// Hallowed item, and records the Quality grade that was paid.
    /// </summary>
    internal static class BazaarScrapCauldronIntegration
    {
        /// <summary>
        /// Reflection handles on the cauldron state's private fields, resolved once in Install and
        /// read by both prefixes on every call.
        /// </summary>
        private static FieldInfo inventoryField;
        private static FieldInfo bodyField;
        private static FieldInfo controllerField;
        private static FieldInfo itemsTakenField;

        /// <summary>
        /// Resolves the cauldron state type, its two methods and four fields by name. If any of
        /// them is missing, it logs an error and patches nothing, so the prefixes never run with
        /// null FieldInfo values.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var type = AccessTools.TypeByName("EntityStates.HallowedCauldron.DrainingItems");
            var take = AccessTools.Method(type, "TakeItemServer");
            var done = AccessTools.Method(type, "CheckIfDoneDraining");
            inventoryField = AccessTools.Field(type, "targetInventory");
            bodyField = AccessTools.Field(type, "targetBody");
            controllerField = AccessTools.Field(type, "controller");
            itemsTakenField = AccessTools.Field(type, "itemsTaken");
            if (take == null || done == null || inventoryField == null ||
                bodyField == null || controllerField == null || itemsTakenField == null)
            {
                VanillaPPHallowedQuality.Plugin.Log.LogError(
                    "BAZAAR_SCRAP_CAULDRON_BLOCKED: installed Hallowed Cauldron fields could not be resolved.");
                return;
            }
            // Both patches are prefixes, so returning false from them skips the game's own method.
            harmony.Patch(take, new HarmonyMethod(typeof(BazaarScrapCauldronIntegration), nameof(BeforeTakeItem)));
            harmony.Patch(done, new HarmonyMethod(typeof(BazaarScrapCauldronIntegration), nameof(BeforeCheckDone)));
            VanillaPPHallowedQuality.Plugin.Log.LogInfo(
                "BAZAAR_SCRAP_CAULDRON_READY: Bazaar Hallowed cauldron accepts only Hallowed Scrap or normal/Quality Hallowed items; Hexes and Void Scrap are rejected. Regular shrine Hex logic is unchanged.");
        }

        internal static void Uninstall()
        {
        }

        /// <summary>
        /// Matches any scene whose base name contains "bazaar", ignoring case; with no current
        /// scene it returns false.
        /// </summary>
        private static bool IsBazaar()
        {
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene && scene.baseSceneName.IndexOf("bazaar", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Outside the Bazaar it returns true and the game's own item taking runs. Inside, it
        /// always returns false, so only the payment logic below runs.
        /// </summary>
        private static bool BeforeTakeItem(object __instance)
        {
            if (!IsBazaar()) return true;
            // On a client the original is still skipped, so the inventory is changed only on the
            // server.
            if (!NetworkServer.active) return false;

            var inventory = inventoryField.GetValue(__instance) as Inventory;
            var body = bodyField.GetValue(__instance) as CharacterBody;
            var controller = controllerField.GetValue(__instance) as Component;
            if (!inventory || !body || !controller) return false;

            ItemDef paid = null;
            ScrapDefinition scrap = null;
            var qualityGrade = -1;
            // Scrap is tried before items, so a player holding both always pays with Scrap first.
            if (ScrapRuntimeRegistry.TryPayAnyGrade(inventory, ScrapPool.Hallowed, out paid))
            {
                ScrapRuntimeRegistry.TryDescribe(paid.itemIndex, out scrap);
            }
            else if (!TryPayHallowedItem(inventory, out paid, out qualityGrade))
            {
                // If nothing could be paid, itemsTaken is not increased and no orb is spawned.
                return false;
            }

            // The count is boxed in a private field, so it is read, increased and written back
            // through reflection. BeforeCheckDone compares it with the controller's limit.
            var taken = (int)itemsTakenField.GetValue(__instance) + 1;
            itemsTakenField.SetValue(__instance, taken);
            PurchaseInteraction.CreateItemTakenOrb(body.corePosition, controller.gameObject, paid.itemIndex);
            // A Normal Scrap records no grade. For a graded Scrap the enum value minus one is
            // passed; a Quality item passes its QualityTier value unchanged.
            if (scrap != null && scrap.Grade != ScrapGrade.Normal)
            {
                HexQualityIntegration.RecordBazaarScrapGrade(__instance, (int)scrap.Grade - 1);
            }
            else if (qualityGrade >= 0)
            {
                HexQualityIntegration.RecordBazaarScrapGrade(__instance, qualityGrade);
            }
            return false;
        }

        /// <summary>
        /// Replaces the check for when draining ends in the Bazaar. It ends when the take limit is
        /// reached or nothing payable is left. For example, with maxItemsToTake 3 and taken 2,
        /// draining ends only if the inventory has no Hallowed Scrap and no Hallowed item.
        /// </summary>
        private static bool BeforeCheckDone(object __instance, ref bool __result)
        {
            if (!IsBazaar()) return true;
            var inventory = inventoryField.GetValue(__instance) as Inventory;
            var controller = controllerField.GetValue(__instance) as DrainItemsAndDropMultiChoicePotentialController;
            var taken = (int)itemsTakenField.GetValue(__instance);
            // Without a controller there is no limit, and only running out of payable items ends
            // draining.
            var runLimit = controller && taken >= controller.maxItemsToTake;
            var canTakeAnother =
                ScrapRuntimeRegistry.CountPayable(inventory, ScrapPool.Hallowed) > 0 ||
                HasHallowedItem(inventory);
            __result = runLimit || !canTakeAnother;
            return false;
        }

        /// <summary>
        /// Uses the same search as the payment path but discards what it finds, so "can take
        /// another" and "what gets taken" cannot disagree.
        /// </summary>
        private static bool HasHallowedItem(Inventory inventory)
        {
            ItemDef paid;
            int quality;
            return FindHallowedItem(inventory, out paid, out quality);
        }

        /// <summary>
        /// Removes one permanent copy of the found item. The grade comes back through qualityGrade,
        /// which stays -1 for a plain item.
        /// </summary>
        private static bool TryPayHallowedItem(Inventory inventory, out ItemDef paid, out int qualityGrade)
        {
            if (!FindHallowedItem(inventory, out paid, out qualityGrade)) return false;
            inventory.RemoveItemPermanent(paid.itemIndex, 1);
            return true;
        }

        /// <summary>
        /// First looks for the base item of any group, then for Quality variants from Uncommon up
        /// to Legendary. Plain items are therefore paid before Quality ones, and lower tiers before
        /// higher ones. Group keys starting with "Hex:" or containing "Scrap" are skipped in both
        /// passes.
        /// </summary>
        private static bool FindHallowedItem(Inventory inventory, out ItemDef paid, out int qualityGrade)
        {
            paid = null;
            qualityGrade = -1;
            if (!inventory) return false;
            foreach (var variant in VanillaPPHallowedQuality.QualityVariants.Groups)
            {
                if (variant.Value == null || variant.Key.StartsWith("Hex:", StringComparison.Ordinal) ||
                    variant.Key.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var definition = ItemCatalog.GetItemDef(variant.Value.BaseItemIndex);
                if (definition && inventory.GetItemCountPermanent(definition.itemIndex) > 0)
                {
                    paid = definition;
                    return true;
                }
            }
            foreach (var quality in new[] {
                QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary })
            {
                foreach (var variant in VanillaPPHallowedQuality.QualityVariants.Groups)
                {
                    if (variant.Value == null || variant.Key.StartsWith("Hex:", StringComparison.Ordinal) ||
                        variant.Key.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    var index = variant.Value.GetItemIndex(quality);
                    if (index == ItemIndex.None || inventory.GetItemCountPermanent(index) <= 0) continue;
                    paid = ItemCatalog.GetItemDef(index);
                    qualityGrade = (int)quality;
                    // Returns the Unity truth value of the looked-up ItemDef, which is false when
                    // the catalog has no def for the index.
                    return paid;
                }
            }
            return false;
        }
    }

    /// <summary>Catalog definitions, ItemQualities groups, and display languages.</summary>
    internal static class ScrapRuntimeRegistry
    {
        /// <summary>
        /// Keyed by InternalName; Find rebuilds that key from pool, form and grade.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ItemDef> definitions =
            new System.Collections.Generic.Dictionary<string, ItemDef>();
        /// <summary>
        /// Reverse lookup from a created ItemDef to its plan entry, used by TryDescribe.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ItemDef, ScrapDefinition> specifications =
            new System.Collections.Generic.Dictionary<ItemDef, ScrapDefinition>();
        /// <summary>
        /// Filled by RegisterQualityGroups and read by ApplyCatalogMetadata, so the second depends
        /// on the first having run.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ScrapPool, ItemQualityGroup> qualityGroups =
            new System.Collections.Generic.Dictionary<ScrapPool, ItemQualityGroup>();
        private static ManualLogSource log;
        /// <summary>
        /// Per-pool icon cache filled lazily by LoadIcon.
        /// </summary>
        private static Sprite hallowedIcon;
        private static Sprite voidIcon;

        /// <summary>
        /// Creates one ItemDef for each plan entry and adds it through R2API before the catalog is
        /// built. Tokens come from the upper-cased internal name, so
        /// "VanillaPP_Hallowed_Standard_Normal" becomes "VANILLAPP_HALLOWED_STANDARD_NORMAL_NAME".
        /// Visuals are deferred to onLoad, because the pickup defs exist only after loading.
        /// </summary>
        internal static void Register(ManualLogSource logger)
        {
            log = logger;
            foreach (var specification in ScrapRegistryPlan.All())
            {
                var item = ScriptableObject.CreateInstance<ItemDef>();
                var token = specification.InternalName.ToUpperInvariant();
                item.name = specification.InternalName;
                item.nameToken = token + "_NAME";
                item.pickupToken = token + "_PICKUP";
                item.descriptionToken = token + "_DESC";
                LanguageAPI.Add(item.nameToken, DisplayName(specification));
                LanguageAPI.Add(item.pickupToken, Description(specification));
                LanguageAPI.Add(item.descriptionToken, Description(specification));
                item.pickupIconSprite = LoadIcon(specification.Pool);
                // Uses the Scrap tag, can be removed, and has NoTier.
                item.tags = new[] { ItemTag.Scrap };
                item.canRemove = true;
                item.tier = ItemTier.NoTier;
                ContentAddition.AddItemDef(item);
                definitions[specification.InternalName] = item;
                specifications[item] = specification;
            }
            RoR2Application.onLoad += HydrateVisuals;
        }

        internal static void Uninstall() => RoR2Application.onLoad -= HydrateVisuals;

        /// <summary>
        /// Pays exactly one Scrap of the given grade, on the server only.
        /// </summary>
        internal static bool TryPay(Inventory inventory, ScrapPool pool, ScrapGrade grade)
        {
            if (!NetworkServer.active || !inventory) return false;
            var definition = Find(pool, ScrapForm.Standard, grade);
            if (!definition || inventory.GetItemCountPermanent(definition.itemIndex) <= 0) return false;
            inventory.RemoveItemPermanent(definition.itemIndex, 1);
            return true;
        }

        /// <summary>
        /// Same lookup as TryPay but without the server check, and it changes nothing.
        /// </summary>
        internal static bool CanPay(Inventory inventory, ScrapPool pool, ScrapGrade grade)
        {
            var definition = Find(pool, ScrapForm.Standard, grade);
            return inventory && definition && inventory.GetItemCountPermanent(definition.itemIndex) > 0;
        }

        /// <summary>
        /// Sums the permanent counts of every grade in the pool, skipping grades that have no
        /// definition; a missing inventory gives 0.
        /// </summary>
        internal static int CountPayable(Inventory inventory, ScrapPool pool)
        {
            if (!inventory) return 0;
            var total = 0;
            foreach (ScrapGrade grade in Enum.GetValues(typeof(ScrapGrade)))
            {
                var definition = Find(pool, ScrapForm.Standard, grade);
                if (definition) total += inventory.GetItemCountPermanent(definition.itemIndex);
            }
            return total;
        }

        /// <summary>
        /// Enum.GetValues lists grades in ascending numeric order, so the lowest-valued grade the
        /// player holds is spent first.
        /// </summary>
        internal static bool TryPayAnyGrade(Inventory inventory, ScrapPool pool, out ItemDef paidItem)
        {
            paidItem = null;
            if (!NetworkServer.active || !inventory) return false;
            foreach (ScrapGrade grade in Enum.GetValues(typeof(ScrapGrade)))
            {
                var definition = Find(pool, ScrapForm.Standard, grade);
                if (!definition || inventory.GetItemCountPermanent(definition.itemIndex) <= 0) continue;
                inventory.RemoveItemPermanent(definition.itemIndex, 1);
                paidItem = definition;
                return true;
            }
            return false;
        }

        internal static bool TryDescribe(ItemIndex itemIndex, out ScrapDefinition specification)
        {
            var item = ItemCatalog.GetItemDef(itemIndex);
            if (item && specifications.TryGetValue(item, out specification)) return true;
            specification = null;
            return false;
        }

        /// <summary>
        /// Builds the key from enum names. For example, Void, Standard, Rare gives
        /// "VanillaPP_Void_Standard_Rare". Returns null when the plan has no such name.
        /// </summary>
        internal static ItemDef Find(ScrapPool pool, ScrapForm form, ScrapGrade grade)
        {
            ItemDef item;
            definitions.TryGetValue("VanillaPP_" + pool + "_" + form + "_" + grade, out item);
            return item;
        }

        /// <summary>
        /// Makes the Normal Scrap of each pool the base of an ItemQualities group and attaches the
        /// four graded Scraps as its tiers. A pool without a Normal Scrap throws.
        /// </summary>
        internal static void RegisterQualityGroups(ItemQualities.ContentManagement.QualityContentLoadArgs args)
        {
            foreach (ScrapPool pool in Enum.GetValues(typeof(ScrapPool)))
            {
                var baseItem = Find(pool, ScrapForm.Standard, ScrapGrade.Normal);
                if (!baseItem) throw new InvalidOperationException("Missing permanent Scrap for " + pool);
                var group = args.CreateItemQualityGroup(baseItem);
                qualityGroups[pool] = group;
                group.SetItemDef(Find(pool, ScrapForm.Standard, ScrapGrade.Uncommon), QualityTier.Uncommon);
                group.SetItemDef(Find(pool, ScrapForm.Standard, ScrapGrade.Rare), QualityTier.Rare);
                group.SetItemDef(Find(pool, ScrapForm.Standard, ScrapGrade.Epic), QualityTier.Epic);
                group.SetItemDef(Find(pool, ScrapForm.Standard, ScrapGrade.Legendary), QualityTier.Legendary);
            }
            log.LogInfo("SCRAP_QUALITY_READY: permanent Scrap Quality grades registered at NoTier and excluded from all natural drop lists.");
        }

        /// <summary>
        /// Overwrites the text that Register set for every Scrap in a registered group and sets
        /// canRemove and NoTier on its Quality variants again. It needs ItemCatalog indices, so it
        /// must run after catalog setup.
        /// </summary>
        internal static void ApplyCatalogMetadata()
        {
            foreach (var entry in qualityGroups)
            {
                var group = entry.Value;
                if (group == null) continue;
                var baseDefinition = ItemCatalog.GetItemDef(group.BaseItemIndex);
                if (!baseDefinition) continue;
                LanguageAPI.Add(baseDefinition.nameToken, entry.Key + " Scrap");
                LanguageAPI.Add(baseDefinition.pickupToken, "Does nothing. Can be used in the Bazaar Hallowed Cauldron.");
                LanguageAPI.Add(baseDefinition.descriptionToken,
                    "Does nothing. Prioritized by the Bazaar Hallowed Cauldron and consumed on use.");
                foreach (var quality in new[] { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary })
                {
                    var definition = ItemCatalog.GetItemDef(group.GetItemIndex(quality));
                    if (!definition) continue;
                    definition.canRemove = true;
                    definition.tier = ItemTier.NoTier;
                    // For example, Rare gives the tag <sprite name="QualityRare">, and the name
                    // becomes "Hallowed Scrap <sprite name="QualityRare">".
                    var tag = "<sprite name=\"Quality" + quality + "\">";
                    LanguageAPI.Add(definition.nameToken, entry.Key + " Scrap " + tag);
                    LanguageAPI.Add(definition.pickupToken,
                        "Does nothing. Can be used in the <sprite name=\"Quality\"> Bazaar Hallowed Cauldron.");
                    LanguageAPI.Add(definition.descriptionToken,
                        "Does nothing. Prioritized by the Bazaar Hallowed Cauldron. Preserves " + tag +
                        " " + quality + " Quality when upgrading an existing Hallowed reward, then is consumed.");
                }
            }
            log.LogInfo("QUALITY_PRESENTATION_READY: 8 Quality Scrap variants have grade sprites, inherited icons and complete cauldron descriptions.");
        }

        /// <summary>
        /// Runs on RoR2Application.onLoad. It gives each Scrap item a billboard sprite as its model
        /// and copies the icon onto its pickup def. The lookup indexer throws if a plan entry was
        /// never registered.
        /// </summary>
        private static void HydrateVisuals()
        {
            foreach (var specification in ScrapRegistryPlan.All())
            {
                var item = definitions[specification.InternalName];
                var display = CreateIconDisplay(item.pickupIconSprite, specification);
                item.pickupModelPrefab = display;
                var pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
                if (pickup != null)
                {
                    pickup.displayPrefab = display;
                    pickup.iconSprite = item.pickupIconSprite;
                    pickup.iconTexture = item.pickupIconSprite ? item.pickupIconSprite.texture : null;
                }
            }
            log.LogInfo("SCRAP_VISUALS_READY: approved 2D Scrap icons are used for inventory and item-taken orbs; no physical Scrap mesh is spawned.");
        }

        /// <summary>
        /// Builds an inactive template object that survives scene loads. Its sprite is drawn in
        /// front of sprites with a lower order, at 1.35 times normal scale, and always turns to
        /// face the camera.
        /// </summary>
        private static GameObject CreateIconDisplay(Sprite icon, ScrapDefinition spec)
        {
            var gameObject = new GameObject(spec.InternalName + "_IconDisplay");
            gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            var renderer = gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = icon;
            renderer.sortingOrder = 10;
            gameObject.transform.localScale = Vector3.one * 1.35f;
            gameObject.AddComponent<ScrapIconBillboard>();
            return gameObject;
        }

        /// <summary>
        /// Hallowed uses the hallowed icon; every other pool shares the void icon and its cache
        /// slot. The embedded resource name is, for example, "GalvoRix.Update1.hallowed-scrap.png".
        /// </summary>
        private static Sprite LoadIcon(ScrapPool pool)
        {
            var cached = pool == ScrapPool.Hallowed ? hallowedIcon : voidIcon;
            if (cached) return cached;
            var name = pool == ScrapPool.Hallowed ? "hallowed" : "void";
            var resource = "GalvoRix.Update1." + name + "-scrap.png";
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new InvalidOperationException("Missing embedded Scrap icon: " + resource);
                var bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                for (var offset = 0; offset < bytes.Length;)
                {
                    var read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = pool + "ScrapIcon" };
                if (!texture.LoadImage(bytes, false)) throw new InvalidOperationException("Could not decode " + resource);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Centred pivot at 100 pixels per unit.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = pool + "ScrapIconSprite";
                if (pool == ScrapPool.Hallowed) hallowedIcon = sprite; else voidIcon = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// Normal drops the grade word. For example, Normal Hallowed gives "Hallowed Scrap", and
        /// Rare Void gives "Rare Void Scrap".
        /// </summary>
        private static string DisplayName(ScrapDefinition spec) =>
            (spec.Grade == ScrapGrade.Normal ? string.Empty : spec.Grade + " ") + spec.Pool + " Scrap";

        private static string Description(ScrapDefinition spec)
        {
            // For example, Epic Hallowed reads "Hallowed Scrap (Epic Quality grade). Created by…".
            var quality = spec.Grade == ScrapGrade.Normal ? "normal grade" : spec.Grade + " Quality grade";
            return spec.Pool + " Scrap (" + quality + "). Created by scrapping a matching item, accepted by the Bazaar Hallowed Cauldron, and consumed on use.";
        }
    }

    internal sealed class ScrapIconBillboard : MonoBehaviour
    {
        /// <summary>
        /// Runs in LateUpdate, so it uses the camera rotation after the camera has moved this
        /// frame; it does nothing when there is no main camera.
        /// </summary>
        private void LateUpdate()
        {
            var cameraInstance = Camera.main;
            if (cameraInstance) transform.rotation = cameraInstance.transform.rotation;
        }
    }

    /// <summary>Command helpers for Update 1 verification.</summary>
    public static class Update1TestCommands
    {
        /// <summary>
        /// Reads the console's private command dictionary through reflection and checks only for
        /// "vpp_give_void_scrap". It logs MISSING when either the console or the field is missing.
        /// </summary>
        internal static void VerifyRegistration()
        {
            var commandCatalog = HarmonyLib.AccessTools.Field(typeof(RoR2.Console), "concommandCatalog");
            var commands = RoR2.Console.instance && commandCatalog != null
                ? commandCatalog.GetValue(RoR2.Console.instance) as System.Collections.IDictionary
                : null;
            var ready = commands != null && commands.Contains("vpp_give_void_scrap");
            VanillaPPHallowedQuality.Plugin.Log.LogInfo(
                "UPDATE1_COMMAND_CHECK: " + (ready ? "READY" : "MISSING"));
        }

        [RoR2.ConCommand(commandName = "vpp_give_hallowed_scrap", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Give one permanent normal Hallowed Scrap for Bazaar cauldron testing.")]
        public static void GiveHallowedScrap(RoR2.ConCommandArgs args)
        {
            // ExecuteOnServer sends the command to the server, where the inventory change is made.
            Give(args, ScrapRuntimeRegistry.Find(ScrapRegistration.ScrapPool.Hallowed, ScrapRegistration.ScrapForm.Standard, ScrapRegistration.ScrapGrade.Normal));
        }

        [RoR2.ConCommand(commandName = "vpp_give_void_scrap", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Give one permanent normal Void Scrap for Bazaar cauldron testing.")]
        public static void GiveVoidScrap(RoR2.ConCommandArgs args)
        {
            Give(args, ScrapRuntimeRegistry.Find(ScrapRegistration.ScrapPool.Void, ScrapRegistration.ScrapForm.Standard, ScrapRegistration.ScrapGrade.Normal));
        }

        [RoR2.ConCommand(commandName = "vpp_give_hallowed_quality", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Give one Uncommon Quality Corpse Lily for scrapper testing.")]
        public static void GiveHallowedQuality(RoR2.ConCommandArgs args)
        {
            ItemQualities.ItemQualityGroup group;
            // Looks the group up by the display key "Corpse Lily"; if it is absent or null, the
            // command fails with a console error.
            if (!VanillaPPHallowedQuality.QualityVariants.Groups.TryGetValue("Corpse Lily", out group) || group == null)
                throw new RoR2.ConCommandException("Corpse Lily Quality group is not loaded.");
            Give(args, RoR2.ItemCatalog.GetItemDef(group.GetItemIndex(ItemQualities.QualityTier.Uncommon)));
        }

        /// <summary>
        /// Gives one permanent copy to the sender's master. A missing master, inventory or item
        /// throws ConCommandException instead of changing anything.
        /// </summary>
        private static void Give(RoR2.ConCommandArgs args, RoR2.ItemDef item)
        {
            var master = args.senderMaster;
            if (!master || !master.inventory || !item)
                throw new RoR2.ConCommandException("No live player inventory or item definition.");
            master.inventory.GiveItemPermanent(item.itemIndex, 1);
            UnityEngine.Debug.Log("Gave " + item.name + " to " + master.name + ".");
        }
    }
}
