// L3: TierLockedRegenCore - once-per-stage use, stage refresh, payment targets and grades, loot pool.
using GalvoRix.TierLockedRegen;
using Xunit;
using static GalvoRix.TierLockedRegen.ItemPool;
using static GalvoRix.TierLockedRegen.PaymentTarget;
using static GalvoRix.TierLockedRegen.QualityGrade;

namespace GalvoRix.Tests.Rules;

/// <summary>
/// Each call here takes a RegenStack and returns either a new stack or a verdict, so the test
/// carries state forward by reassigning stack.
/// </summary>
public class TierLockedRegenTests
{
    [Fact]
    public void L3_RegenScrapPaysOncePerStage()
    {
        // Consuming an Available stack yields one that cannot pay, even with the exact printer and
        // grade that the same stack pays with once it is refreshed.
        var stack = TierLockedRegenCore.Consume(new RegenStack(Hallowed, Rare, RegenState.Available));
        Assert.False(TierLockedRegenCore.CanPay(stack, HallowedQualityPrinter, Rare));
        var used = stack;
        // A second Consume on an already-used stack throws instead of consuming it again.
        Assert.Throws<System.InvalidOperationException>(() => TierLockedRegenCore.Consume(used));
        // OnStageBegin sets the state back to Available and keeps the pool and grade exactly as
        // they were.
        stack = TierLockedRegenCore.OnStageBegin(stack);
        Assert.Equal((Hallowed, Rare, RegenState.Available), (stack.Pool, stack.Grade, stack.State));
        Assert.True(TierLockedRegenCore.CanPay(stack, HallowedQualityPrinter, Rare));
        // The stack's pool and the loot pool must match: Void with Void passes, and Void with
        // Hallowed fails.
        Assert.True(TierLockedRegenCore.IsEligibleLootPool(Void, Void));
        Assert.False(TierLockedRegenCore.IsEligibleLootPool(Void, Hallowed));
    }

    /// <summary>
    /// Each row gives the stack's pool and grade, the payment target, the grade offered to that
    /// target, and the expected verdict; the stack is always Available, so only the target and
    /// grades decide the result.
    /// </summary>
    [Theory]
    // Void stacks: void printer or cauldron, exact grade.
    [InlineData(Void, Epic, VoidPoolPrinter, Epic, true)]
    [InlineData(Void, Normal, VoidPoolCauldron, Normal, true)]
    [InlineData(Void, Epic, VoidPoolPrinter, Rare, false)]
    [InlineData(Void, Normal, HallowedNormalPrinter, Normal, false)]
    // Hallowed stacks: normal printer Normal for Normal; quality printer a matching quality grade.
    [InlineData(Hallowed, Normal, HallowedNormalPrinter, Normal, true)]
    [InlineData(Hallowed, Normal, HallowedNormalPrinter, Uncommon, false)]
    [InlineData(Hallowed, Uncommon, HallowedNormalPrinter, Normal, false)]
    [InlineData(Hallowed, Legendary, HallowedQualityPrinter, Legendary, true)]
    [InlineData(Hallowed, Normal, HallowedQualityPrinter, Normal, false)]
    [InlineData(Hallowed, Rare, HallowedQualityPrinter, Epic, false)]
    [InlineData(Hallowed, Rare, HallowedCauldron, Rare, false)]
    // Undefined enum values are refused.
    [InlineData((ItemPool)7, Normal, HallowedNormalPrinter, Normal, false)]
    [InlineData(Void, (QualityGrade)9, VoidPoolPrinter, (QualityGrade)9, false)]
    [InlineData(Hallowed, Rare, HallowedQualityPrinter, (QualityGrade)(-2), false)]
    public void CanPayByTargetAndGrade(ItemPool pool, QualityGrade grade, PaymentTarget target, QualityGrade targetGrade, bool expected) =>
        Assert.Equal(expected, TierLockedRegenCore.CanPay(new RegenStack(pool, grade, RegenState.Available), target, targetGrade));
}
