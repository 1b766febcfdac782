// Stand-in for Valheim's ZSyncAnimation (the game is not available here): written from this project's calls.
// Animation is only looked at, so a trigger is just remembered.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger = "";

    public void SetTrigger(string name) { m_lastTrigger = name; }
}
