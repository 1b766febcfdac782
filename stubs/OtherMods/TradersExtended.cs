// Stand-in for the TradersExtended plug-in (it cannot be had here): written from this project's calls — its GUID, its
// config folder and the "<trader>.buy.yml" lists this project writes there. When the store opens at a trader that has a
// buy list, the trader sells what the list names: wares with a requiredPlayerKey only to players holding that key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TradersExtended
{
    [BepInPlugin("shudnal.TradersExtended", "Traders Extended", "1.0.0")]
    public class TradersExtendedPlugin : BaseUnityPlugin
    {
        Trader _stocked;

        public static string Folder => Path.Combine(Paths.ConfigPath, "shudnal.TradersExtended");

        void Update()
        {
            StoreGui store = StoreGui.instance;
            if (store == null || !StoreGui.IsVisible() || store.m_trader == null) { _stocked = null; return; }
            if (store.m_trader == _stocked) return;
            _stocked = store.m_trader;
            List<Trader.TradeItem> wares = BuyList(Utils.GetPrefabName(store.m_trader.transform.root.gameObject));
            if (wares == null) return;
            store.m_trader.m_items = wares;
            store.Show(store.m_trader);
        }

        // The trader's buy list, or null when it has none.
        static List<Trader.TradeItem> BuyList(string trader)
        {
            string path = Path.Combine(Folder, trader.ToLowerInvariant() + ".buy.yml");
            if (!File.Exists(path)) return null;
            var list = new List<Trader.TradeItem>();
            var fields = new List<Dictionary<string, string>>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("- ")) { fields.Add(new Dictionary<string, string>()); line = line.Substring(2); }
                int colon = line.IndexOf(':');
                if (colon > 0 && fields.Count > 0) fields[fields.Count - 1][line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            Player me = Player.m_localPlayer;
            foreach (Dictionary<string, string> f in fields)
            {
                f.TryGetValue("requiredPlayerKey", out string playerKey);
                if (!string.IsNullOrEmpty(playerKey) && (me == null || !me.HaveUniqueKey(playerKey))) continue;
                GameObject prefab = f.TryGetValue("prefab", out string name) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var item = new Trader.TradeItem { m_prefab = drop, m_stack = Number(f, "stack", 1), m_price = Number(f, "price", 100) };
                item.m_requiredGlobalKey = f.TryGetValue("requiredGlobalKey", out string key) ? key : "";
                list.Add(item);
            }
            return list;
        }

        static int Number(Dictionary<string, string> f, string key, int none) =>
            f.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : none;
    }
}
