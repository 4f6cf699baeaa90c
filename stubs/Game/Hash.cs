// Stand-in for the game's string hash extension, grid coordinate and prefab-name utilities.
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>32-bit FNV-1a over the UTF-16 code units: the same value on every peer and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" suffixes that Instantiate appends.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public enum UGCType { Player, Text }

public static class CensorShittyWords
{
    /// <summary>The stand-in has no word list: the text comes back as given.</summary>
    public static string FilterUGC(string text, UGCType type, long playerId = 0L) => text;
}
