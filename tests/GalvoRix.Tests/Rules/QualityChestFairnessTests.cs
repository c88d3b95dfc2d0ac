// L1: QualityChestFairnessCore - pity share, proposal/completion pairing, owner choice, award dedup.
using System;
using System.Collections.Generic;
using GalvoRix.Patches;
using Xunit;

namespace GalvoRix.Tests.Rules;

public class QualityChestFairnessTests
{
    [Fact]
    public void L1_OneChestInFourWithPity()
    {
        // The argument is a seed, so runs with the same value are repeatable.
        var core = new QualityChestFairnessCore(7);
        for (int n = 1; n <= 400; n++)
        {
            var p = core.ProposeChest();
            // Each proposal is completed as spawned with the kind it proposed, so every chest
            // counts.
            core.CompleteChestSpawn(p, true, p.IsQuality);
            var (eligible, quality) = core.SuccessfulChestCounts;
            Assert.Equal(n, eligible);
            // For example, at n = 5 the quality count must be 1 or 2.
            Assert.InRange(quality, n / 4, (n + 3) / 4); // floor(n/4)..ceil(n/4)
        }
    }

    [Fact]
    public void PityForcesQualityOnceOwedShareReachesOne_FailedSpawnsDoNotCount()
    {
        var core = new QualityChestFairnessCore(3);
        // Three successful normal chests with no quality chest leave three quarters of a quality
        // chest owed.
        for (int i = 0; i < 3; i++) core.CompleteChestSpawn(core.ProposeChest(), true, false);
        var noCard = core.ProposeChest(false); // no quality card: never quality
        Assert.False(noCard.IsQuality);
        core.CompleteChestSpawn(noCard, false, true); // failed spawn records nothing
        Assert.Equal((3, 0), core.SuccessfulChestCounts);
        // This is the fourth successful chest, and 4 / 4 makes the owed share reach one, so
        // quality is forced.
        var forced = core.ProposeChest();
        Assert.True(forced.IsQuality);
        // The chest spawned as normal, so the quality chest is still owed.
        core.CompleteChestSpawn(forced, true, false); // a normal card spawned: still owed
        Assert.True(core.ProposeChest().IsQuality);
    }

    [Fact]
    public void ProposalMustBeCompletedOnceBeforeTheNext()
    {
        var core = new QualityChestFairnessCore(1);
        var first = core.ProposeChest();
        // Only one proposal may be outstanding at a time.
        Assert.Throws<InvalidOperationException>(() => core.ProposeChest());
        // default carries a serial no proposal was issued with, so completion is refused.
        Assert.False(core.CompleteChestSpawn(default, true, true)); // unknown serial
        Assert.True(core.CompleteChestSpawn(first, true, false));
        // Completing the same proposal twice is refused and records nothing.
        Assert.False(core.CompleteChestSpawn(first, true, false));
        Assert.Equal((1, 0), core.SuccessfulChestCounts);
        core.ProposeChest(); // the slot is free again
    }

    [Fact]
    public void QualityChestsGoToPlayersWithFewestAwards()
    {
        var picked = new HashSet<string>();
        bool normalReachedLeader = false;
        for (int seed = 0; seed < 60; seed++)
        {
            var core = new QualityChestFairnessCore(seed);
            // "a" starts one award ahead of the others.
            core.RecordNewQualityAward("a", "x");
            // Blank names are ignored and the duplicate "b" adds no weight. Quality chests go only
            // to the players with the fewest awards, here "b" and "c".
            picked.Add(core.ChooseOwner(new[] { "a", "b", " ", "c", "b" }, true));
            // Normal chests ignore award counts, so across the 60 seeds they reach the leader "a"
            // at least once.
            normalReachedLeader |= core.ChooseOwner(new[] { "a", "b" }, false) == "a";
        }
        // Across the seeds, both tied players are chosen.
        Assert.Equal(new HashSet<string> { "b", "c" }, picked);
        Assert.True(normalReachedLeader);
        // With no usable name left, ChooseOwner throws.
        Assert.Throws<ArgumentException>(() => new QualityChestFairnessCore(1).ChooseOwner(new[] { "", null }, true));
    }

    [Fact]
    public void AwardIdIsCountedOnce()
    {
        var core = new QualityChestFairnessCore(1);
        Assert.True(core.RecordNewQualityAward("late", "id1")); // unregistered player is added
        // Award ids are unique across all players, so the same id under another player is refused.
        Assert.False(core.RecordNewQualityAward("other", "id1"));
        Assert.False(core.RecordNewQualityAward("late", " "));
        Assert.Equal((1, 0), (core.EarnedCount("late"), core.EarnedCount("other")));
    }
}
