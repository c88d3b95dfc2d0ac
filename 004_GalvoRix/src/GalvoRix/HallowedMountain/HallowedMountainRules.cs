/*
 * Holds the server-side rules for shrines that summon extra bosses: per-stage activation caps,
 * which boss and elite to spawn, how many rewards each player gets, and the lifecycle of each
 * extra encounter. StageShrineState counts distinct activations and delivered rewards per stage
 * and clears both on a new stage or run. HallowedBossPolicy and EliteEncounterPolicy pick from a
 * fixed boss list using a caller-supplied Random, with the elite choice filtered by a
 * compatibility callback. ExtraEncounterLedger moves each encounter ID from reserved to spawned,
 * then to cleared or cancelled, and credits each player at most once per cleared encounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoRix.HallowedMountain;

/// <summary>
/// Default settings are a 5% replacement chance, up to three activations per stage, and one reward
/// per activation per player.
/// </summary>
public sealed class ShrineConfig
{
    public double ReplacementChance = 0.05;
    public bool AllowSpecialBosses;
    public int MaxActivationsPerStage = 3;
    public int HallowedRewardPerActivationPerPlayer = 1;
    public bool AwardQuality = true;
}

public sealed class StageShrineState
{
    private readonly HashSet<string> activationIds = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> deliveredRewardIds = new HashSet<string>(StringComparer.Ordinal);

    public string RunId { get; private set; }
    public string StageId { get; private set; }
    public int Activations => activationIds.Count;

    public StageShrineState(string runId, string stageId)
    {
        RunId = runId;
        StageId = stageId;
    }

    public bool TryActivate(string activationId, int cap)
    {
        if (string.IsNullOrWhiteSpace(activationId) || cap < 1) return false;
        // A full cap or a repeated ID is refused, so a retried activation never counts twice. With
        // cap 3, a fourth distinct ID fails.
        if (activationIds.Count >= cap || activationIds.Contains(activationId)) return false;
        return activationIds.Add(activationId);
    }

    /// <summary>
    /// A repeated reward ID returns false, which lets the caller skip a duplicate delivery within
    /// the stage.
    /// </summary>
    public bool TryMarkRewardDelivered(string uniqueRewardId) =>
        !string.IsNullOrWhiteSpace(uniqueRewardId) && deliveredRewardIds.Add(uniqueRewardId);

    public void StartNextStage(string stageId)
    {
        StageId = stageId;
        activationIds.Clear();
        deliveredRewardIds.Clear();
    }

    /// <summary>
    /// Sets the run ID, then clears both sets through StartNextStage.
    /// </summary>
    public void StartNewRun(string runId, string stageId)
    {
        RunId = runId;
        StartNextStage(stageId);
    }
}

// This policy intentionally contains no quality-chest type.
public static class HallowedBossPolicy
{
    public static readonly BossOption[] DefaultCandidates =
    {
        BossOption.LynxTotem,
        BossOption.Shruum
    };

    public static bool IsDefaultEligible(BossOption boss) =>
        DefaultCandidates.Contains(boss);

    public static BossOption SelectStandardBoss(Random random)
    {
        if (random == null) throw new ArgumentNullException(nameof(random));
        // Uniform pick between the default bosses.
        return DefaultCandidates[random.Next(DefaultCandidates.Length)];
    }

    /// <summary>
    /// One extra boss per successful activation; negative counts clamp to zero.
    /// </summary>
    public static int AdditionalBossCount(int successfulActivations) =>
        Math.Max(0, successfulActivations);

    /// <summary>
    /// Negative inputs clamp to zero before multiplying, and checked arithmetic throws
    /// OverflowException instead of wrapping. For example, 3 activations × 1 reward gives 3.
    /// </summary>
    public static int RewardCountForPlayer(int activations, int rewardsPerActivation) =>
        checked(Math.Max(0, activations) * Math.Max(0, rewardsPerActivation));
}

public sealed class EliteBossCandidate
{
    public BossOption Boss { get; private set; }
    public EliteKind Elite { get; private set; }

    public EliteBossCandidate(BossOption boss, EliteKind elite)
    {
        Boss = boss;
        Elite = elite;
    }
}

public static class EliteEncounterPolicy
{
    public static readonly EliteKind[] Preferred =
    {
        EliteKind.Blazing,
        EliteKind.Glacial,
        EliteKind.Overloading,
        EliteKind.Malachite,
        EliteKind.Celestine,
        EliteKind.Perfected
    };

    public static EliteBossCandidate Choose(
        Random random,
        Func<BossOption, EliteKind, bool> confirmedCompatible,
        bool allowSpecialElite = false)
    {
        if (random == null) throw new ArgumentNullException(nameof(random));
        if (confirmedCompatible == null)
            throw new ArgumentNullException(nameof(confirmedCompatible));
        var candidates = new List<EliteBossCandidate>();
        // Every compatible boss-elite pair becomes one equally weighted candidate, so a boss with
        // more compatible elites is picked more often. Stygian joins only when it is allowed and
        // confirmed.
        foreach (var boss in HallowedBossPolicy.DefaultCandidates)
        {
            foreach (var elite in Preferred)
                if (confirmedCompatible(boss, elite))
                    candidates.Add(new EliteBossCandidate(boss, elite));
            if (allowSpecialElite &&
                confirmedCompatible(boss, EliteKind.Stygian))
                candidates.Add(new EliteBossCandidate(boss, EliteKind.Stygian));
        }
        // Returns null when no pair was confirmed, so callers must handle it.
        return candidates.Count == 0
            ? null
            : candidates[random.Next(candidates.Count)];
    }
}

public sealed class ExtraEncounterLedger
{
    private sealed class Entry
    {
        public ExtraEncounterStatus Status = ExtraEncounterStatus.Reserved;
        public readonly HashSet<string> RewardedPlayers =
            new HashSet<string>(StringComparer.Ordinal);
    }

    private readonly Dictionary<string, Entry> entries =
        new Dictionary<string, Entry>(StringComparer.Ordinal);

    /// <summary>
    /// An ID can be used once per run, even after cancellation, until ResetAtNewRun clears the
    /// ledger.
    /// </summary>
    public bool TryReserve(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || entries.ContainsKey(id)) return false;
        entries.Add(id, new Entry());
        return true;
    }

    public bool ConfirmEliteSpawnAndBossGroupRegistration(string id)
    {
        // Each step moves forward only from the status just before it. An unknown ID or any other
        // status returns false, so steps cannot repeat or be skipped.
        if (!entries.TryGetValue(id, out var e) ||
            e.Status != ExtraEncounterStatus.Reserved) return false;
        e.Status = ExtraEncounterStatus.SpawnedAndRegistered;
        return true;
    }

    public bool ConfirmBossDefeated(string id)
    {
        if (!entries.TryGetValue(id, out var e) ||
            e.Status != ExtraEncounterStatus.SpawnedAndRegistered) return false;
        e.Status = ExtraEncounterStatus.Cleared;
        return true;
    }

    /// <summary>
    /// Only cleared encounters pay out, and each player is paid once per encounter.
    /// </summary>
    public bool TryMarkRewardDelivered(string id, string playerId)
    {
        return !string.IsNullOrWhiteSpace(playerId) &&
               entries.TryGetValue(id, out var e) &&
               e.Status == ExtraEncounterStatus.Cleared &&
               e.RewardedPlayers.Add(playerId);
    }

    /// <summary>
    /// Only a reserved encounter that has not spawned can be cancelled.
    /// </summary>
    public bool CancelUnspawned(string id)
    {
        if (!entries.TryGetValue(id, out var e) ||
            e.Status != ExtraEncounterStatus.Reserved) return false;
        e.Status = ExtraEncounterStatus.Cancelled;
        return true;
    }

    public void ResetAtNewRun() => entries.Clear();
}
