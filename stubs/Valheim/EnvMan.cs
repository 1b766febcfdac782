// Stand-in for Valheim's EnvMan and EnvSetup (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name;
    public bool m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public const double DayLength = 1800.0;
    // The weather changes every WeatherPeriod seconds of game time.
    private const double WeatherPeriod = 600.0;

    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear" },
        new EnvSetup { m_name = "Misty" },
        new EnvSetup { m_name = "Rain", m_isWet = true },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true }
    };

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    // 0 and 1 are midnight, 0.5 is noon.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return (float)(Now % DayLength / DayLength);
    }

    public int GetDay() { return (int)(Now / DayLength); }
    public static bool IsWet() { return instance != null && instance.GetCurrentEnvironment().m_isWet; }

    // Clear most of the time; which weather a period gets follows from its number, so every run has the same.
    public EnvSetup GetCurrentEnvironment()
    {
        uint period = (uint)(Now / WeatherPeriod);
        uint roll = ((period + 1) * 2654435761u) >> 24;
        int pick = roll < 150 ? 0 : roll < 200 ? 1 : roll < 245 ? 2 : 3;
        return m_environments[pick];
    }
}
