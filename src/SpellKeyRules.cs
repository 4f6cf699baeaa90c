/*
 * A spell key acts only when bound to a combination that no native game binding already uses.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    public static class SpellKeyRules
    {
        public const string Unbound = "None";

        public static bool Native(string key, bool ctrl, bool alt, bool shift) => Keys.NativeUser(key, ctrl, alt, shift) != null;

        public static bool Acts(bool bound, string key, bool ctrl, bool alt, bool shift) => bound && !Native(key, ctrl, alt, shift);
    }
}
