/*
 * Turns a game value into its tuned one. Override gives the configured value, and Multiplier gives
 * the product of both, so 20 with 1.5 gives 30. Any other mode gives the game value.
 */
namespace MagicStaffTweaker.Core;

public enum ModifierMode
{
    Vanilla,
    Override,
    Multiplier
}

public static class Modifier
{
    public static float Apply(float vanilla, ModifierMode mode, float value)
    {
        return mode == ModifierMode.Override ? value : mode == ModifierMode.Multiplier ? vanilla * value : vanilla;
    }

    public static int Apply(int vanilla, ModifierMode mode, int value)
    {
        return mode == ModifierMode.Override ? value : mode == ModifierMode.Multiplier ? vanilla * value : vanilla;
    }
}
