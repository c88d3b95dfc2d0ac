/*
 * Choices for an extra boss encounter: which boss, which elite kind, a reward grade of Normal plus
 * four quality grades, and the encounter's status from Reserved onward.
 */
namespace GalvoRix.HallowedMountain
{
    public enum BossOption
    {
        LynxTotem,
        Shruum,
        AnimaHarvester,
        CorrodedWurm,
        EchoOfProvidence
    }

    public enum EliteKind
    {
        Blazing,
        Glacial,
        Overloading,
        Malachite,
        Celestine,
        Perfected,
        Stygian
    }

    public enum RewardGrade
    {
        Normal,
        Uncommon,
        Rare,
        Epic,
        Legendary
    }

    public enum ExtraEncounterStatus
    {
        Reserved,
        SpawnedAndRegistered,
        Cleared,
        Cancelled
    }
}
