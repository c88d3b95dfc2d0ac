// L5: TradePlan.Evaluate (normal and quality trades, error order) and HexQualityRules bounds.
using System;
using VanillaPP.HexCauldron;
using Xunit;
using E = VanillaPP.HexCauldron.TradeError;

namespace GalvoRix.Tests.Rules;

public class HexCauldronTests
{
    /// <summary>
    /// Maps the short arguments onto a TradeInput so that each case fits on one line.
    /// </summary>
    static TradePlan Eval(int hexes, int scrap = 0, int? grade = null, int bad = 0) => TradePlan.Evaluate(new TradeInput
        { EligibleHexCount = hexes, MatchingCategoryQualityScrapCount = scrap, QualityScrapGrade = grade, IneligibleInputCount = bad });

    /// <summary>
    /// Collects every plan field into a tuple, so one assertion checks the whole outcome.
    /// </summary>
    static (E, RewardKind, int, bool, Grade?) Sum(TradePlan p) =>
        (p.Error, p.Reward, p.HexesToConsume, p.ConsumeOneScrap, p.RewardGrade);

    [Fact]
    public void L5_SevenHexesOrSixPlusOneQualityScrap()
    {
        // With 9 hexes and no scrap, the normal trade consumes exactly 7 and leaves 2 unused.
        Assert.Equal((E.None, RewardKind.NormalHallowed, 7, false, null), Sum(Eval(9)));
        // With 8 hexes and one grade-2 scrap, the quality trade uses 6 hexes plus that scrap.
        // Grade 2 maps to Epic, between Uncommon at 0 and Legendary at 3.
        Assert.Equal((E.None, RewardKind.QualityHallowed, 6, true, Grade.Epic), Sum(Eval(8, 1, 2)));
    }

    [Fact]
    public void EachTradeErrorInCheckOrder()
    {
        // A null input throws instead of returning an error code.
        Assert.Throws<ArgumentNullException>(() => TradePlan.Evaluate(null));
        // Any ineligible input fails the trade, even with enough hexes.
        Assert.Equal(E.UnexpectedItems, Eval(7, bad: 1).Error);
        // A negative count also counts as unexpected, and this check runs before the scrap grade
        // is looked at.
        Assert.Equal(E.UnexpectedItems, Eval(-1, 1, 0).Error);
        Assert.Equal(E.UnexpectedItems, Eval(7, -1).Error);
        // Two scraps are ambiguous. This is reported before the out-of-range grade 9 or the
        // missing hexes.
        Assert.Equal(E.AmbiguousQualityScrap, Eval(0, 2, 9).Error);
        Assert.Equal(E.InvalidScrapGrade, Eval(0, 1, null).Error);
        Assert.Equal(E.InvalidScrapGrade, Eval(6, 1, -1).Error);
        Assert.Equal(E.InvalidScrapGrade, Eval(6, 1, 4).Error);
        // The grade-3 scrap is valid, but 5 hexes fall one short of the 6 a quality trade needs.
        Assert.Equal(E.MissingIngredients, Eval(5, 1, 3).Error);
        // Six hexes with no scrap meet neither trade, and the plan zeroes the reward and all
        // consumption.
        Assert.Equal((E.MissingIngredients, RewardKind.None, 0, false, null), Sum(Eval(6)));
    }

    [Fact]
    public void QualityHexBelowFifteenPercent_RollsAndGradesRangeChecked()
    {
        Assert.True(HexQualityRules.IsQualityHex(0.0) && HexQualityRules.IsQualityHex(0.1499999));
        // The 15% bound is exclusive.
        Assert.False(HexQualityRules.IsQualityHex(0.15));
        // Rolls must lie in [0, 1): 1.0 and NaN are rejected along with negatives.
        foreach (var roll in new[] { -0.01, 1.0, double.NaN })
            Assert.Throws<ArgumentOutOfRangeException>(() => HexQualityRules.IsQualityHex(roll));
        Assert.Equal((Grade.Uncommon, Grade.Legendary), (HexQualityRules.ValidateQualityGrade(0), HexQualityRules.ValidateQualityGrade(3)));
        foreach (var g in new[] { -1, 4 })
            Assert.Throws<ArgumentOutOfRangeException>(() => HexQualityRules.ValidateQualityGrade(g));
    }
}
