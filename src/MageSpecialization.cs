/*
 * Mage specializations; None is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum MageSpecialization
    {
        None = 0,
        Void,
        Blood,
        Dark
    }
}
