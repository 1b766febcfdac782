/*
 * Turns game items into plain records that can be written to a ZPackage, read back and rebuilt as
 * items, and also defines action codes and a language choice. ItemRecord captures an
 * ItemDrop.ItemData with FromItem and writes it field by field with Write. Read restores it in the
 * same order, and ToItemData rebuilds a live item, which needs ObjectDB loaded to look up the
 * prefab. Clone copies a record with a new stack size. ActMode holds distinct integer codes 1 to
 * 8, and VillageLanguage lists Auto next to three fixed languages.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VikingsVillage
{
    internal class ItemRecord
    {
        public string Prefab = "";
        public int Stack = 1;
        public int Quality = 1;
        public int Variant;
        /// <summary>
        /// A negative value means no durability was recorded, and ToItemData then uses the prefab
        /// item's maximum durability instead.
        /// </summary>
        public float Durability = -1f;
        public long CrafterID;
        public string CrafterName = "";
        public int WorldLevel;
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();

        public void Write(ZPackage pkg)
        {
            // A leading integer 1 comes before the fields, and Read consumes it without checking.
            // Write and Read must keep the same field order, or every later value is misread.
            pkg.Write(1);
            pkg.Write(Prefab);
            pkg.Write(Stack);
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(Durability);
            pkg.Write(CrafterID);
            // Null is written as an empty string, so Read gives back an empty name, not null.
            pkg.Write(CrafterName ?? "");
            pkg.Write(WorldLevel);
            pkg.Write(CustomData.Count);
            foreach (KeyValuePair<string, string> kv in CustomData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }

        public static ItemRecord Read(ZPackage pkg)
        {
            ItemRecord record = new ItemRecord();
            // Skips the leading integer that Write puts first.
            pkg.ReadInt();
            record.Prefab = pkg.ReadString();
            record.Stack = pkg.ReadInt();
            record.Quality = pkg.ReadInt();
            record.Variant = pkg.ReadInt();
            record.Durability = pkg.ReadSingle();
            record.CrafterID = pkg.ReadLong();
            record.CrafterName = pkg.ReadString();
            record.WorldLevel = pkg.ReadInt();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                // The indexer assignment lets a repeated key keep its last value instead of
                // throwing.
                record.CustomData[key] = pkg.ReadString();
            }
            return record;
        }

        public ItemRecord Clone(int stack)
        {
            // MemberwiseClone would share the dictionary, so it is replaced with a copy.
            // Otherwise, edits to one record's CustomData would also show in the other.
            ItemRecord copy = (ItemRecord)MemberwiseClone();
            copy.CustomData = new Dictionary<string, string>(CustomData);
            copy.Stack = stack;
            return copy;
        }

        public static ItemRecord FromItem(ItemDrop.ItemData item, int amount)
        {
            ItemRecord record = new ItemRecord();
            // An item with no drop prefab records an empty name, and ToItemData later returns null
            // for that record.
            record.Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            record.Stack = amount;
            record.Quality = item.m_quality;
            record.Variant = item.m_variant;
            record.Durability = item.m_durability;
            record.CrafterID = item.m_crafterID;
            record.CrafterName = item.m_crafterName ?? "";
            record.WorldLevel = item.m_worldLevel;
            if (item.m_customData != null)
            {
                record.CustomData = new Dictionary<string, string>(item.m_customData);
            }
            return record;
        }

        public static ItemDrop PrefabDrop(string prefab)
        {
            // Returns null when ObjectDB does not exist yet or the name is null or empty.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            GameObject obj = ObjectDB.instance.GetItemPrefab(prefab);
            return obj != null ? obj.GetComponent<ItemDrop>() : null;
        }

        public ItemDrop.ItemData ToItemData()
        {
            ItemDrop drop = PrefabDrop(Prefab);
            if (drop == null)
            {
                return null;
            }

            // Works on a clone so the overrides below do not change the prefab's own item data.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = Stack;
            // A stored quality of 0 or less is raised to 1. For example, a stored 0 becomes 1.
            item.m_quality = Math.Max(1, Quality);
            item.m_variant = Variant;
            item.m_durability = Durability >= 0f ? Durability : item.GetMaxDurability();
            item.m_crafterID = CrafterID;
            item.m_crafterName = CrafterName;
            item.m_worldLevel = WorldLevel;
            item.m_customData = new Dictionary<string, string>(CustomData);
            // The rebuilt item starts unequipped, whatever its source was.
            item.m_equipped = false;
            return item;
        }
    }

    internal static class ActMode
    {
        public const int Option = 1;
        public const int Accept = 2;
        public const int TurnIn = 3;
        public const int Abandon = 4;
        public const int Tale = 5;
        public const int Contract = 6;
        public const int Talk = 7;
        public const int Develop = 8;
    }

    public enum VillageLanguage
    {
        Auto,
        English,
        Polish,
        Vietnamese
    }
}
