/*
 * Evaluates a cauldron trade from ingredient counts and decides whether a hex is quality.
 * TradePlan.Evaluate returns either a plan naming the reward, the hexes to consume and whether one
 * scrap is used, or a plan with only an error set; it consumes nothing itself. HexQualityRules
 * tests a caller-supplied roll against a fixed probability and keeps grades within 0 to 3.
 */
using System;

namespace VanillaPP.HexCauldron;

public sealed class TradeInput
{
    public int EligibleHexCount { get; set; }
    public int MatchingCategoryQualityScrapCount { get; set; }
    public int? QualityScrapGrade { get; set; }
    public int IneligibleInputCount { get; set; }
}

public sealed class TradePlan
{
    public TradeError Error { get; private set; }
    public RewardKind Reward { get; private set; }
    public int HexesToConsume { get; private set; }
    public bool ConsumeOneScrap { get; private set; }
    public Grade? RewardGrade { get; private set; }

    private TradePlan() { }

    public static TradePlan Evaluate(TradeInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        var plan = new TradePlan();
        // Any ineligible item or negative count rejects the whole trade.
        if (input.IneligibleInputCount != 0 ||
            input.EligibleHexCount < 0 ||
            input.MatchingCategoryQualityScrapCount < 0)
            return Failed(TradeError.UnexpectedItems);
        // Exactly one matching scrap selects the quality trade; two or more are ambiguous.
        if (input.MatchingCategoryQualityScrapCount > 1)
            return Failed(TradeError.AmbiguousQualityScrap);
        if (input.MatchingCategoryQualityScrapCount == 1)
        {
            if (input.QualityScrapGrade == null ||
                input.QualityScrapGrade < 0 || input.QualityScrapGrade > 3)
                return Failed(TradeError.InvalidScrapGrade);
            // The quality trade takes six hexes plus the scrap, and the reward takes the scrap's
            // grade. For example, grade-2 scrap with 8 hexes consumes 6 hexes and yields grade 2.
            if (input.EligibleHexCount < 6) return Failed(TradeError.MissingIngredients);
            plan.Reward = RewardKind.QualityHallowed;
            plan.RewardGrade = (Grade)input.QualityScrapGrade.Value;
            plan.HexesToConsume = 6;
            plan.ConsumeOneScrap = true;
            return plan;
        }
        // Without scrap the normal trade needs seven hexes, and any extra hexes are left
        // unconsumed.
        if (input.EligibleHexCount < 7) return Failed(TradeError.MissingIngredients);
        plan.Reward = RewardKind.NormalHallowed;
        plan.HexesToConsume = 7;
        return plan;
    }

    private static TradePlan Failed(TradeError reason) => new TradePlan { Error = reason };
}

public static class HexQualityRules
{
    public const double Probability = 0.15;

    public static bool IsQualityHex(double serverRandomRoll)
    {
        if (double.IsNaN(serverRandomRoll) || serverRandomRoll < 0 || serverRandomRoll >= 1)
            throw new ArgumentOutOfRangeException(nameof(serverRandomRoll));
        // Rolls in [0, 0.15) are quality, so a roll of exactly 0.15 is not.
        return serverRandomRoll < Probability;
    }

    public static Grade CleansedRewardGrade(Grade cursedHexGrade)
    {
        return cursedHexGrade;
    }

    public static Grade ValidateQualityGrade(int qualityModGrade)
    {
        if (qualityModGrade < 0 || qualityModGrade > 3)
            throw new ArgumentOutOfRangeException(nameof(qualityModGrade));
        return (Grade)qualityModGrade;
    }
}
