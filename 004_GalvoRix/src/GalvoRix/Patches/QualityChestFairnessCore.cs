/*
 * Decides whether each eligible chest spawn should be a quality chest, so that about one in four
 * is over a run. It also picks which player owns a chest, sending quality chests to the players
 * with the fewest awards. Each chest takes two calls: ProposeChest draws an outcome and reserves a
 * serial, then CompleteChestSpawn records what actually spawned, and a second proposal before
 * completion throws. Award credit arrives through RecordNewQualityAward, deduplicated by server
 * award ID, and ChooseOwner reads those counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoRix.Patches
{
    // Deterministic pity tracker + weighted chest proposal choice. It has no Unity or
    // RoR2 dependency, so it is directly unit-testable. _successfulEligible counts
    // successful eligible chest cards; _successfulQuality counts spawned Quality
    // cards. Desired share is a flat 25% of successful eligible rolls.
    public sealed class QualityChestFairnessCore
    {
        private readonly Random _rng;
        private int _successfulEligible;
        private int _successfulQuality;
        /// <summary>
        /// Only ever increases, and BeginRun does not reset it, so serials stay unique across runs.
        /// </summary>
        private long _nextSerial;
        private const double TargetQuality = 0.25; // 1/4 of eligible chest rolls
        private readonly Dictionary<string, int> _awards =
            new Dictionary<string, int>();
        private readonly HashSet<string> _seenAwardIds =
            new HashSet<string>();
        /// <summary>
        /// Holds at most one serial, because ProposeChest refuses while any serial is outstanding.
        /// </summary>
        private readonly HashSet<long> _outstanding = new HashSet<long>();

        public QualityChestFairnessCore(int? seed = null)
        {
            // A fixed seed makes both proposals and owner picks repeatable.
            _rng = seed.HasValue ? new Random(seed.Value) : new Random();
        }

        public readonly struct ChestProposal
        {
            public readonly bool IsQuality;
            public readonly long Serial;
            internal ChestProposal(bool isQuality, long serial)
            { IsQuality = isQuality; Serial = serial; }
        }
        public void BeginRun(IEnumerable<string> players)
        {
            _awards.Clear();
            _seenAwardIds.Clear();
            _outstanding.Clear();
            _successfulEligible = _successfulQuality = 0;
            foreach (var p in players ?? Enumerable.Empty<string>()) AddPlayer(p);
        }

        public void AddPlayer(string id)
        {
            if (!string.IsNullOrWhiteSpace(id) && !_awards.ContainsKey(id))
                _awards[id] = 0;
        }

        public int EarnedCount(string id)
        {
            // Unknown or null IDs read as zero.
            return id != null && _awards.TryGetValue(id, out var n) ? n : 0;
        }

        public bool RecordNewQualityAward(string recipient, string serverAwardId)
        {
            if (string.IsNullOrWhiteSpace(recipient) ||
                string.IsNullOrWhiteSpace(serverAwardId)) return false;
            // Linked clients may be notified more than once; award credit once.
            if (!_seenAwardIds.Add(serverAwardId)) return false;
            // An unknown recipient is added first, so an award can arrive before the player is
            // registered.
            AddPlayer(recipient);
            _awards[recipient]++;
            return true;
        }

        // Choose a proposed outcome and reserve its serial. No state is recorded
        // as a successful eligible or quality roll until CompleteChestSpawn runs
        // (so retries for the same chest do not double-count or advance state).
        public ChestProposal ProposeChest(bool qualitySpawnCardAvailable = true)
        {
            if (_outstanding.Count != 0)
                throw new InvalidOperationException(
                    "Resolve previous chest attempt before requesting another.");
            // Pity rule: the chance equals the quality count still owed if this chest succeeds,
            // clamped to 0 to 1. After 4 eligible chests with 0 quality, 0.25×5−0 = 1.25 clamps to
            // 1, so the chest is quality; after 4 eligible with 1 quality, 1.25−1 gives 0.25.
            double wanted = TargetQuality * (_successfulEligible + 1) - _successfulQuality;
            double p = Math.Max(0.0, Math.Min(1.0, wanted));
            // When no quality card is available, NextDouble is not called, so the random sequence
            // does not advance.
            bool q = qualitySpawnCardAvailable && _rng.NextDouble() < p;
            var serial = ++_nextSerial;
            _outstanding.Add(serial);
            return new ChestProposal(q, serial);
        }

        // Record the ACTUAL completed chest exactly once. spawned=false records
        // nothing and advances nothing. Only a genuine spawn updates the counters.
        // `actualIsQuality` may differ from the proposal when a normal card
        // spawns instead of the Quality card.
        public bool CompleteChestSpawn(ChestProposal proposal, bool spawned, bool actualIsQuality)
        {
            // An unknown or already completed serial returns false and changes nothing.
            if (!_outstanding.Remove(proposal.Serial)) return false;
            if (spawned)
            {
                _successfulEligible++;
                // Counters follow what actually spawned, so a failed quality card raises the next
                // chest's chance.
                if (actualIsQuality) _successfulQuality++;
            }
            return true;
        }

        public string ChooseOwner(IEnumerable<string> eligiblePlayerIds, bool qualityChest)
        {
            var contenders = (eligiblePlayerIds ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
            if (contenders.Length == 0) throw new ArgumentException("No eligible players");
            foreach (var c in contenders) AddPlayer(c);
            // Normal chests go to any contender with equal chance.
            if (!qualityChest) return contenders[_rng.Next(contenders.Length)];
            // Quality chests go to a random contender among those with the fewest earned awards.
            // For example, counts 2, 0 and 0 pick between the two zeros.
            int min = contenders.Min(x => _awards[x]);
            var tied = contenders.Where(x => _awards[x] == min).ToArray();
            return tied[_rng.Next(tied.Length)];
        }

        // Exposed read-only for tests / diagnostics.
        public (int successfulEligible, int successfulQuality) SuccessfulChestCounts =>
            (_successfulEligible, _successfulQuality);
    }
}
