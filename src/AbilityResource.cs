/*
 * Names the two ability resources; Eitr is 0, the default value.
 */
namespace Norns
{
    public enum AbilityResource
    {
        Eitr = 0,
        Fury
    }
}
