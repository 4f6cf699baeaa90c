/*
 * Returns true only when the toggle is on and the item is an unarmed-skill weapon.
 */
namespace CyriBex.Equipment
{
    public static class FistShieldRules
    {
        public static bool UseOneHand(bool enabled, bool unarmed, bool weapon)
        {
            return enabled && unarmed && weapon;
        }
    }
}
