/*
 * Rider scopes: None is 0, followed by Melee and Ability.
 */
namespace Norns
{
    public enum RuneRiderScope
    {
        None = 0,
        Melee,
        Ability
    }
}
