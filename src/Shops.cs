/*
 * Holds a fixed catalogue of wares for seven village traders and turns it into two outputs. Stock
 * builds a fresh list of Ware records for one shop id from Ids. WriteTradersExtendedFiles writes
 * those lists as .buy.yml files when the TradersExtended integration is on, and FillVanilla copies
 * them into a vanilla Trader component. A ware may be gated by a global key, by a reputation
 * player key made by R, or by both. The file writer keeps both gates, while the vanilla fill drops
 * every reputation-gated ware, and no state is kept between calls.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>Default wares of the village traders: written out for TradersExtended, or filled into the vanilla trader.</summary>
    internal static class Shops
    {
        /// <summary>
        /// Shop ids in the order their files are written. Each id needs a case in Stock, or it
        /// yields an empty list, and it must be non-empty for PrefabName.
        /// </summary>
        public static readonly string[] Ids = new string[] { "smith", "merchant", "hunter", "brewer", "fisher", "farmer", "caravan" };

        /// <summary>
        /// One trade entry: the item prefab name, items per purchase, price and optional unlock
        /// keys. The constructor maps null keys to empty strings, so later code tests Length
        /// without null checks. An empty key means no requirement.
        /// </summary>
        internal class Ware
        {
            public string Prefab;
            public int Stack;
            public int Price;
            public string GlobalKey;
            public string PlayerKey;

            public Ware(string prefab, int stack, int price, string globalKey, string playerKey)
            {
                Prefab = prefab;
                Stack = stack;
                Price = price;
                GlobalKey = globalKey ?? "";
                PlayerKey = playerKey ?? "";
            }
        }

        /// <summary>
        /// Builds the trader prefab name by capitalising the first letter, so "smith" gives
        /// "VV_Smith". The shop id must not be empty, because shop[0] is read.
        /// </summary>
        public static string PrefabName(string shop)
        {
            return "VV_" + char.ToUpperInvariant(shop[0]) + shop.Substring(1);
        }

        /// <summary>
        /// Short factories keep the catalogue compact. This one makes an ungated ware, and the next
        /// one makes a ware gated only by a global key.
        /// </summary>
        private static Ware W(string p, int stack, int price) { return new Ware(p, stack, price, "", ""); }
        private static Ware W(string p, int stack, int price, string key) { return new Ware(p, stack, price, key, ""); }
        /// <summary>A ware that also needs village reputation (player key VV_Rep2..4).</summary>
        private static Ware R(string p, int stack, int price, int tier, string key) { return new Ware(p, stack, price, key, "VV_Rep" + tier); }

        /// <summary>
        /// Returns a new list on every call, in catalogue order, which is also the order of entries
        /// in the written files and in the vanilla trader. An unknown shop id matches no case and
        /// returns an empty list. Callers may change the result freely.
        /// </summary>
        public static List<Ware> Stock(string shop)
        {
            var list = new List<Ware>();
            switch (shop)
            {
                case "smith":
                    list.Add(W("Hammer", 1, 15));
                    list.Add(W("Hoe", 1, 20));
                    list.Add(W("AxeStone", 1, 25));
                    list.Add(W("PickaxeAntler", 1, 60));
                    list.Add(W("KnifeFlint", 1, 25));
                    list.Add(W("SpearFlint", 1, 40));
                    list.Add(W("ShieldWood", 1, 45));
                    list.Add(W("Torch", 1, 6));
                    list.Add(W("AxeBronze", 1, 180, "defeated_eikthyr"));
                    list.Add(W("PickaxeBronze", 1, 220, "defeated_gdking"));
                    list.Add(W("BronzeNails", 20, 60, "defeated_gdking"));
                    list.Add(W("Bronze", 1, 30, "defeated_gdking"));
                    list.Add(W("IronNails", 20, 90, "defeated_bonemass"));
                    list.Add(W("Iron", 1, 45, "defeated_bonemass"));
                    // R wares carry both gates. SwordBronze here needs the global key and player
                    // key VV_Rep2, since R appends the tier 2 to "VV_Rep".
                    list.Add(R("SwordBronze", 1, 260, 2, "defeated_gdking"));
                    list.Add(R("ShieldBronzeBuckler", 1, 240, 2, "defeated_gdking"));
                    list.Add(R("SwordIron", 1, 420, 3, "defeated_bonemass"));
                    list.Add(R("ShieldBanded", 1, 420, 3, "defeated_bonemass"));
                    list.Add(R("Silver", 1, 70, 4, "defeated_dragon"));
                    break;
                case "merchant":
                    list.Add(W("Torch", 1, 6));
                    list.Add(W("Resin", 10, 10));
                    list.Add(W("LeatherScraps", 10, 20));
                    list.Add(W("DeerHide", 5, 25));
                    list.Add(W("ArmorRagsChest", 1, 20));
                    list.Add(W("ArmorRagsLegs", 1, 20));
                    list.Add(W("CapeDeerHide", 1, 60));
                    list.Add(W("Coal", 10, 25, "defeated_eikthyr"));
                    list.Add(W("TrollHide", 2, 60, "defeated_gdking"));
                    list.Add(W("Tankard", 1, 40));
                    list.Add(W("Chain", 1, 90, "defeated_bonemass"));
                    list.Add(R("CapeLinen", 1, 300, 3, "defeated_goblinking"));
                    list.Add(R("LinenThread", 5, 120, 3, "defeated_goblinking"));
                    // An empty global key passed to R leaves only the reputation gate, so this
                    // crown needs VV_Rep2 alone. The vanilla fill drops it entirely.
                    list.Add(R("HelmetMidsummerCrown", 1, 150, 2, ""));
                    list.Add(R("YmirRemains", 1, 120, 4, "defeated_gdking"));
                    break;
                case "hunter":
                    list.Add(W("ArrowWood", 20, 15));
                    list.Add(W("ArrowFlint", 20, 35));
                    list.Add(W("Bow", 1, 80));
                    list.Add(W("ArmorLeatherChest", 1, 70));
                    list.Add(W("ArmorLeatherLegs", 1, 70));
                    list.Add(W("HelmetLeather", 1, 60));
                    list.Add(W("RawMeat", 5, 20));
                    list.Add(W("DeerMeat", 5, 25));
                    list.Add(W("ArrowBronze", 20, 70, "defeated_gdking"));
                    list.Add(W("BowFineWood", 1, 320, "defeated_gdking"));
                    list.Add(W("ArrowIron", 20, 110, "defeated_bonemass"));
                    list.Add(W("ArrowFrost", 20, 160, "defeated_dragon"));
                    list.Add(R("CapeTrollHide", 1, 260, 2, "defeated_gdking"));
                    list.Add(R("ArmorTrollLeatherChest", 1, 280, 2, "defeated_gdking"));
                    list.Add(R("CapeWolf", 1, 520, 4, "defeated_dragon"));
                    break;
                case "brewer":
                    list.Add(W("MeadHealthMinor", 1, 25));
                    list.Add(W("MeadStaminaMinor", 1, 25));
                    list.Add(W("MeadTasty", 1, 30));
                    list.Add(W("QueensJam", 2, 18));
                    list.Add(W("CookedMeat", 2, 16));
                    list.Add(W("NeckTailGrilled", 2, 14));
                    list.Add(W("Honey", 5, 25));
                    list.Add(W("MeadPoisonResist", 1, 45, "defeated_gdking"));
                    list.Add(W("MeadHealthMedium", 1, 60, "defeated_bonemass"));
                    list.Add(W("MeadFrostResist", 1, 55, "defeated_bonemass"));
                    list.Add(W("Bread", 2, 40, "defeated_dragon"));
                    list.Add(R("MeadStaminaMedium", 1, 70, 2, "defeated_bonemass"));
                    list.Add(R("BarleyWine", 1, 120, 3, "defeated_goblinking"));
                    list.Add(R("MeadHealthMajor", 1, 140, 4, "defeated_goblinking"));
                    break;
                case "fisher":
                    list.Add(W("FishingRod", 1, 120));
                    list.Add(W("FishingBait", 20, 15));
                    list.Add(W("FishCooked", 2, 20));
                    list.Add(W("Fish1", 2, 14));
                    list.Add(W("FishingBaitForest", 20, 40, "defeated_eikthyr"));
                    list.Add(W("FishingBaitSwamp", 20, 60, "defeated_gdking"));
                    list.Add(W("FishingBaitCave", 20, 80, "defeated_bonemass"));
                    list.Add(W("FishingBaitPlains", 20, 90, "defeated_dragon"));
                    list.Add(W("FishingBaitOcean", 20, 120, "defeated_bonemass"));
                    list.Add(W("FishingBaitMistlands", 20, 140, "defeated_goblinking"));
                    list.Add(R("HelmetFishingHat", 1, 200, 2, ""));
                    list.Add(R("SerpentScale", 2, 120, 3, "defeated_bonemass"));
                    break;
                case "farmer":
                    list.Add(W("Raspberry", 10, 12));
                    list.Add(W("Blueberries", 10, 18));
                    list.Add(W("Mushroom", 5, 10));
                    list.Add(W("Honey", 5, 25));
                    list.Add(W("CarrotSeeds", 10, 30, "defeated_gdking"));
                    list.Add(W("Carrot", 5, 25, "defeated_gdking"));
                    list.Add(W("TurnipSeeds", 10, 45, "defeated_bonemass"));
                    list.Add(W("Turnip", 5, 35, "defeated_bonemass"));
                    list.Add(W("OnionSeeds", 10, 60, "defeated_dragon"));
                    list.Add(W("Cultivator", 1, 140, "defeated_gdking"));
                    list.Add(R("Barley", 10, 70, 3, "defeated_goblinking"));
                    list.Add(R("Flax", 10, 70, 3, "defeated_goblinking"));
                    break;
                case "caravan":
                    list.Add(W("Amber", 1, 70));
                    list.Add(W("AmberPearl", 1, 110));
                    list.Add(W("Ruby", 1, 140));
                    list.Add(W("SilverNecklace", 1, 180));
                    // The same prefab may sit in several shops, each with its own stack, price and
                    // gate. TrollHide here costs 80 with no key, while the merchant sells it for
                    // 60 after defeated_gdking.
                    list.Add(W("TrollHide", 2, 80));
                    list.Add(W("Thunderstone", 1, 160));
                    list.Add(W("FineWood", 10, 60));
                    list.Add(W("Copper", 5, 90, "defeated_eikthyr"));
                    list.Add(W("Tin", 5, 80, "defeated_eikthyr"));
                    list.Add(W("Guck", 3, 70, "defeated_gdking"));
                    list.Add(W("ElderBark", 10, 90, "defeated_gdking"));
                    list.Add(W("Obsidian", 5, 110, "defeated_bonemass"));
                    list.Add(W("WolfPelt", 2, 120, "defeated_bonemass"));
                    list.Add(W("Needle", 5, 140, "defeated_dragon"));
                    list.Add(W("LoxPelt", 1, 160, "defeated_dragon"));
                    list.Add(W("Sap", 5, 180, "defeated_goblinking"));
                    list.Add(W("Softtissue", 5, 200, "defeated_goblinking"));
                    list.Add(R("YmirRemains", 1, 100, 2, ""));
                    list.Add(R("Eitr", 5, 260, 4, "defeated_goblinking"));
                    break;
            }
            return list;
        }

        /// <summary>Writes a default buy list per trader into TradersExtended's config folder, unless one is already there.</summary>
        public static void WriteTradersExtendedFiles()
        {
            // Does nothing unless the TradersExtended integration is active, so the config folder
            // is left untouched otherwise.
            if (!Integrations.TradersExtended) return;
            // One try covers the whole loop. An I/O failure on any shop stops the remaining shops
            // and logs a warning, while files already written are kept.
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "shudnal.TradersExtended");
                Directory.CreateDirectory(dir);
                int written = 0;
                foreach (string shop in Ids)
                {
                    // File names are compared in lower case, so "smith" gives the prefix
                    // "vv_smith". The folder listing is read again for each shop.
                    string prefix = PrefabName(shop).ToLowerInvariant();
                    bool exists = false;
                    foreach (string path in Directory.GetFiles(dir))
                    {
                        string file = Path.GetFileName(path).ToLowerInvariant();
                        // Any existing file for this trader counts, whether it uses the bare
                        // prefix or the mod-prefixed form, whatever follows the dot. For example,
                        // a file named vv_smith.sell.yml would also stop the buy list from being
                        // written.
                        if (file.StartsWith(prefix + ".") || file.StartsWith("shudnal.tradersextended." + prefix + "."))
                        {
                            exists = true;
                            break;
                        }
                    }
                    // Skipping here keeps edited files from being overwritten. Deleting every file
                    // for a trader makes the next run write the default again.
                    if (exists) continue;
                    var sb = new StringBuilder();
                    sb.AppendLine("# Vikings Village — default wares of the " + shop + " (" + PrefabName(shop) + ").");
                    sb.AppendLine("# Edit freely here or in the TradersExtended editor (Ctrl+P). This file is never overwritten.");
                    sb.AppendLine("# requiredPlayerKey VV_Rep2/3/4 = village reputation Friend/Kin/Hero.");
                    // Each ware becomes one list item. Key lines are written only when the key is
                    // non-empty, so ungated wares have just prefab, stack and price.
                    foreach (Ware ware in Stock(shop))
                    {
                        sb.AppendLine("- prefab: " + ware.Prefab);
                        sb.AppendLine("  stack: " + ware.Stack);
                        sb.AppendLine("  price: " + ware.Price);
                        if (ware.GlobalKey.Length > 0) sb.AppendLine("  requiredGlobalKey: " + ware.GlobalKey);
                        if (ware.PlayerKey.Length > 0) sb.AppendLine("  requiredPlayerKey: " + ware.PlayerKey);
                    }
                    // Output goes to a file such as vv_smith.buy.yml. WriteAllText would replace a
                    // file of that name, but the check above has already skipped that case.
                    File.WriteAllText(Path.Combine(dir, prefix + ".buy.yml"), sb.ToString());
                    written++;
                }
                // Logs only when at least one file was new, so a run where every file already
                // exists stays silent.
                if (written > 0) Plugin.Log.LogInfo("Wrote " + written + " default TradersExtended ware lists for village traders.");
            }
            catch (Exception x)
            {
                Plugin.Log.LogWarning("Could not write TradersExtended files: " + x.Message);
            }
        }

        /// <summary>Fills a vanilla trader with the shop's wares; reputation-locked wares are left out.</summary>
        public static void FillVanilla(Trader trader, string shop)
        {
            // Replaces the trader's item list outright, so any wares it had before are dropped. An
            // unknown shop leaves the trader empty.
            trader.m_items = new List<Trader.TradeItem>();
            foreach (Ware ware in Stock(shop))
            {
                // Reputation-gated wares are skipped, because this trade item carries only a
                // global key requirement.
                if (ware.PlayerKey.Length > 0) continue;
                // A ware is skipped when the item database is not loaded, when the prefab name is
                // unknown, or when the prefab has no ItemDrop. Calling this before the database
                // exists therefore yields an empty trader.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ware.Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var item = new Trader.TradeItem();
                item.m_prefab = drop;
                item.m_stack = ware.Stack;
                item.m_price = ware.Price;
                // An empty GlobalKey is copied as it is and means no requirement.
                item.m_requiredGlobalKey = ware.GlobalKey;
                trader.m_items.Add(item);
            }
        }
    }
}
