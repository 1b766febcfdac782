/*
 * Tracks the Path of the Newcomer on the client: it reports the first opening of the journal and
 * of certain other windows to the server, and it shows a map pin while the path is unfinished.
 * Update does its work at most every half second, and only once village data has arrived and a
 * local player exists. The other windows are found by reflection, and the lookup for each one is
 * tried only once. The pin follows the position given to SetPin and is removed once the saga flags
 * contain "newcomer_done". Reset clears what was sent this session and removes the pin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace VikingsVillage
{
    // Path of the Newcomer helper: a map pin on the nearest jarl while the newcomer task is
    // unfinished, and reporting progress to the server — opening the journal, market, guild or shrine.
    internal static class Newcomer
    {
        /// <summary>
        /// Lookup state for one window that may be absent. Searched makes the reflection run only
        /// once, and Field stays null when the type or its static IsOpen field is missing, so the
        /// watch is skipped from then on.
        /// </summary>
        private class Watch
        {
            public string Event;
            public string TypeName;
            public FieldInfo Field;
            public bool Searched;
        }

        private static readonly Watch[] Watches = new Watch[]
        {
            new Watch { Event = "market", TypeName = "Marketplace.MarketUI" },
            new Watch { Event = "guild",  TypeName = "Guilds.GuildUI" },
            new Watch { Event = "shrine", TypeName = "Gods.GodsUI" }
        };

        /// <summary>
        /// Events already sent this session, compared case-insensitively. Without it, a window left
        /// open would resend its event every half second until the server flag arrives.
        /// </summary>
        private static readonly HashSet<string> Sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static float _timer;
        private static Minimap.PinData _pin;
        private static Vector3 _pinPos;
        private static bool _hasPinPos;

        public static void Reset()
        {
            Sent.Clear();
            _hasPinPos = false;
            RemovePin();
        }

        public static void Update()
        {
            if (!VillageClient.HasData || Player.m_localPlayer == null) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // Reloading the timer makes the window checks and the pin update run roughly twice per
            // second rather than every frame.
            _timer = 0.5f;

            if (JournalUI.IsOpen) Report("journal");
            foreach (Watch w in Watches)
            {
                if (!w.Searched)
                {
                    w.Searched = true;
                    try
                    {
                        Type t = AccessTools.TypeByName(w.TypeName);
                        if (t != null) w.Field = AccessTools.Field(t, "IsOpen");
                    }
                    catch { }
                }
                if (w.Field == null) continue;
                bool open = false;
                // GetValue(null) reads the static field, and any read or cast failure leaves the
                // window counted as closed.
                try { open = (bool)w.Field.GetValue(null); } catch { }
                if (open) Report(w.Event);
            }

            UpdatePin();
        }

        private static void Report(string ev)
        {
            if (VillageClient.Saga.Flags.Contains("ev_" + ev)) return;
            // HashSet.Add returns false for an event already in the set, so each event goes out
            // once until Reset.
            if (!Sent.Add(ev)) return;
            Rpc.ToServer("VV_Event", ev);
        }

        // ---- map pin ----

        public static void SetPin(bool has, Vector3 pos)
        {
            _hasPinPos = has; _pinPos = pos;
            UpdatePin();
        }

        private static void UpdatePin()
        {
            if (Minimap.instance == null) return;
            bool want = _hasPinPos && !VillageClient.Saga.Flags.Contains("newcomer_done");
            if (!want) { RemovePin(); return; }
            // A squared distance under 1 means the existing pin lies within one unit of the
            // target, so it is kept instead of being recreated on every tick.
            if (_pin != null && (_pin.m_pos - _pinPos).sqrMagnitude < 1f) return;   // already there
            RemovePin();
            _pin = Minimap.instance.AddPin(_pinPos, Minimap.PinType.Icon3, Loc.T("nc_pin"),
                false, false, 0, new Splatform.PlatformUserID());
        }

        private static void RemovePin()
        {
            if (_pin == null) return;
            if (Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }
    }
}
