// Stand-in for Valheim's EffectList and ClutterSystem (the game is not available here): written from this project's calls. Effects and grass are looks only, so they make nothing.
using UnityEngine;

[System.Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) => new GameObject[0];
}

// Stand-in for Valheim's ClutterSystem: grass is looks only, so resetting it does nothing.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) { }
}
