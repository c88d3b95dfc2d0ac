// L4: HallowedPrintRules.Plan (payment choice, reward pool, error codes) and RewardPortalPlacement.
using System;
using VanillaPP.HallowedPrinters;
using Xunit;
using E = VanillaPP.HallowedPrinters.PaymentError;
using S = VanillaPP.HallowedPrinters.SourceKind;

namespace GalvoRix.Tests.Rules;

public class HallowedPrintTests
{
    /// <summary>
    /// A one-entry reward pool shared by the helpers below.
    /// </summary>
    static readonly string[] R = { "r" };

    /// <summary>
    /// Builds a payment candidate that is valid by default: a hallowed item, ungraded, count 1, not
    /// a boss item and eligible. Each test overrides only the field it probes.
    /// </summary>
    static PaymentCandidate C(string id, S s = S.HallowedItem, int? grade = null, int count = 1, bool boss = false,
        bool ok = true) => new() { ItemId = id, Source = s, Grade = grade, Count = count, IsBossItem = boss, IsEligibleHallowed = ok };
    static PrintPlan Normal(string[] pool, int i, params PaymentCandidate[] inv) => HallowedPrintRules.Plan(PrinterKind.Normal, inv, pool, i);
    /// <summary>
    /// The pool and index are fixed here, so only the choice of payment varies.
    /// </summary>
    static PrintPlan Quality(params PaymentCandidate[] inv) => HallowedPrintRules.Plan(PrinterKind.Quality, inv, R, 0);

    [Fact]
    public void L4_QualityPrinterPaysWithScrapFirstAndKeepsItsGrade()
    {
        // All three candidates have grade 2. Ordinally "a" < "item" < "scrap", yet the scrap is
        // chosen, so the scrap source is preferred before id order applies. Index 1 selects "r2".
        var plan = HallowedPrintRules.Plan(PrinterKind.Quality,
            new[] { C("item", grade: 2), C("a", S.Regenerating, 2), C("scrap", S.HallowedScrap, 2) },
            new[] { "r1", "r2" }, 1);
        Assert.Equal((E.None, "scrap", S.HallowedScrap, 2, "r2"),
            (plan.Error, plan.PaymentId, plan.PaymentSource, plan.RewardGrade, plan.RewardItemId));
    }

    [Fact]
    public void PaymentIsOrdinalSmallestId_AndMustSuitThePrinter()
    {
        Assert.Equal("B", Normal(R, 0, C("a"), C("B")).PaymentId); // ordinal: "B" < "a"
        // "g" sorts before "u", but the normal printer skips graded candidates, and the ungraded
        // payment gives a null reward grade.
        var normal = Normal(R, 0, C("g", grade: 0), C("u"));       // normal: ungraded only
        Assert.Equal(("u", (int?)null), (normal.PaymentId, normal.RewardGrade));
        // "a" (grade 4) and the ungraded "b" both sort before "g3", but the quality printer passes
        // over both of them.
        Assert.Equal("g3", Quality(C("a", grade: 4), C("b"), C("g3", grade: 3)).PaymentId);
        Assert.Equal(E.NoValidPayment, Quality(C("a", grade: -1)).Error);
        // A zero count, a boss item and an ineligible item each disqualify their candidate. With
        // none left, the result is NoValidPayment rather than an input error.
        Assert.Equal(E.NoValidPayment, Normal(R, 0, C("a", count: 0), C("b", boss: true), C("c", ok: false)).Error);
    }

    [Fact]
    public void RegeneratingPaymentDoesNotPrintItself_IndexCheckedOnReducedPool()
    {
        var regen = C("regen", S.Regenerating);
        var pool = new[] { "regen", "x", "x", "y" }; // distinct then reduced: x, y
        // The reduced pool is x, y, so index 1 gives "y".
        Assert.Equal("y", Normal(pool, 1, regen).RewardItemId);
        // Index 2 is in range for the four-entry array but out of range for the two-entry reduced
        // pool, so the index is checked after reduction.
        Assert.Equal(E.InvalidInputs, Normal(pool, 2, regen).Error);
        Assert.Equal("regen", Normal(new[] { "regen" }, 0, regen).RewardItemId); // would empty the pool
        // The same id from a scrap source is not regenerating, so it is not removed and index 0
        // prints "regen".
        Assert.Equal("regen", Normal(pool, 0, C("regen", S.HallowedScrap)).RewardItemId);
    }

    [Fact]
    public void EachErrorCode()
    {
        var none = new string[0];
        Assert.Equal(E.InvalidInputs, HallowedPrintRules.Plan(PrinterKind.Normal, null, R, 0).Error);
        Assert.Equal(E.InvalidInputs, HallowedPrintRules.Plan(PrinterKind.Normal, new[] { C("a") }, null, 0).Error);
        // The cases are a null candidate, a negative count, a whitespace id with an empty pool, a
        // negative index, and index 1 on a one-entry pool.
        foreach (var plan in new[] { Normal(R, 0, C("a"), null), Normal(R, 0, C("a"), C("b", count: -1)),
                     Normal(none, 0, C(" ")), Normal(R, -1, C("a")), Normal(R, 1, C("a")) })
            Assert.Equal(E.InvalidInputs, plan.Error); // bad input is reported before an empty pool
        // A count of 0 is not an input error (unlike -1 above); it only makes the candidate
        // unpayable.
        Assert.Equal(E.InvalidPool, Normal(none, 0, C("a", count: 0)).Error); // pool before payment
        // An empty string anywhere in the pool makes the whole pool invalid.
        Assert.Equal(E.InvalidPool, Normal(new[] { "r", "" }, 0, C("a")).Error);
    }

    [Fact]
    public void PortalCandidatesSitEitherSideOfRetreatedAnchor()
    {
        Point3 P(double x, double y, double z) => new(x, y, z);
        var pts = RewardPortalPlacement.InitialCandidates(P(1, 5, 1), P(0, 0, 1), P(1, 0, 0));
        // With the defaults, the expected points are the anchor (1,5,1) moved 2 along (0,0,1) to
        // (1,5,3), then 3.5 either way along (1,0,0): x = 1 − 3.5 = −2.5 and x = 1 + 3.5 = 4.5.
        Assert.Equal((-2.5, 5.0, 3.0, 4.5, 5.0, 3.0), (pts[0].X, pts[0].Y, pts[0].Z, pts[1].X, pts[1].Y, pts[1].Z));
        var o = P(0, 0, 0);
        // Even zero vectors give two candidates when offset is 0.1 and retreat is 0.
        Assert.Equal(2, RewardPortalPlacement.InitialCandidates(o, o, o, 0.1, 0).Length); // retreat 0 allowed
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPortalPlacement.InitialCandidates(o, o, o, offset: 0));
        // Offset must be positive, while retreat may be 0 but not negative.
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPortalPlacement.InitialCandidates(o, o, o, retreat: -0.1));
    }
}
