/*
 * Decides on the server what a printer takes as payment and what it prints, and where two
 * reward-portal spawn points sit. HallowedPrintRules.Plan validates the inventory and the reward
 * pool, filters payments that suit the printer kind, and picks one by a fixed order. It then maps
 * a caller-supplied random index onto the reward pool and returns a PrintPlan carrying an error
 * code instead of throwing. RewardPortalPlacement uses Point3 arithmetic to place two points
 * sideways from a spot moved along the forward vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VanillaPP.HallowedPrinters;

public sealed class PaymentCandidate
{
    public string ItemId { get; set; }
    public SourceKind Source { get; set; }
    public int? Grade { get; set; }
    public bool IsBossItem { get; set; }
    public bool IsEligibleHallowed { get; set; }
    public int Count { get; set; }
}

public sealed class PrintPlan
{
    public PaymentError Error { get; set; }
    public string PaymentId { get; set; }
    public int? RewardGrade { get; set; }
    public string RewardItemId { get; set; }
    public SourceKind PaymentSource { get; set; }
    public bool IsValid => Error == PaymentError.None;
}

public static class HallowedPrintRules
{
    public static PrintPlan Plan(
        PrinterKind printer,
        IEnumerable<PaymentCandidate> inventory,
        IReadOnlyList<string> eligibleNonBossRewardItemIds,
        int serverRandomIndex)
    {
        if (inventory == null || eligibleNonBossRewardItemIds == null)
            return new PrintPlan { Error = PaymentError.InvalidInputs };

        var items = inventory.ToList();
        if (items.Any(x => x == null || x.Count < 0 || string.IsNullOrWhiteSpace(x.ItemId)))
            return new PrintPlan { Error = PaymentError.InvalidInputs };
        if (eligibleNonBossRewardItemIds.Count == 0 ||
            eligibleNonBossRewardItemIds.Any(string.IsNullOrWhiteSpace))
            return new PrintPlan { Error = PaymentError.InvalidPool };

        // Normal printers accept only ungraded candidates, and other printers accept grades 0 to
        // 3. Zero-count, boss and non-eligible entries never pay.
        var paymentCandidates = items
            .Where(x => x.Count > 0 && x.IsEligibleHallowed && !x.IsBossItem &&
                        (printer == PrinterKind.Normal
                            ? !x.Grade.HasValue
                            : x.Grade.HasValue && x.Grade.Value >= 0 && x.Grade.Value <= 3))
            // Scrap payments are ordered first, then by stable item ID.
            .OrderBy(x => x.Source == SourceKind.HallowedScrap ? 0 : 1)
            .ThenBy(x => x.ItemId, StringComparer.Ordinal)
            .ToList();
        if (paymentCandidates.Count == 0)
            return new PrintPlan { Error = PaymentError.NoValidPayment };

        // The first candidate after ordering pays, so scrap always beats any other source. Among
        // equal sources the ordinal-smallest ID wins, for example "a" before "b", which makes the
        // choice independent of inventory order.
        var payment = paymentCandidates[0];
        var rewardIds = eligibleNonBossRewardItemIds
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // A regenerating payment cannot print itself back: its own ID is dropped from the pool
        // unless that would leave the pool empty.
        var validTargets = rewardIds.Where(x => x != payment.ItemId).ToList();
        if (payment.Source == SourceKind.Regenerating && validTargets.Count > 0)
            rewardIds = validTargets;

        // The index is checked against the pool as it stands after that removal. With three
        // distinct rewards, one of them the regenerating payment's ID, index 2 is rejected here
        // even though it fit the original pool.
        if (serverRandomIndex < 0 || serverRandomIndex >= rewardIds.Count)
            return new PrintPlan { Error = PaymentError.InvalidInputs };

        // The reward grade is always the payment's grade, so normal printers produce a null grade.
        return new PrintPlan
        {
            Error = PaymentError.None,
            PaymentId = payment.ItemId,
            PaymentSource = payment.Source,
            RewardGrade = payment.Grade,
            RewardItemId = rewardIds[serverRandomIndex]
        };
    }
}

public struct Point3
{
    public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X;
    public double Y;
    public double Z;
    public static Point3 operator +(Point3 a, Point3 b) => new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3 operator *(Point3 a, double k) => new Point3(a.X * k, a.Y * k, a.Z * k);
}

public static class RewardPortalPlacement
{
    // forward and right must be normalized horizontal server vectors.
    public static Point3[] InitialCandidates(
        Point3 portalPosition,
        Point3 horizontalForward,
        Point3 horizontalRight,
        double offset = 3.5,
        double retreat = 2.0)
    {
        // Offset must be positive and retreat must be non-negative.
        if (offset <= 0 || retreat < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        // The anchor moves retreat units along forward, and the two candidates sit offset units
        // either side of it along right. With the defaults the anchor is portal + 2·forward and
        // the points are ±3.5·right from it.
        var anchor = portalPosition + (horizontalForward * retreat);
        return new[]
        {
            anchor + (horizontalRight * -offset),
            anchor + (horizontalRight * offset)
        };
    }
}
