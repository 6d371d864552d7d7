/*
 * Berserker specializations; None is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum BerserkerSpecialization
    {
        None = 0,
        Ravager,
        Jotunn,
        Warlord
    }
}
