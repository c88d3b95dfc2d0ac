/*
 * Cauldron trade types: four quality grades, trade failure reasons with None as the default, and
 * the kind of hallowed reward.
 */
namespace VanillaPP.HexCauldron
{
    public enum Grade
    {
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    public enum TradeError
    {
        None,
        MissingIngredients,
        AmbiguousQualityScrap,
        InvalidScrapGrade,
        UnexpectedItems,
    }

    public enum RewardKind
    {
        None,
        NormalHallowed,
        QualityHallowed,
    }
}
