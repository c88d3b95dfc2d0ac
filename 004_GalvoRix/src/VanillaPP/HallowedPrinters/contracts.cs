/*
 * Printer kinds, payment failure reasons with None as the default, and whether a payment comes
 * from an item, scrap or regenerating scrap.
 */
namespace VanillaPP.HallowedPrinters
{
    public enum PrinterKind
    {
        Normal,
        Quality,
    }

    public enum PaymentError
    {
        None,
        InvalidInputs,
        NoValidPayment,
        InvalidGrade,
        InvalidPool,
    }

    public enum SourceKind
    {
        HallowedItem,
        HallowedScrap,
        Regenerating,
    }
}
