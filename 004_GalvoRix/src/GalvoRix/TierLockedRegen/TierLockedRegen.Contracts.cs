/*
 * Types for regenerating scrap: item pool, payment destination, available or consumed state, and
 * quality grade.
 */
using System;

namespace GalvoRix.TierLockedRegen
{
    public enum ItemPool
    {
        Void,
        Hallowed
    }

    public enum PaymentTarget
    {
        VoidPoolPrinter,
        HallowedNormalPrinter,
        HallowedQualityPrinter,
        VoidPoolCauldron,
        HallowedCauldron,
        Other
    }

    public enum RegenState
    {
        Available,
        Consumed
    }

    public enum QualityGrade
    {
        /// <summary>
        /// Normal is -1, so the quality grades keep the indices 0 to 3.
        /// </summary>
        Normal = -1,
        Uncommon = 0,
        Rare = 1,
        Epic = 2,
        Legendary = 3
    }
}
