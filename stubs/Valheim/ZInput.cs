// Stand-in for Valheim's ZInput (the game is not available here): written from this project's calls.
// The game's named buttons are read from fixed keys.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }
    };

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
    public static bool GetButtonDown(string name) { return s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k); }
}
