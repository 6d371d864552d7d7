/*
 * Major rune kinds; None is 0, so an unset field holds None.
 */
namespace Norns
{
    public enum RuneMajor
    {
        None = 0,
        BornOfNeed,
        Dawnbreak,
        EmberEcho,
        Hailbound,
        Pyre,
        RimeChain,
        SeedOfEmbers,
        TheCup,
        Thornstrike,
        TyrsBargain,
        WaningCycle,
        YewWard
    }
}
