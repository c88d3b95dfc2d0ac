/*
 * Validates single item-to-scrap conversions, checks whether a graded payment matches a graded
 * reward, and guards printer commits against repeats. ScrapConversionCore.Plan and
 * ScrapPaymentMatch are pure checks that return status codes or false.
 * PrinterTransactionCore.Commit runs a payment-then-reward sequence through caller-supplied
 * callbacks, while PrinterTransactionLedger tracks each transaction ID as pending, committed or
 * uncertain. Only one ID may be pending or uncertain at a time, so an uncertain transaction blocks
 * the printer until Reconcile clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VanillaPP.Scrap;

public sealed class ScrapInput
{
    public string ItemId { get; set; }
    public ScrapFamily? Family { get; set; }
    public int? Grade { get; set; }
    public bool IsBoss { get; set; }
    public int Count { get; set; }
}

public sealed class ScrapConversion
{
    public ConversionStatus Status { get; set; }
    public ScrapFamily Family { get; set; }
    public int? Grade { get; set; }
    public int Count { get; set; }

    public bool IsValid => Status == ConversionStatus.Ok;

    // The complete conversion contains no reward, chest, item spawn, or count
    // handle, so it cannot award a new quality award or suppress remaining awards.
    public bool CountsAsNewQualityAward => false;
}

public static class ScrapConversionCore
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins. For example, a boss item with count
    /// 0 reports InvalidQuantity, not BossExcluded.
    /// </summary>
    public static ScrapConversion Plan(ScrapInput input)
    {
        if (input == null || string.IsNullOrWhiteSpace(input.ItemId))
            return new ScrapConversion { Status = ConversionStatus.InvalidInput };
        if (input.Count <= 0)
            return new ScrapConversion
                { Status = ConversionStatus.InvalidQuantity };
        // Enum.IsDefined rejects integer values cast to ScrapFamily that match no declared member.
        if (input.Family == null ||
            !Enum.IsDefined(typeof(ScrapFamily), input.Family.Value))
            return new ScrapConversion
                { Status = ConversionStatus.UnknownCategory };
        if (input.IsBoss)
            return new ScrapConversion
                { Status = ConversionStatus.BossExcluded };
        // A null grade passes as ungraded; only a present grade outside 0 to 3 fails.
        if (input.Grade != null && (input.Grade < 0 || input.Grade > 3))
            return new ScrapConversion
                { Status = ConversionStatus.InvalidGrade };
        return new ScrapConversion
        {
            Status = ConversionStatus.Ok,
            Family = input.Family.Value,
            Grade = input.Grade,
            Count = input.Count
        };
    }
}

public static class ScrapPaymentMatch
{
    public static bool CanPayHallowed(
        int? paymentGrade,
        int? rewardGrade,
        ScrapFamily family)
    {
        if (family != ScrapFamily.Hallowed) return false;
        if (paymentGrade != null && (paymentGrade < 0 || paymentGrade > 3))
            return false;
        if (rewardGrade != null && (rewardGrade < 0 || rewardGrade > 3))
            return false;
        // Grades must match exactly, so two nulls match but null against grade 0 does not.
        return paymentGrade == rewardGrade;
    }
}

// One authoritative coordinator per printer. It is deliberately independent of
// Unity interactor identity. A transaction holds exclusive ownership until its
// dependencies and every side-effect result are known.
public sealed class PrinterTransactionLedger
{
    /// <summary>
    /// IDs whose payment and reward both succeeded, or that Reconcile proved committed. They stay
    /// duplicates until ResetForNewRun.
    /// </summary>
    private readonly HashSet<string> committed =
        new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one ID, and only while Commit is running its callbacks.
    /// </summary>
    private readonly HashSet<string> pending =
        new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// IDs whose outcome is unknown because a callback threw. Each one blocks new reservations
    /// until it is reconciled.
    /// </summary>
    private readonly HashSet<string> uncertain =
        new HashSet<string>(StringComparer.Ordinal);

    internal bool TryReserve(string id)
    {
        // Any pending or uncertain ID makes the printer busy, so transactions run strictly one at
        // a time.
        if (IsDuplicate(id) || pending.Count != 0 || uncertain.Count != 0)
            return false;
        return pending.Add(id);
    }

    internal void Release(string id) => pending.Remove(id);

    internal void Quarantine(string id)
    {
        pending.Remove(id);
        uncertain.Add(id);
    }

    /// <summary>
    /// Returns false for an ID that is not uncertain. A proven commit moves the ID to committed so
    /// it stays a duplicate; otherwise the ID is forgotten and may be retried.
    /// </summary>
    public bool Reconcile(string id, bool provenCommitted)
    {
        if (!uncertain.Remove(id)) return false;
        if (provenCommitted) committed.Add(id);
        return true;
    }

    /// <summary>
    /// Blank IDs count as duplicates, so they can never be reserved.
    /// </summary>
    public bool IsDuplicate(string serverTransactionId) =>
        string.IsNullOrWhiteSpace(serverTransactionId) ||
        committed.Contains(serverTransactionId) ||
        pending.Contains(serverTransactionId) ||
        uncertain.Contains(serverTransactionId);

    public bool RecordCommitted(string serverTransactionId) =>
        !string.IsNullOrWhiteSpace(serverTransactionId) &&
        committed.Add(serverTransactionId);

    public void ResetForNewRun()
    {
        // Refuses while a commit is running. Uncertain IDs are dropped along with committed ones,
        // which unblocks the printer.
        if (pending.Count != 0)
            throw new InvalidOperationException("Transaction in progress");
        committed.Clear();
        uncertain.Clear();
    }
}

public static class PrinterTransactionCore
{
    public static PrintCommitResult Commit(
        string transactionId,
        PrinterTransactionLedger ledger,
        Func<bool> paymentStillAvailable,
        Func<bool> removePayment,
        Func<bool> awardReward,
        Action restorePayment)
    {
        if (ledger == null || string.IsNullOrWhiteSpace(transactionId) ||
            paymentStillAvailable == null || removePayment == null ||
            awardReward == null || restorePayment == null)
            return PrintCommitResult.InvalidTransaction;
        // An ID found in any of the three sets reports AlreadyCommitted, even if it is only
        // pending or uncertain.
        if (ledger.IsDuplicate(transactionId))
            return PrintCommitResult.AlreadyCommitted;
        if (!ledger.TryReserve(transactionId))
            return PrintCommitResult.Busy;

        try
        {
            // If availability fails, nothing has been removed. If removal returns false, the
            // payment is treated as untouched and is not restored.
            if (!paymentStillAvailable() || !removePayment())
                return PrintCommitResult.PaymentUnavailable;
            if (!awardReward())
            {
                // When the reward fails, the payment is restored and the ID is not recorded, so
                // the same ID can be retried.
                restorePayment();
                return PrintCommitResult.RewardFailed;
            }
            ledger.RecordCommitted(transactionId);
            return PrintCommitResult.Success;
        }
        catch
        {
            // A failure may occur after mutation began; the transaction is kept
            // as uncertain until it is reconciled.
            ledger.Quarantine(transactionId);
            return PrintCommitResult.NeedsReconciliation;
        }
        finally
        {
            // Also runs after Quarantine, which has already moved the ID, so there it removes
            // nothing. On every other path it frees the pending slot.
            ledger.Release(transactionId);
        }
    }
}
