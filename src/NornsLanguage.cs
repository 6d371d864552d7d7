/*
 * Selectable languages; Auto is 0, the value an unset field holds.
 */
namespace Norns
{
    public enum NornsLanguage
    {
        Auto = 0,
        English,
        Italian,
        French,
        German,
        Russian,
        Chinese,
        Japanese,
        Korean
    }
}
