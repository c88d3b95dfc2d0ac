// L6: ScrapConversionCore.Plan check order, ScrapPaymentMatch, PrinterTransactionCore.Commit and ledger.
using System;
using VanillaPP.Scrap;
using Xunit;
using R = VanillaPP.Scrap.PrintCommitResult;
using St = VanillaPP.Scrap.ConversionStatus;

namespace GalvoRix.Tests.Rules;

public class ScrapTransactionTests
{
    /// <summary>
    /// Returns only the status, since these cases test the order of the checks.
    /// </summary>
    static St Conv(string id, int n, ScrapFamily? f, bool boss = false, int? g = null) =>
        ScrapConversionCore.Plan(new ScrapInput { ItemId = id, Count = n, Family = f, IsBoss = boss, Grade = g }).Status;

    /// <summary>
    /// Any step left null defaults to success and restore to a no-op, so each test fails just the
    /// step it probes.
    /// </summary>
    static R Commit(PrinterTransactionLedger l, string id, Func<bool> avail = null,
        Func<bool> remove = null, Func<bool> award = null, Action restore = null) =>
        PrinterTransactionCore.Commit(id, l, avail ?? (() => true), remove ?? (() => true),
            award ?? (() => true), restore ?? (() => { }));

    [Fact]
    public void L6_HallowedScrapConvertsAndPaysOncePerTransaction()
    {
        var c = ScrapConversionCore.Plan(new ScrapInput { ItemId = "i", Family = ScrapFamily.Hallowed, Grade = 3, Count = 2 });
        // A valid conversion passes the family, grade and count through unchanged.
        Assert.Equal((St.Ok, ScrapFamily.Hallowed, (int?)3, 2), (c.Status, c.Family, c.Grade, c.Count));
        Assert.True(ScrapPaymentMatch.CanPayHallowed(c.Grade, 3, c.Family));
        var l = new PrinterTransactionLedger();
        int removed = 0;
        Func<bool> remove = () => ++removed > 0;
        // The second commit of "t" is a duplicate and does not call remove again, so removed stays
        // 1.
        Assert.Equal((R.Success, R.AlreadyCommitted), (Commit(l, "t", remove: remove), Commit(l, "t", remove: remove)));
        Assert.Equal(1, removed);
    }

    [Fact]
    public void ConversionChecksRunInFixedOrder_AndHallowedMatchIsExact()
    {
        Assert.Equal(St.InvalidInput, ScrapConversionCore.Plan(null).Status);
        Assert.Equal(St.InvalidInput, Conv(" ", 0, null, true, 9)); // later checks would fail too
        Assert.Equal(St.InvalidQuantity, Conv("a", 0, null, true, 9));
        // The remaining checks then run in this order: category, boss exclusion, grade.
        Assert.Equal(St.UnknownCategory, Conv("a", 1, null, true, 9));
        // An enum value outside the defined families counts as an unknown category.
        Assert.Equal(St.UnknownCategory, Conv("a", 1, (ScrapFamily)5));
        // Boss exclusion is reported before the out-of-range grade 9.
        Assert.Equal(St.BossExcluded, Conv("a", 1, ScrapFamily.Void, true, 9));
        Assert.Equal(St.InvalidGrade, Conv("a", 1, ScrapFamily.Void, g: 4));
        Assert.Equal(St.InvalidGrade, Conv("a", 1, ScrapFamily.Void, g: -1));
        Assert.Equal(St.Ok, Conv("a", 1, ScrapFamily.Void)); // null grade is ungraded

        Func<int?, int?, bool> pay = (p, r) => ScrapPaymentMatch.CanPayHallowed(p, r, ScrapFamily.Hallowed);
        Assert.True(pay(null, null));
        // Null matches only null. Grades must be equal and in range, so 4 and −1 fail even against
        // themselves, and the family must be Hallowed.
        Assert.False(pay(null, 0) || pay(1, 2) || pay(4, 4) || pay(-1, -1) ||
                     ScrapPaymentMatch.CanPayHallowed(1, 1, ScrapFamily.Void));
    }

    [Fact]
    public void InvalidOrFailedCommitLeavesIdRetryable()
    {
        var l = new PrinterTransactionLedger();
        int restored = 0, removes = 0;
        // A whitespace id and a null ledger are both refused before any callback runs.
        Assert.Equal(R.InvalidTransaction, Commit(l, " "));
        Assert.Equal(R.InvalidTransaction, Commit(null, "t"));
        // When availability fails, remove is never called.
        Assert.Equal(R.PaymentUnavailable, Commit(l, "t", () => false, () => ++removes > 0));
        // A failed remove means nothing was taken, so restore is not called.
        Assert.Equal(R.PaymentUnavailable, Commit(l, "t", remove: () => false, restore: () => restored++));
        Assert.Equal((0, 0), (removes, restored)); // nothing removed, nothing restored
        // Award fails after the removal, so restore puts the payment back exactly once.
        Assert.Equal(R.RewardFailed, Commit(l, "t", award: () => false, restore: () => restored++));
        Assert.Equal(1, restored);
        // None of the failures above recorded "t", so it still commits.
        Assert.Equal(R.Success, Commit(l, "t"));
    }

    [Fact]
    public void PendingOrUncertainIdBlocksPrinterUntilReconcileOrReset()
    {
        var l = new PrinterTransactionLedger();
        (R other, R same) nested = default;
        Assert.Equal(R.Success, Commit(l, "a", award: () =>
        {
            // While "a" is still awarding, another id is Busy, "a" itself is already a duplicate,
            // and the reset below throws.
            nested = (Commit(l, "b"), Commit(l, "a"));
            Assert.Throws<InvalidOperationException>(() => l.ResetForNewRun());
            return true;
        }));
        Assert.Equal((R.Busy, R.AlreadyCommitted), nested);

        // An exception in award leaves "x" uncertain instead of failed.
        Assert.Equal(R.NeedsReconciliation, Commit(l, "x", award: () => throw new Exception()));
        // An uncertain id blocks every other commit.
        Assert.Equal(R.Busy, Commit(l, "y"));
        // While uncertain, "x" is treated as a duplicate, which prevents paying twice.
        Assert.Equal(R.AlreadyCommitted, Commit(l, "x"));
        // "y" was never uncertain, so there is nothing to reconcile.
        Assert.False(l.Reconcile("y", false));
        Assert.True(l.Reconcile("x", false)); // not committed: forgotten, may retry
        Assert.Equal(R.Success, Commit(l, "x"));
        // An exception during remove also leaves the id uncertain.
        Commit(l, "z", remove: () => throw new Exception());
        Assert.True(l.Reconcile("z", true));  // proven committed: stays a duplicate
        Assert.Equal(R.AlreadyCommitted, Commit(l, "z"));

        // The result is not checked. The reset that follows does not throw here, unlike the one
        // during the pending award.
        Commit(l, "u", () => throw new Exception());
        l.ResetForNewRun(); // forgets committed and uncertain IDs
        Assert.Equal((R.Success, R.Success), (Commit(l, "z"), Commit(l, "u")));
    }
}
