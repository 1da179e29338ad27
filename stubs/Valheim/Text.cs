// Stand-in for the game's texts, key input and the windows that take input (Localization, ZInput, Chat,
// Console, TextInput, Menu, Minimap) (assembly_valheim). Keys are the ones the host presses for the next
// frame; no window is ever open.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Texts per language; "$token" in a text is replaced by the chosen language's word.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public void SetLanguage(string language) => m_language = language;
    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds a word (its key without "$") to the chosen language.</summary>
    public void AddWord(string key, string text)
    {
        if (!m_languages.TryGetValue(m_language, out var words)) m_languages[m_language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    /// <summary>Replaces each $token the chosen language knows; the others stay as written.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || !m_languages.TryGetValue(m_language, out var words)) return text;
        return Token.Replace(text, m => words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}

/// <summary>Keys held down this frame: the ones the host pressed with Press before the frame.</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

    static ZInput()
    {
        EngineHost.AfterFrame += () => s_pressed.Clear();
    }

    /// <summary>Host hook: these keys go down during the next EngineHost.Step.</summary>
    public static void Press(params KeyCode[] keys)
    {
        foreach (var k in keys) s_pressed.Add(k);
    }

    public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);
    public static bool GetKey(KeyCode key) => s_pressed.Contains(key);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    public bool HasFocus() => false;
}

public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
}
