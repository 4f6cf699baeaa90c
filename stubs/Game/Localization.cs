// Stand-in for the game's text localization ($tokens) and input bindings (ZInput).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces every known $token; unknown tokens stay as written.</summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);

    public string GetBoundKeyString(string bindingName, bool emptyNoKeyName = false) => ZInput.instance.GetBoundKeyString(bindingName, emptyNoKeyName);
}

/// <summary>Named buttons bound to keys, and the input state of this frame (set by whoever drives input).</summary>
public class ZInput
{
    private static ZInput s_instance;
    public static ZInput instance => s_instance ?? (s_instance = new ZInput());
    public Dictionary<string, KeyCode> m_bindings = new Dictionary<string, KeyCode>();
    public HashSet<string> m_buttonsDown = new HashSet<string>();
    public HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public float m_mouseScroll;
    public bool m_gamepadActive;

    /// <summary>The key bound to the button; unbound gives "" or the button's own name.</summary>
    public string GetBoundKeyString(string name, bool emptyNoKeyName = false) =>
        m_bindings.TryGetValue(name, out KeyCode key) ? key.ToString() : emptyNoKeyName ? "" : name;

    public static bool GetButton(string name) => instance.m_buttonsDown.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => instance.m_keysDown.Contains(key);
    public static float GetMouseScrollWheel() => instance.m_mouseScroll;
    public static bool IsExclusiveGamepadActive() => instance.m_gamepadActive;
}
