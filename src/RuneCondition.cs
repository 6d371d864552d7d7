/*
 * Rune conditions; Always is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum RuneCondition
    {
        Always = 0,
        LowHealth,
        HighHealth,
        HighFury
    }
}
