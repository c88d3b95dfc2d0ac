// L7: StageShrineState caps, HallowedBossPolicy, EliteEncounterPolicy.Choose, ExtraEncounterLedger lifecycle.
using System;
using System.Collections.Generic;
using GalvoRix.HallowedMountain;
using Xunit;
using B = GalvoRix.HallowedMountain.HallowedBossPolicy;
using K = GalvoRix.HallowedMountain.EliteKind;

namespace GalvoRix.Tests.Rules;

public class HallowedMountainTests
{
    [Fact]
    public void L7_ClearedExtraEncounterRewardsEachPlayerOnce()
    {
        var l = new ExtraEncounterLedger();
        // The && chain runs the three steps in their required order (reserve, spawn-and-boss-group
        // confirmation, boss defeat) and stops at the first refusal, which would fail the
        // assertion.
        Assert.True(l.TryReserve("e") && l.ConfirmEliteSpawnAndBossGroupRegistration("e") && l.ConfirmBossDefeated("e"));
        // Reward delivery is tracked per encounter and player, so two different players on the
        // same cleared encounter each succeed once.
        Assert.True(l.TryMarkRewardDelivered("e", "p1") && l.TryMarkRewardDelivered("e", "p2"));
        Assert.False(l.TryMarkRewardDelivered("e", "p1"));
    }

    [Fact]
    public void EncounterStepsCannotBeSkippedRepeatedOrReused()
    {
        var l = new ExtraEncounterLedger();
        // A whitespace id cannot be reserved, and confirming an id that was never reserved is
        // refused. The || form fails the assertion if any of these calls returns true.
        Assert.False(l.TryReserve(" ") || l.ConfirmEliteSpawnAndBossGroupRegistration("unknown"));
        l.TryReserve("e");
        // Reserved only: a second reservation, boss defeat and reward delivery are all refused,
        // because spawn confirmation has to come first.
        Assert.False(l.TryReserve("e") || l.ConfirmBossDefeated("e") || l.TryMarkRewardDelivered("e", "p"));
        l.ConfirmEliteSpawnAndBossGroupRegistration("e");
        // Once spawned, the encounter cannot be confirmed again or cancelled, and rewards stay
        // locked until the boss is defeated.
        Assert.False(l.ConfirmEliteSpawnAndBossGroupRegistration("e") || l.CancelUnspawned("e") ||
                     l.TryMarkRewardDelivered("e", "p"));
        l.ConfirmBossDefeated("e");
        // A defeat cannot be confirmed twice, and a whitespace player id is refused even on a
        // cleared encounter.
        Assert.False(l.ConfirmBossDefeated("e") || l.TryMarkRewardDelivered("e", " "));
        l.TryReserve("c");
        // Cancelling succeeds only for a reservation that has not been confirmed as spawned.
        Assert.True(l.CancelUnspawned("c"));
        // A cancelled id is used up for the run: it can be neither confirmed nor reserved again.
        Assert.False(l.ConfirmEliteSpawnAndBossGroupRegistration("c") || l.TryReserve("c"));
        l.ResetAtNewRun();
        // After ResetAtNewRun, both the cancelled "c" and the completed "e" can be reserved again.
        Assert.True(l.TryReserve("c") && l.TryReserve("e"));
    }

    [Fact]
    public void ShrineActivationsCappedAndDeduplicatedPerStage()
    {
        var s = new StageShrineState("run", "s1");
        // A cap of 0 or a whitespace shrine id refuses activation.
        Assert.False(s.TryActivate("a", 0) || s.TryActivate(" ", 3));
        Assert.True(s.TryActivate("a", 3) && s.TryActivate("b", 3) && s.TryActivate("c", 3));
        // "a" is refused even under a cap of 5 while only 3 activations exist, so repeats are
        // blocked per shrine id and not only by the count. "d" is refused because the cap of 3 is
        // reached.
        Assert.False(s.TryActivate("a", 5) || s.TryActivate("d", 3));
        // Refused calls leave the count unchanged.
        Assert.Equal(3, s.Activations);
        Assert.True(s.TryMarkRewardDelivered("r"));
        // A reward id is delivered at most once per stage, and an empty id is refused.
        Assert.False(s.TryMarkRewardDelivered("r") || s.TryMarkRewardDelivered(""));
        s.StartNextStage("s2");
        Assert.Equal(0, s.Activations);
        // The new stage clears both the shrine ids and the reward ids, so "a" and "r" succeed
        // again.
        Assert.True(s.TryActivate("a", 3) && s.TryMarkRewardDelivered("r"));
    }

    [Fact]
    public void BossAndElitePolicies()
    {
        var seen = new HashSet<BossOption>();
        for (int seed = 0; seed < 30; seed++) seen.Add(B.SelectStandardBoss(new Random(seed)));
        // Over seeds 0 to 29, SelectStandardBoss returns only these two bosses, and each of them
        // appears at least once.
        Assert.Equal(new HashSet<BossOption> { BossOption.LynxTotem, BossOption.Shruum }, seen);
        Assert.Throws<ArgumentNullException>(() => B.SelectStandardBoss(null));
        Assert.Equal((0, 2), (B.AdditionalBossCount(-1), B.AdditionalBossCount(2)));
        // The reward count is the product of the two arguments (3 × 2 = 6). A negative value in
        // either argument gives 0.
        Assert.Equal((6, 0, 0), (B.RewardCountForPlayer(3, 2), B.RewardCountForPlayer(-3, 2), B.RewardCountForPlayer(3, -2)));
        // The multiplication is checked: int.MaxValue × 2 throws instead of wrapping to a negative
        // count.
        Assert.Throws<OverflowException>(() => B.RewardCountForPlayer(int.MaxValue, 2));

        // Elites: only confirmed pairs; Stygian only when allowed; null when nothing fits.
        var rng = new Random(1);
        Func<BossOption, K, bool> stygian = (b, e) => e == K.Stygian;
        // Without the third argument set to true, Stygian pairs are excluded. Since the predicate
        // accepts only Stygian pairs, no pair is left and Choose returns null.
        Assert.Null(EliteEncounterPolicy.Choose(rng, stygian));
        Assert.Null(EliteEncounterPolicy.Choose(rng, (b, e) => false, true));
        Assert.Equal(K.Stygian, EliteEncounterPolicy.Choose(rng, stygian, true).Elite);
        // When the predicate accepts exactly one boss and elite pair, that pair is returned
        // whatever the random source yields.
        var c = EliteEncounterPolicy.Choose(rng, (b, e) => b == BossOption.Shruum && e == K.Glacial);
        Assert.Equal((BossOption.Shruum, K.Glacial), (c.Boss, c.Elite));
        Assert.Throws<ArgumentNullException>(() => EliteEncounterPolicy.Choose(null, (b, e) => true));
        Assert.Throws<ArgumentNullException>(() => EliteEncounterPolicy.Choose(rng, null));
    }
}
