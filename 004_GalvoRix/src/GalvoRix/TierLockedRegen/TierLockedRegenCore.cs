/*
 * Tracks the once-per-stage use of regenerating scrap stacks and decides which payments they may
 * make. RegenStack is an immutable value, so Consume and OnStageBegin return new copies with a
 * changed state and the caller must store the result back. CanPay accepts only available stacks
 * whose pool and grade are defined enum values.
 */
using System;

namespace GalvoRix.TierLockedRegen;

public struct RegenStack
{
    public readonly ItemPool Pool;
    public readonly QualityGrade Grade;
    public readonly RegenState State;

    public RegenStack(ItemPool pool, QualityGrade grade, RegenState state)
    {
        Pool = pool; Grade = grade; State = state;
    }
}

public static class TierLockedRegenCore
{
    // The caller must make this transition atomically with removal from the slot.
    public static RegenStack Consume(RegenStack stack)
    {
        // Consuming a stack twice in the same stage throws instead of returning a stack.
        if (stack.State != RegenState.Available)
            throw new InvalidOperationException(
                "Regenerating Scrap has already been used on this stage.");
        return new RegenStack(stack.Pool, stack.Grade, RegenState.Consumed);
    }

    // One availability transition per owned stack on StageBegin.
    public static RegenStack OnStageBegin(RegenStack stack) =>
        new RegenStack(stack.Pool, stack.Grade, RegenState.Available);

    public static bool CanPay(RegenStack stack, PaymentTarget target,
        QualityGrade targetGrade)
    {
        if (!Enum.IsDefined(typeof(ItemPool), stack.Pool) ||
            !Enum.IsDefined(typeof(QualityGrade), stack.Grade) ||
            !Enum.IsDefined(typeof(QualityGrade), targetGrade))
            return false;
        if (stack.State != RegenState.Available) return false;
        // Void-pool stacks pay only void printers or cauldrons, and only at exactly the target
        // grade.
        if (stack.Pool == ItemPool.Void)
            return stack.Grade == targetGrade &&
                   (target == PaymentTarget.VoidPoolPrinter ||
                    target == PaymentTarget.VoidPoolCauldron);
        // For other pools, normal printers take only normal-grade scrap for a normal target, and
        // quality printers take a matching non-normal grade. Every other target fails.
        if (target == PaymentTarget.HallowedNormalPrinter)
            return stack.Grade == QualityGrade.Normal &&
                   targetGrade == QualityGrade.Normal;
        return target == PaymentTarget.HallowedQualityPrinter &&
               stack.Grade != QualityGrade.Normal &&
               stack.Grade == targetGrade;
    }

    public static bool IsEligibleLootPool(
        ItemPool itemPool,
        ItemPool rewardPool) => itemPool == rewardPool;

    /// <summary>
    /// Grants no additional charges for any grade.
    /// </summary>
    public static int AdditionalChargesForGrade(QualityGrade grade) => 0;
}
