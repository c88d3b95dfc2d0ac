/*
 * Two groups of Harmony patches share one Harmony instance. HallowedDescriptions builds a language
 * overlay for every grade of each quality group in Register and keeps lookup maps. Its tooltip and
 * inspect-panel patches use those maps to rebuild text from the inventory of the HUD's target
 * body. The inspect path depends on call order: the ItemClicked prefix stashes that inventory
 * before InspectPanelController.Show runs, and the finalizer restores it afterwards.
 * ParallelChests marks the two quality chest prefabs as Chest-type owned prefabs, lets only the
 * owner's network user open them, and copies the ordinary chest's card rules, cost and a 3:1
 * weight split onto them.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ItemQualities;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
namespace GalvoRix.Compatibility {
 /// <summary>
 /// entries holds only variants that have a grade-specific bonus line. tokens maps their
 /// description token back to the item index, because the inspect patch receives only a token.
 /// inspectInventory is thread-static and is set only while ItemClicked is running.
 /// </summary>
 internal static class HallowedDescriptions { private sealed class Entry { internal string Key; internal ItemQualityGroup Group; internal int Grade; internal ItemDef Base; } private static readonly Dictionary<ItemIndex,Entry> entries=new(); private static readonly Dictionary<string,ItemIndex> tokens=new(); private static LanguageAPI.LanguageOverlay overlay; [ThreadStatic] private static Inventory inspectInventory; private const string Icon="<sprite name=\"Quality\"> ";
    /// <summary>
    /// The Show overload is chosen by its exact parameter types. The prefix/finalizer pair on
    /// ItemClicked brackets the click, so the Show postfix can see the clicked icon's inventory.
    /// </summary>
    internal static void Install(Harmony harmony){harmony.Patch(AccessTools.PropertyGetter(typeof(TooltipProvider),"bodyText"),postfix:new HarmonyMethod(typeof(HallowedDescriptions),nameof(Tooltip)));harmony.Patch(AccessTools.Method(typeof(ItemIcon),"ItemClicked"),prefix:new HarmonyMethod(typeof(HallowedDescriptions),nameof(BeforeInspect)),finalizer:new HarmonyMethod(typeof(HallowedDescriptions),nameof(AfterInspect)));harmony.Patch(AccessTools.Method(typeof(InspectPanelController),nameof(InspectPanelController.Show),new[]{typeof(InspectInfo),typeof(bool),typeof(UserProfile)}),postfix:new HarmonyMethod(typeof(HallowedDescriptions),nameof(Inspect)));}
    /// <summary>
    /// The previous overlay is removed and both maps are cleared, so repeated calls replace earlier
    /// text instead of stacking it. Bonus(entry, null) acts as a probe. A null result means the
    /// group key is unknown, and the pack's own description is kept but reworded. It drops the
    /// "Quality bonus: " label, collapses blank lines and swaps the tier sprite for the shared one.
    /// Otherwise the description and pickup become the base item's text plus a static bonus line.
    /// Names are always rebuilt from the QUALITY_&lt;TIER&gt;_MODIFIER format. Missing base items
    /// or variants are skipped.
    /// </summary>
    internal static void Register(){ var groups=(Dictionary<string,ItemQualityGroup>)AccessTools.Field(AccessTools.TypeByName("VanillaPPHallowedQuality.QualityVariants"),"Groups").GetValue(null); overlay?.Remove(); overlay=null; Dictionary<string,string> language=new(); entries.Clear(); tokens.Clear(); foreach(var pair in groups){ ItemDef baseItem=ItemCatalog.GetItemDef(pair.Value.BaseItemIndex); if(!baseItem) continue; for(int grade=0;grade<4;grade++){ ItemDef item=ItemCatalog.GetItemDef(pair.Value.GetItemIndex((ItemQualities.QualityTier)grade)); if(!item) continue; Entry entry=new(){Key=pair.Key,Group=pair.Value,Grade=grade,Base=baseItem}; string addition=Bonus(entry,null); if(addition==null){ string text=Language.GetString(item.descriptionToken); text=text.Replace("<style=cIsUtility>Quality bonus: ","<style=cIsUtility>").Replace("\n\n","\n").Replace("<sprite name=\"Quality"+((ItemQualities.QualityTier)grade)+"\">","<sprite name=\"Quality\">"); language[item.descriptionToken]=text; } else { entries[item.itemIndex]=entry; tokens[item.descriptionToken]=item.itemIndex; language[item.descriptionToken]=Language.GetString(baseItem.descriptionToken)+"\n"+addition; language[item.pickupToken]=Language.GetString(baseItem.pickupToken)+"\n"+addition; } language[item.nameToken]=Language.GetStringFormatted("QUALITY_"+((ItemQualities.QualityTier)grade).ToString().ToUpperInvariant()+"_MODIFIER",Language.GetString(baseItem.nameToken)); } } overlay=LanguageAPI.AddOverlay(new Dictionary<string,Dictionary<string,string>>{{"generic",language}}); Plugin.Log.LogInfo("HALLOWED_NATIVE_TEXT: "+entries.Count+" item variants, native Quality sprites/styles; live inventory totals enabled."); }
    /// <summary>
    /// Only the overlay is removed; the patches and both maps are left as they are.
    /// </summary>
    internal static void Uninstall(){ overlay?.Remove(); overlay=null; }
    /// <summary>
    /// Returns null when the component is not under a HUD or the HUD has no target body; Bonus then
    /// produces per-stack text instead of live totals.
    /// </summary>
    private static Inventory InventoryOf(Component component){var hud=component.GetComponentInParent<HUD>();if(!hud||!hud.targetBodyObject)return null;return hud.targetBodyObject.GetComponent<CharacterBody>()?.inventory;}
    /// <summary>
    /// The text is rebuilt every time the getter is read, so the totals follow the current
    /// inventory. The private _isItemDisabled flag is read by reflection, and when it is true the
    /// text is wrapped in the TOOLTIP_ITEM_DISABLED format.
    /// </summary>
    private static void Tooltip(TooltipProvider __instance,ref string __result){var icon=__instance.GetComponent<ItemIcon>();Entry entry;if(!icon||!entries.TryGetValue(icon.itemIndex,out entry))return;__result=Language.GetString(entry.Base.descriptionToken)+"\n"+Bonus(entry,InventoryOf(icon));if(AccessTools.Field(typeof(ItemIcon),"_isItemDisabled").GetValue(icon)is true)__result=Language.GetStringFormatted("TOOLTIP_ITEM_DISABLED",__result);}
    /// <summary>
    /// The prior value is saved in __state, so a nested click restores the outer inventory rather
    /// than clearing it.
    /// </summary>
    private static void BeforeInspect(ItemIcon __instance,out Inventory __state){__state=inspectInventory;inspectInventory=InventoryOf(__instance);}
    /// <summary>
    /// This runs even when ItemClicked throws, so the stashed inventory never outlives the click.
    /// The exception is returned unchanged, so it still propagates.
    /// </summary>
    private static Exception AfterInspect(Exception __exception,Inventory __state){inspectInventory=__state;return __exception;}
    /// <summary>
    /// The postfix acts only during a click, while inspectInventory is set. A null token becomes ""
    /// because Dictionary rejects null keys. It overwrites the TMP_Text under the private
    /// InspectDescription controller after Show has set the token text.
    /// </summary>
    private static void Inspect(InspectPanelController __instance,InspectInfo ToShow){if(!inspectInventory||!tokens.TryGetValue(ToShow.DescriptionToken??"",out ItemIndex index))return;LanguageTextMeshController controller=(LanguageTextMeshController)AccessTools.Field(typeof(InspectPanelController),"InspectDescription").GetValue(__instance);if(!controller)return;TMP_Text text=controller.GetComponent<TMP_Text>();if(text)text.text=Language.GetString(entries[index].Base.descriptionToken)+"\n"+Bonus(entries[index],inspectInventory);}
    /// <summary>
    /// Uses invariant culture and at most two decimals: 0.75 gives "0.75", 1.5 gives "1.5" and 160f
    /// gives "160".
    /// </summary>
    private static string Number(float value)=>value.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
    private static string Damage(float value,string unit="%")=>"<style=cIsDamage>"+Number(value)+unit+"</style>";
    private static string Utility(float value,string unit="%")=>"<style=cIsUtility>"+Number(value)+unit+"</style>";
    /// <summary>
    /// counts holds the effective count of each of the four grades, indexed by grade, and is null
    /// without an inventory. Value and Fixed differ only in the last flag passed to
    /// Policies.QualityValue. Live adds a per-stack note only for static text; with an inventory it
    /// adds nothing, because the total is already shown.
    /// </summary>
    private static string Bonus(Entry entry,Inventory inventory){ const string FixedText=" <style=cStack>(highest Quality; does not stack)</style>"; int grade=entry.Grade; bool live=inventory; int[] counts=live ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,4),i=>inventory.GetItemCountEffective(entry.Group.GetItemIndex((ItemQualities.QualityTier)i)))) : null; float Value(float[] values)=>Policies.QualityValue(values,grade,counts,false); float Fixed(float[] values)=>Policies.QualityValue(values,grade,counts,true); string Live(float value,string unit="%")=>!live?" <style=cStack>(+"+Number(value)+unit+" per stack)</style>":"";
      // Each per-stack figure is taken at [grade] from the same array that is passed to Value, so
      // the text stays consistent. For example, grade 1 Corpse Lily without an inventory adds
      // "(+90% per stack)". Infernal Mark is clamped by Math.Min to 90. Fixed entries append
      // FixedText instead of a per-stack note. Unknown keys yield null, which Register relies on.
      return entry.Key switch{
        "Corpse Lily"=>Icon+"Blighted enemies explode on death for "+Damage(Value(new[]{60f,90f,120f,160f}))+" base damage"+Live(new[]{60f,90f,120f,160f}[grade])+".",
        "Dream Crucible"=>Icon+"Triggering restoration reduces all skill cooldowns by "+Utility(Value(new[]{.5f,.75f,1f,1.5f}),"s")+Live(new[]{.5f,.75f,1f,1.5f}[grade],"s")+".",
        "Earthbound Vessel"=>Icon+"While airborne, gain "+Damage(Value(new[]{3f,5f,8f,12f}))+" critical chance"+Live(new[]{3f,5f,8f,12f}[grade])+" and "+Damage(Value(new[]{5f,8f,12f,18f}))+" attack speed"+Live(new[]{5f,8f,12f,18f}[grade])+".",
        "Infernal Mark"=>Icon+"Malignant Attraction reduces affected enemy damage by "+Utility(Math.Min(90f,Value(new[]{5f,10f,15f,20f})))+Live(new[]{5f,10f,15f,20f}[grade])+", up to <style=cIsUtility>90%</style>.",
        "Nightmare Demon"=>Icon+"Its death blast applies "+Utility(Fixed(new[]{20f,30f,40f,50f}))+" movement-speed reduction for <style=cIsUtility>3s</style>"+FixedText+".",
        "Ritual Helmet"=>Icon+"Ritual impact releases a shockwave for "+Damage(Value(new[]{80f,120f,160f,220f}))+" base damage"+Live(new[]{80f,120f,160f,220f}[grade])+".",
        "Sanguine Chalice"=>Icon+"Bleed damage grants up to <style=cIsUtility>3</style> Blood Frenzy stacks; each grants "+Damage(Value(new[]{6f,10f,15f,22f}))+" attack speed"+Live(new[]{6f,10f,15f,22f}[grade])+".",
        "Stained Scimitar"=>Icon+"Each active ghost blade reduces incoming damage by "+Utility(Value(new[]{4f,7f,10f,14f}))+Live(new[]{4f,7f,10f,14f}[grade])+". Counts up to <style=cIsUtility>3 blades</style>, capped at <style=cIsUtility>90% total reduction</style>.",
        "Totem of Avarice"=>Icon+"Midas Touch increases the hit's damage by "+Damage(Value(new[]{8f,12f,18f,25f}))+Live(new[]{8f,12f,18f,25f}[grade])+".",
        "Vengeful Spirit"=>Icon+"Defeating your spirit grants "+Utility(Fixed(new[]{.4f,.6f,.8f,1f}),"s")+" invulnerability, with a <style=cIsUtility>10s</style> cooldown"+FixedText+".",
        "Vile Censer"=>Icon+"Its initial hit creates a <style=cIsUtility>4s</style> plague cloud dealing "+Damage(Value(new[]{35f,50f,70f,100f}))+" base damage per second"+Live(new[]{35f,50f,70f,100f}[grade])+".",
        "Mycelium Cap"=>Icon+"Landing creates a "+Damage(Fixed(new[]{80f,120f,160f,220f}))+" base damage eruption and grants "+Utility(Fixed(new[]{15f,20f,25f,35f}))+" movement speed for <style=cIsUtility>4s</style>"+FixedText+".",
        "Whispering Fragment"=>Icon+Utility(Fixed(new[]{25f,50f,75f,100f}))+" chance to summon one additional wisp"+FixedText+".",
        _=>null}; }
  }
 /// <summary>
 /// GetType with throwOnError set throws if CustomInteractableHandler is absent. SetWeights runs
 /// after that handler's tryAddCustomInteractables.
 /// </summary>
 internal static class ParallelChests { internal static void Install(Harmony harmony){var quality=typeof(QualityCatalog).Assembly.GetType("ItemQualities.CustomInteractableHandler",true);harmony.Patch(AccessTools.Method(quality,"tryAddCustomInteractables"),postfix:new HarmonyMethod(typeof(ParallelChests),nameof(SetWeights)));
    harmony.Patch(AccessTools.Method(typeof(ArtifactOfParallel.ParallelOwner),"ServerUpdateState"),prefix:new HarmonyMethod(typeof(ParallelChests),nameof(KeepAssignedOwner)));
    // A prefix that returns false skips OnInteractionBegin, so non-owners cannot start the
    // purchase.
    harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction),"OnInteractionBegin"),prefix:new HarmonyMethod(typeof(ParallelChests),nameof(GuardOpen)));
    // The postfix greys out the prompt using the same test that blocks opening.
    harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction),"GetInteractability"),postfix:new HarmonyMethod(typeof(ParallelChests),nameof(GuardPrompt)));
  PerPlayerQualityChestQuota.Install(harmony); }
  internal static void Uninstall(){PerPlayerQualityChestQuota.Uninstall();}
    /// <summary>
    /// Quality chests are identified by an ordinal prefix match of the object name against either
    /// prefab's name, so spawned copies whose names start with the prefab name also match. It
    /// returns false if either spawn card is missing.
    /// </summary>
    private static bool IsQuality(ArtifactOfParallel.ParallelOwner owner)=>owner && ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest1 && ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest2 && (owner.name.StartsWith(ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest1.prefab.name,System.StringComparison.Ordinal)||owner.name.StartsWith(ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest2.prefab.name,System.StringComparison.Ordinal));
    /// <summary>
    /// Non-quality or unowned chests are allowed. Otherwise the activator must be a player body
    /// whose network user id equals OwnerId; a null activator, a non-player or a missing master
    /// denies.
    /// </summary>
    private static bool GuardOpen(PurchaseInteraction __instance,Interactor activator){var owner=__instance.GetComponent<ArtifactOfParallel.ParallelOwner>();if(!IsQuality(owner)||!owner.HasOwner)return true;CharacterBody body=activator?activator.GetComponent<CharacterBody>():null;NetworkUser user=body&&body.master&&body.master.playerCharacterMasterController?body.master.playerCharacterMasterController.networkUser:null;return user&&user.id.Equals(owner.OwnerId);}
    /// <summary>
    /// Here GuardOpen is called as an ordinary check, not as a prefix.
    /// </summary>
    private static void GuardPrompt(PurchaseInteraction __instance,Interactor activator,ref Interactability __result){if(!GuardOpen(__instance,activator))__result=Interactability.Disabled;}
 /// <summary>
 /// For owned quality chests, shared is forced to false. If there is no currentOwner, the original
 /// is skipped so the assigned owner is kept.
 /// </summary>
 private static bool KeepAssignedOwner(ArtifactOfParallel.ParallelOwner __instance,NetworkUser currentOwner,ref bool shared){if(IsQuality(__instance)&&__instance.HasOwner){shared=false;if(!currentOwner)return false;}return true;}
 /// <summary>
 /// Reads the owner assembly's private typeByCard and cardByNameToken maps and its
 /// PrivateType.Chest value by reflection.
 /// </summary>
 internal static void Register(){var privatePrefabs=typeof(ArtifactOfParallel.ParallelOwner).Assembly.GetType("ArtifactOfParallel.PrivatePrefabs",true);var typeByCard=(IDictionary)AccessTools.Field(privatePrefabs,"typeByCard").GetValue(null);var cards=(IDictionary)AccessTools.Field(privatePrefabs,"cardByNameToken").GetValue(null);object chest=System.Enum.Parse(typeof(ArtifactOfParallel.ParallelOwner).Assembly.GetType("ArtifactOfParallel.PrivateType",true),"Chest");
    // Throws if either card or prefab is missing, and adds ParallelOwner only when it is absent. A
    // name token already present in cards keeps its existing card.
    foreach(var card in new[]{ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest1,ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest2}){if(!card||!card.prefab)throw new InvalidOperationException("Quality chest prefab missing");if(!card.prefab.GetComponent<ArtifactOfParallel.ParallelOwner>())card.prefab.AddComponent<ArtifactOfParallel.ParallelOwner>();typeByCard[card]=chest;var purchase=card.prefab.GetComponent<RoR2.PurchaseInteraction>();if(purchase&&!string.IsNullOrEmpty(purchase.displayNameToken)&&!cards.Contains(purchase.displayNameToken))cards[purchase.displayNameToken]=card;}
    Plugin.Log.LogInfo("PARALLEL_QUALITY_REGISTERED: native prefab ownership and interaction checks; drops remain shared.");}
  /// <summary>
  /// Normal chests are found by spawn card name and quality chests by reference; a category is
  /// changed only when both are present. The pairs array is rebuilt for each category. With a unit
  /// of 10, the normal card gets 30 and the quality card 10, so the quality chest gets a quarter of
  /// the pair's combined weight.
  /// </summary>
  private static void SetWeights(DirectorCardCategorySelection dccs){foreach(var category in dccs.categories){( string name,InteractableSpawnCard card)[] pairs={("iscChest1",ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest1),("iscChest2",ItemQualities.ItemQualitiesContent.SpawnCards.QualityChest2)};for(int index=0;index<pairs.Length;index++){var pair=pairs[index];var normal=category.cards.FirstOrDefault(c=>c.spawnCard&&c.spawnCard.name==pair.name);var quality=category.cards.FirstOrDefault(c=>c.spawnCard==pair.card);if(normal!=null&&quality!=null&&normal.spawnCard&&quality.spawnCard){MatchEligibilityAndCost(normal,quality);PerPlayerQualityChestQuota.RegisterPair(normal.spawnCard,quality.spawnCard);int unit=Policies.ChestWeightUnit(normal.selectionWeight,quality.selectionWeight);normal.selectionWeight=3*unit;quality.selectionWeight=unit;}}}}
    /// <summary>
    /// Ensures the ready line is logged once per quality spawn card, although SetWeights can run
    /// for many selections.
    /// </summary>
    private static readonly HashSet<RoR2.SpawnCard> loggedMatchedPairs=new();
    /// <summary>
    /// Card-level settings are copied per DirectorCard. The cost, however, lives on the shared
    /// spawn card asset.
    /// </summary>
    private static void MatchEligibilityAndCost(DirectorCard normal, DirectorCard quality)
    {
      quality.spawnDistance = normal.spawnDistance;
      quality.preventOverhead = normal.preventOverhead;
      quality.minimumStageCompletions = normal.minimumStageCompletions;
      quality.requiredUnlockable = normal.requiredUnlockable;
      quality.forbiddenUnlockable = normal.forbiddenUnlockable;
      quality.requiredUnlockableDef = normal.requiredUnlockableDef;
      quality.forbiddenUnlockableDef = normal.forbiddenUnlockableDef;
      quality.isExclusivelyElite = normal.isExclusivelyElite;
      quality.eliteDef=normal.eliteDef;
      // The cost is written to the spawn card itself, so it applies to every selection using that
      // card. For example, a quality cost of 30 against a normal cost of 15 becomes 15, and the
      // change is logged once.
      int normalCost=normal.spawnCard.directorCreditCost;int qualityCost=quality.spawnCard.directorCreditCost;
      if(qualityCost!=normalCost){quality.spawnCard.directorCreditCost=normalCost;Plugin.Log.LogInfo($"PARALLEL_QUALITY_COST_MATCHED: {quality.spawnCard.name} {qualityCost} -> {normalCost}");}
      if(loggedMatchedPairs.Add(quality.spawnCard))Plugin.Log.LogInfo($"PARALLEL_QUALITY_PAIR_READY: {normal.spawnCard.name}/{quality.spawnCard.name}, cost={normalCost}, minStage={normal.minimumStageCompletions}, spawnDistance={normal.spawnDistance}, preventOverhead={normal.preventOverhead}, requiredUnlockable={normal.requiredUnlockableDef}, forbiddenUnlockable={normal.forbiddenUnlockableDef}, exclusiveElite={normal.isExclusivelyElite}, elite={normal.eliteDef}");
    } }
}
