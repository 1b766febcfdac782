/*
 * Derives an NPC's appearance from its Identity and role definition: body model, skin and hair
 * tint, hair and beard style, and outfit, weapon and shield prefabs. For seeds a Random from the
 * identity seed and draws from it in a fixed order. The same identity, role lists and item
 * database therefore rebuild the same look, with nothing stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>Appearance, rebuilt deterministically from Seed + Role + Trait.</summary>
    internal class Looks
    {
        public int Model;                    // 0 male, 1 female
        public Vector3 Skin = Vector3.one;
        public Vector3 HairColor = Vector3.one;
        public string Hair = "";
        public string Beard = "";
        public List<string> Outfit = new List<string>();
        public string Weapon = "";
        public string Shield = "";

        static readonly Vector3[] HairPalette =
        {
            new Vector3(1.00f, 0.86f, 0.58f), new Vector3(0.92f, 0.74f, 0.45f),
            new Vector3(0.80f, 0.48f, 0.26f), new Vector3(0.62f, 0.36f, 0.20f),
            new Vector3(0.42f, 0.28f, 0.17f), new Vector3(0.24f, 0.17f, 0.11f),
            new Vector3(0.12f, 0.10f, 0.08f),
        };

        static List<string> _hair;
        static List<string> _beard;

        static void Catalog()
        {
            // The catalog is rebuilt while the hair list is empty. A call made before ObjectDB
            // exists leaves both lists empty, so it is retried on a later call.
            if (_hair != null && _hair.Count > 0) return;
            _hair = new List<string>();
            _beard = new List<string>();
            if (ObjectDB.instance == null) return;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Customization)
                    continue;
                string n = go.name;
                if (n.IndexOf("none", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.StartsWith("Hair", StringComparison.Ordinal)) _hair.Add(n);
                else if (n.StartsWith("Beard", StringComparison.Ordinal)) _beard.Add(n);
            }
            // Sorting makes the index picks independent of ObjectDB's item order.
            _hair.Sort(StringComparer.Ordinal);
            _beard.Sort(StringComparer.Ordinal);
        }

        public static bool ItemExists(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null &&
                   ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        static string Pick(System.Random r, List<string> list)
        {
            var valid = new List<string>();
            foreach (var p in list)
                if (ItemExists(p)) valid.Add(p);
            // The index is drawn only when a valid entry exists, and only from the filtered list.
            // Which prefabs are installed therefore changes both this pick and every later draw.
            return valid.Count == 0 ? "" : valid[r.Next(valid.Count)];
        }

        public static Looks For(Identity id)
        {
            Catalog();
            var def = Content.Current.Role(id.Role);
            // This gives a different stream from Generate's Random(seed), and the product wraps in
            // the default unchecked context. Reordering or adding draws below changes the look of
            // every existing NPC.
            var r = new System.Random(id.Seed * 7919 + 17);
            var l = new Looks();
            l.Model = id.Female == 1 ? 1 : 0;

            // t runs from 0 to 0.75 and is skewed low. A draw of 0.5 gives 0.5^1.7 ≈ 0.308, so t ≈
            // 0.23.
            float t = (float)Math.Pow(r.NextDouble(), 1.7) * 0.75f;    // most skin is pale with few dark outliers
            l.Skin = Vector3.Lerp(new Vector3(1f, 1f, 1f), new Vector3(0.58f, 0.45f, 0.36f), t);

            Vector3 hc = HairPalette[r.Next(HairPalette.Length)];
            hc *= (0.9f + (float)r.NextDouble() * 0.2f);
            // The tint is scaled by 0.9 to 1.1, and elders then move 55% to 95% of the way toward
            // grey.
            if (id.Age == 2) hc = Vector3.Lerp(hc, new Vector3(0.82f, 0.82f, 0.80f), 0.55f + (float)r.NextDouble() * 0.4f);
            l.HairColor = hc;

            // Female residents get hair on every draw except exactly 0, while males go without it
            // 6% of the time.
            if (_hair.Count > 0 && r.NextDouble() > (id.Female == 1 ? 0.0 : 0.06))
                l.Hair = _hair[r.Next(_hair.Count)];

            if (id.Female == 0 && !def.Child && _beard.Count > 0)
            {
                // Only males in non-child roles get beards, at 50% when young, 85% as adults and
                // 95% as elders.
                double chance = id.Age == 0 ? 0.5 : (id.Age == 1 ? 0.85 : 0.95);
                if (r.NextDouble() < chance) l.Beard = _beard[r.Next(_beard.Count)];
            }

            string chest = Pick(r, def.Chest);
            string legs = Pick(r, def.Legs);
            if (chest.Length > 0) l.Outfit.Add(chest);
            if (legs.Length > 0) l.Outfit.Add(legs);
            if (def.Cape.Count > 0 && r.NextDouble() < def.CapeChance)
            {
                string c = Pick(r, def.Cape);
                if (c.Length > 0) l.Outfit.Add(c);
            }
            if (def.Helmet.Count > 0 && r.NextDouble() < def.HelmetChance)
            {
                string h = Pick(r, def.Helmet);
                if (h.Length > 0) l.Outfit.Add(h);
            }

            l.Weapon = Pick(r, def.Weapon);
            l.Shield = Pick(r, def.Shield);
            return l;
        }
    }
}
