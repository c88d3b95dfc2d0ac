/*
 * Scrap pool, form and grade; Normal comes before the four quality grades.
 */
namespace GalvoRix.ScrapRegistration
{
    public enum ScrapPool { Void, Hallowed }
    public enum ScrapForm { Standard, RegeneratingAvailable, RegeneratingConsumed }
    public enum ScrapGrade { Normal, Uncommon, Rare, Epic, Legendary }
}
