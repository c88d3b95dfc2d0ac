/*
 * Describes the custom scrap item definitions to register and the checks around them. All builds
 * one Standard-form definition per pool and grade, named from the enum member names: pool P with
 * grade G gives "VanillaPP_P_Standard_G". Validate rebuilds that list and throws if any name
 * repeats or clashes with an installed name. MayPay and MayDisableLegacyVoidSubstitution are plain
 * predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoRix.ScrapRegistration;

public sealed class ScrapDefinition
{
    /// <summary>Stable ItemDef/catalog identifier, independent of display name.</summary>
    public string InternalName { get; private set; }
    public ScrapPool Pool { get; private set; }
    public ScrapForm Form { get; private set; }
    public ScrapGrade Grade { get; private set; }

    public ScrapDefinition(
        string name,
        ScrapPool pool,
        ScrapForm form,
        ScrapGrade grade)
    {
        InternalName = name;
        Pool = pool;
        Form = form;
        Grade = grade;
    }
}

public static class ScrapRegistryPlan
{
    public static IReadOnlyList<ScrapDefinition> All()
    {
        var output = new List<ScrapDefinition>();
        // Enum.GetValues yields every declared member, so adding a pool or grade adds definitions
        // without further changes. No form other than Standard is produced here.
        foreach (ScrapPool p in Enum.GetValues(typeof(ScrapPool)))
            foreach (ScrapGrade g in Enum.GetValues(typeof(ScrapGrade)))
                output.Add(new ScrapDefinition(
                    "VanillaPP_" + p + "_" + ScrapForm.Standard + "_" + g,
                    p,
                    ScrapForm.Standard,
                    g));
        return output;
    }

    public static void Validate(ISet<string> installedInternalNames)
    {
        var all = All();
        // Names come only from enum member text, so this catches repeats before anything is
        // registered.
        if (all.Select(x => x.InternalName).Distinct(StringComparer.Ordinal).Count() !=
            all.Count) throw new InvalidOperationException("Duplicate custom Scrap ItemDef names");
        // installedInternalNames must not be null, and its own comparer decides what counts as a
        // collision.
        var collisions = all
            .Where(x => installedInternalNames.Contains(x.InternalName))
            .Select(x => x.InternalName)
            .ToArray();
        if (collisions.Length != 0)
            throw new InvalidOperationException(
                "Existing ItemDef collision: " + string.Join(",", collisions));
    }

        public static string BaseModel(ScrapForm form) =>
        form == ScrapForm.Standard
            ? "original vanilla regular scrap pickupModelPrefab"
            : "original vanilla regenerating scrap pickupModelPrefab";

    public static bool MayPay(
        ScrapDefinition input,
        ScrapPool printerPool,
        ScrapGrade requiredGrade)
    {
        // The pool must match, and consumed regenerating scrap never pays; after that, the grade
        // must match exactly.
        if (input.Pool != printerPool || input.Form == ScrapForm.RegeneratingConsumed)
            return false;
        return input.Grade == requiredGrade;
    }

    /// <summary>
    /// Returns true only when all three conditions hold.
    /// </summary>
    public static bool MayDisableLegacyVoidSubstitution(
        bool replacementRegistered,
        bool legacyHookIdentified,
        bool noExistingReferences) =>
        replacementRegistered && legacyHookIdentified && noExistingReferences;
}
