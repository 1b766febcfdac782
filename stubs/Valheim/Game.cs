// Stand-in for Valheim's Game (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    // Kills counted for the local player, by the killed creature's name.
    public readonly Dictionary<string, int> m_kills = new Dictionary<string, int>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // A kill is reported by the routed call "RPC_RegisterKill" with the creature's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<string>("RPC_RegisterKill", RPC_RegisterKill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RegisterKill(long sender, string enemyName)
    {
        m_kills.TryGetValue(enemyName, out int n);
        m_kills[enemyName] = n + 1;
    }
}
