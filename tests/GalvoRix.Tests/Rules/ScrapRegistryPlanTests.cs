// L2: ScrapRegistryPlan - generated names, Validate collisions, MayPay, BaseModel, legacy switch.
using System.Collections.Generic;
using GalvoRix.ScrapRegistration;
using Xunit;
using static GalvoRix.ScrapRegistration.ScrapForm;
using static GalvoRix.ScrapRegistration.ScrapGrade;
using static GalvoRix.ScrapRegistration.ScrapPool;

namespace GalvoRix.Tests.Rules;

public class ScrapRegistryPlanTests
{
    /// <summary>
    /// Builds a definition with a fixed name; only pool, form and grade affect MayPay.
    /// </summary>
    static bool Pay(ScrapPool p, ScrapForm f, ScrapGrade g, ScrapPool printer, ScrapGrade req) =>
        ScrapRegistryPlan.MayPay(new ScrapDefinition("n", p, f, g), printer, req);

    [Fact]
    public void L2_AllDefinesOneStandardScrapPerPoolAndGrade()
    {
        var all = ScrapRegistryPlan.All();
        // The expected count is ten: one Standard scrap for each pool and grade.
        Assert.Equal(10, all.Count);
        Assert.All(all, d => Assert.Equal($"VanillaPP_{d.Pool}_Standard_{d.Grade}", d.InternalName));
        Assert.All(all, d => Assert.Equal(Standard, d.Form));
        Assert.Contains(all, d => d.InternalName == "VanillaPP_Hallowed_Standard_Legendary");
        // The set uses the default case-sensitive comparer, so the lowercase variant does not
        // collide and Validate returns normally.
        ScrapRegistryPlan.Validate(new HashSet<string> { "vanillapp_void_standard_epic" });
    }

    [Fact]
    public void ValidateThrowsOnCollisionUsingTheSetsComparer()
    {
        // An exact match with a planned name throws.
        Assert.Throws<System.InvalidOperationException>(() => ScrapRegistryPlan.Validate(
            new HashSet<string> { "VanillaPP_Hallowed_Standard_Rare", "Other" }));
        // The same lowercase string collides once the set ignores case, so Validate compares
        // through the set itself.
        Assert.Throws<System.InvalidOperationException>(() => ScrapRegistryPlan.Validate(
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "vanillapp_void_standard_epic" }));
    }

    [Fact]
    public void MayPayNeedsSamePoolUnconsumedScrapAndExactGrade()
    {
        Assert.True(Pay(Hallowed, RegeneratingAvailable, Rare, Hallowed, Rare));
        // The scrap's pool must match the printer's pool.
        Assert.False(Pay(Void, Standard, Rare, Hallowed, Rare));
        Assert.False(Pay(Void, RegeneratingConsumed, Rare, Void, Rare));
        // The grade must match exactly: Epic cannot pay for a Rare requirement.
        Assert.False(Pay(Void, Standard, Epic, Void, Rare));
    }

    [Fact]
    public void BaseModelAndLegacySwitch()
    {
        var regen = ScrapRegistryPlan.BaseModel(RegeneratingAvailable);
        Assert.Equal(regen, ScrapRegistryPlan.BaseModel(RegeneratingConsumed));
        // Both regenerating forms share one base model, which differs from the standard one.
        Assert.NotEqual(regen, ScrapRegistryPlan.BaseModel(Standard));
        var flags = new[] { false, true };
        // All eight flag combinations are tried, and disabling is allowed only when all three
        // flags are true.
        foreach (var a in flags) foreach (var b in flags) foreach (var c in flags)
            Assert.Equal(a && b && c, ScrapRegistryPlan.MayDisableLegacyVoidSubstitution(a, b, c));
    }
}
