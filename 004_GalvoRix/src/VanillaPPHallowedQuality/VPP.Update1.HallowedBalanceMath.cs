/*
 * Turns an item/effect pair and a grade index into a per-grade value, sums those values over how
 * many items are held at each grade, and clamps three effect inputs into fractions. GradeValue
 * looks up a four-entry array keyed by the item and effect joined with a pipe. Total calls
 * GradeValue once per grade and weights each value by its count. The three clamp helpers take a
 * percent and a count, so callers can pass them GradeValue or Total results.
 */
using System;
using System.Collections.Generic;

namespace VanillaPPHallowedQuality
{
    internal static class HallowedBalanceMath
    {
        /// <summary>
        /// Index order matches every value array: index 0 is Uncommon and index 3 is Legendary.
        /// </summary>
        internal static readonly string[] Grades = { "Uncommon", "Rare", "Epic", "Legendary" };
        /// <summary>
        /// Each key is "item|effect", and every array holds exactly four values, one per grade
        /// index.
        /// </summary>
        private static readonly Dictionary<string, double[]> Values = new Dictionary<string, double[]>
        {
            { "Corpse Lily|Spore Burst", new double[] {60, 90, 120, 160} },
            { "Dream Crucible|Temporal Surge", new[] {0.5, 0.75, 1, 1.5} },
            { "Earthbound Vessel|Air Superiority crit", new double[] {3, 5, 8, 12} },
            { "Earthbound Vessel|Air Superiority attack speed", new double[] {5, 8, 12, 18} },
            { "Infernal Mark|Infernal Weakness", new double[] {5, 10, 15, 20} },
            { "Nightmare Demon|Terror Field", new double[] {20, 30, 40, 50} },
            { "Ritual Helmet|Spectral Shockwave", new double[] {80, 120, 160, 220} },
            { "Sanguine Chalice|Blood Frenzy", new double[] {6, 10, 15, 22} },
            { "Stained Scimitar|Blade Barrier", new double[] {4, 7, 10, 14} },
            { "Totem of Avarice|Midas Touch", new double[] {8, 12, 18, 25} },
            { "Vengeful Spirit|Final Defiance", new[] {0.4, 0.6, 0.8, 1} },
            { "Vile Censer|Plague Cloud", new double[] {35, 50, 70, 100} },
            { "Mycelium Cap|Fungal Eruption shockwave", new double[] {80, 120, 160, 220} },
            { "Mycelium Cap|Fungal Eruption speed", new double[] {15, 20, 25, 35} },
            { "Whispering Fragment|Soul Legion", new double[] {25, 50, 75, 100} }
        };

        internal static double GradeValue(string item, string effect, int grade)
        {
            if (grade < 0 || grade >= 4) throw new ArgumentOutOfRangeException("grade");
            double[] values;
            if (!Values.TryGetValue(item + "|" + effect, out values)) throw new KeyNotFoundException("Unrecognised item/effect: " + item + "/" + effect);
            return values[grade];
        }

        internal static double Total(string item, string effect, int[] gradeCounts)
        {
            if (gradeCounts == null || gradeCounts.Length != 4) throw new ArgumentException("Exactly four grade counts are required", "gradeCounts");
            double total = 0;
            for (int grade = 0; grade < 4; grade++)
            {
                if (gradeCounts[grade] < 0) throw new ArgumentOutOfRangeException("gradeCounts");
                // GradeValue runs for every grade, even when its count is zero, so an unknown pair
                // always throws. For example, Corpse Lily Spore Burst with counts {1,0,2,0} gives
                // 60 + 2×120 = 300.
                total += gradeCounts[grade] * GradeValue(item, effect, grade);
            }
            return total;
        }

        internal static double BladeBarrierFraction(double percentPerBlade, int bladeCount)
        {
            // Negative percents become 0, the blade count is held to 0–3, and the result is capped
            // at 0.9. For example, 14 per blade with 5 blades gives 14×3/100 = 0.42.
            return Math.Min(0.9, Math.Max(0, percentPerBlade) * Math.Max(0, Math.Min(3, bladeCount)) / 100.0);
        }

        internal static double BloodFrenzyAttackSpeedFraction(double percentPerStack, int stackCount)
        {
            // Stacks are held to 0–3 as with blades, but the result has no cap. For example,
            // 22×3/100 = 0.66.
            return Math.Max(0, percentPerStack) * Math.Max(0, Math.Min(3, stackCount)) / 100.0;
        }

        internal static double ExtraSpiritChance(double percent)
        {
            // Turns a percent into a 0–1 chance: 75 gives 0.75, 150 gives 1, and -5 gives 0.
            return Math.Max(0, Math.Min(1, percent / 100.0));
        }
    }
}
