namespace Norns
{
    // Major sorts first within a tier, so it carries the higher value.
    public enum RuneRank
    {
        Minor = 0,
        Major = 1
    }
}
