/*
 * Builds villager prefabs by cloning the game's Player prefab once vanilla prefabs are available:
 * one plain prefab plus one per shop id. Each clone gets a Villager component seeded with the
 * Player's Character and Humanoid fields and a VillagerAI, and has its Player-only components
 * destroyed; shop prefabs also get a Trader on a child object. PrefabFor maps a role to the prefab
 * name it spawns from. FillVanillaShops stocks empty shop traders later, so it needs ZNetScene to
 * exist and these prefabs to be registered.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VikingsVillage;

/// <summary>
/// The villager is cloned from the real Player prefab and a few components are swapped: Player-only components are
/// removed, a VillagerAI is added, and a Trader is added on shop roles.
///
/// One prefab per shop; the Trader's title is <c>$vv_shop_*</c>.
/// </summary>
internal static class VillagerPrefabs
{
    public const string Base = "VV_Villager";
    public const string Group = "VikingsVillage";

    /// <summary>Components stripped off the cloned Player.</summary>
    private static readonly string[] Drop =
    {
        "PlayerController", "Talker", "ShipControlls", "Tutorial", "Player", "Skills"
    };

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    /// <summary>The prefab a villager of this role is built from.</summary>
    public static string PrefabFor(string role)
    {
        var def = Content.Current.Role(role);
        // Falls back to Base when the role has no shop or names a shop missing from Shops.Ids, so
        // an unknown shop still spawns a plain villager.
        return !string.IsNullOrEmpty(def.Shop) && Array.IndexOf(Shops.Ids, def.Shop) >= 0 ? Shops.PrefabName(def.Shop) : Base;
    }

    private static void Create()
    {
        // Unsubscribing first means a later firing of the event does not try to clone and register
        // the same names again.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        // An empty shop string marks the plain villager, and Make skips the Trader for it.
        Make(Base, "");
        foreach (var id in Shops.Ids)
        {
            Make(Shops.PrefabName(id), id);
        }
    }

    /// <summary>shop empty = plain villager.</summary>
    private static void Make(string name, string shop)
    {
        // Exceptions are caught per prefab, so one failing shop does not stop the rest of Create's
        // loop.
        try
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(name, "Player");
            if (go == null)
            {
                Plugin.Log.LogError($"Could not clone the Player prefab for {name}");
                return;
            }

            // The Player is read before stripping because it is destroyed further down.
            var donor = go.GetComponent<Player>();
            var h = go.AddComponent<Villager>();
            // The Villager starts with the Player's configured Character and Humanoid fields; the
            // assignments after this override only the values that differ.
            CopyFields(donor, h);
            h.m_name = "$vv_villager";
            h.m_group = Group;
            h.m_faction = Character.Faction.Dverger;
            h.m_health = 300f;
            h.m_walkSpeed = 1.55f;
            h.m_speed = 2.6f;
            h.m_runSpeed = 5.2f;
            // Empty arrays mean the villager spawns with no default or random gear.
            h.m_defaultItems = new GameObject[0];
            h.m_randomWeapon = new GameObject[0];
            h.m_randomArmor = new GameObject[0];
            h.m_randomShield = new GameObject[0];
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_randomItems = new Humanoid.RandomItem[0];
            h.m_boss = false;
            h.Shop = shop;

            var ai = go.AddComponent<VillagerAI>();
            ai.m_viewRange = 30f;
            ai.m_viewAngle = 120f;
            ai.m_hearRange = 15f;
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_randomMoveRange = 6f;
            ai.m_randomMoveInterval = 9f;
            ai.m_moveMinAngle = 10f;
            ai.m_smoothMovement = true;
            ai.m_avoidFire = true;
            ai.m_afraidOfFire = false;
            ai.m_avoidWater = true;
            ai.m_aggravatable = false;
            ai.m_jumpInterval = 0f;

            // Strip the player, in several passes.
            for (var pass = 0; pass < 3; pass++)
            {
                // Unity will not remove a component that another one still requires, so later
                // passes retry once the requiring component is gone.
                foreach (var drop in Drop)
                {
                    // Components are listed again for each name, so ones destroyed earlier are not
                    // visited.
                    foreach (var c in go.GetComponents<Component>())
                    {
                        if (c != null && c.GetType().Name == drop)
                        {
                            UnityEngine.Object.DestroyImmediate(c);
                        }
                    }
                }
            }
            // This only logs; the prefab is still registered below.
            if (go.GetComponent<Player>()) { Plugin.Log.LogError($"{name}: the Player component could not be removed — villagers will not work."); }

            var nv = go.GetComponent<ZNetView>();
            // Persistent so the villager's ZDO is kept with the world.
            nv.m_persistent = true;
            nv.m_type = ZDO.ObjectType.Default;
            nv.m_distant = false;

            // Shows this character's own worn gear and weapons; m_isPlayer makes it read the ZDO like a player.
            var vis = go.GetComponent<VisEquipment>();
            if (vis != null) { vis.m_isPlayer = true; }

            Trader trader = null;
            if (!string.IsNullOrEmpty(shop))
            {
                // The trader sits on a child object of the villager.
                var traderGo = new GameObject(name);
                // Passing false keeps the child at the villager's origin.
                traderGo.transform.SetParent(go.transform, false);
                trader = traderGo.AddComponent<Trader>();
                InitTrader(trader, shop);
            }

            // Registration comes after the Trader setup, so the registered prefab includes the
            // child Trader.
            PrefabManager.Instance.AddPrefab(go);

            if (Plugin.DebugLog.Value)
            {
                var comps = new List<string>();
                foreach (var c in go.GetComponents<Component>()) { comps.Add(c.GetType().Name); }
                Plugin.Log.LogInfo($"{name} components: {string.Join(", ", comps.ToArray())}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Villager prefab {name} failed: {e}");
        }
    }

    private static void InitTrader(Trader t, string shop)
    {
        // Any field that is still null and is an EffectList or a List<T> gets a new empty
        // instance; null fields of other types stay null.
        foreach (var f in typeof(Trader).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (f.GetValue(t) != null) { continue; }
            if (f.FieldType == typeof(EffectList)) { f.SetValue(t, new EffectList()); }
            else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
            {
                f.SetValue(t, Activator.CreateInstance(f.FieldType));
            }
        }
        t.m_name = "$vv_shop_" + shop;
        t.m_standRange = -1f; t.m_greetRange = -1f; t.m_byeRange = -10f;
        t.m_randomTalkInterval = 1000000f;
        // An empty stock list is what FillVanillaShops checks for when it decides to add vanilla
        // goods.
        t.m_items = new List<Trader.TradeItem>();
    }

    /// <summary>Fields declared on Character and Humanoid only.</summary>
    private static void CopyFields(Humanoid from, Humanoid to)
    {
        foreach (var t in new[] { typeof(Character), typeof(Humanoid) })
        {
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // Constants, readonly fields, the inventory, the net view and the seed are skipped
                // so the Villager keeps its own; fields that fail to set are ignored.
                if (f.IsLiteral || f.IsInitOnly || f.Name == "m_inventory" || f.Name == "m_nview" || f.Name == "m_seed") { continue; }
                try { f.SetValue(to, f.GetValue(from)); } catch { }
            }
        }
    }

    /// <summary>Without Traders Extended, shop traders with no stock get the vanilla goods.</summary>
    public static void FillVanillaShops()
    {
        // Does nothing while Traders Extended is active or before a scene exists.
        if (Integrations.TradersExtended || ZNetScene.instance == null) { return; }
        foreach (var id in Shops.Ids)
        {
            var prefab = ZNetScene.instance.GetPrefab(Shops.PrefabName(id));
            var t = prefab != null ? prefab.GetComponentInChildren<Trader>(true) : null;
            // Only traders with zero items are filled, so stock that was already set is left
            // alone.
            if (t != null && t.m_items.Count == 0) { Shops.FillVanilla(t, id); }
        }
    }
}
