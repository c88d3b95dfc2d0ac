/*
 * Status codes for scrap conversion and printer commits; Ok and Success come first, so each is its
 * enum's default value.
 */
namespace VanillaPP.Scrap
{
    public enum ScrapFamily { Void, Hallowed }

    public enum ConversionStatus
    {
        Ok,
        InvalidInput,
        UnknownCategory,
        BossExcluded,
        InvalidQuantity,
        InvalidGrade
    }

    public enum PrintCommitResult
    {
        Success,
        InvalidTransaction,
        AlreadyCommitted,
        PaymentUnavailable,
        RewardFailed,
        Busy,
        NeedsReconciliation
    }
}
