/*
 * Rune elements; None is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum RuneElement
    {
        None = 0,
        Blunt,
        Fire,
        Frost,
        Lightning,
        Poison
    }
}
