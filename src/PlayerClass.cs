/*
 * Player classes; None is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum PlayerClass
    {
        None = 0,
        Mage,
        Berserker,
        RetiredArcher
    }
}
