// Stand-in for Valheim's Utils and StringExtensionMethods (the game is not available here): written from this project's calls.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() { return Camera.main; }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same text gives the same number in every run.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}
