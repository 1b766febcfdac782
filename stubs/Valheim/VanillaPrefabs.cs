// Stand-in for the game's own prefabs (Valheim's vanilla objects are not available here): the
// player, items, creatures, trees, rocks, pickables and building pieces this project names, built
// from tables with the components, colliders, layers and data the project looks for.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;
using SK = Skills.SkillType;

public static class VanillaPrefabs
{
    static Transform s_parent;
    static List<GameObject> s_list;
    static Dictionary<string, GameObject> s_named;
    static GameObject s_projectile, s_dig;

    // Every prefab active under the inactive parent, ZNetView first. Items come first, as the
    // rest refer to them.
    public static List<GameObject> Create(Transform inactiveParent)
    {
        s_parent = inactiveParent;
        s_list = new List<GameObject>();
        s_named = new Dictionary<string, GameObject>();
        s_projectile = Make("bow_projectile", "Default", false);
        s_projectile.AddComponent<Projectile>();
        s_dig = Child(s_parent, "digg_v3", Vector3.zero);
        s_dig.AddComponent<DigMark>();
        Items();
        Creatures();
        WorldObjects();
        Pieces();
        PlayerPrefab();
        return s_list;
    }

    // ---------------------------------------------------------------- items

    // Groups of plain items: type, max stack, weight, names.
    static readonly (IT type, int stack, float weight, string names)[] s_plain =
    {
        (IT.Material, 50, 2f, "Wood Stone FineWood RoundLog ElderBark Obsidian Coal"),
        (IT.Material, 50, 0.5f, "Resin Flint LeatherScraps DeerHide TrollHide WolfPelt LoxPelt Guck Sap Softtissue Needle Chain LinenThread Flax Barley Thunderstone YmirRemains QueenBee Eitr Thistle Dandelion GreydwarfEye BoneFragments Entrails Ooze Bloodbag FreezeGland Crystal SerpentScale RawMeat DeerMeat NeckTail HareMeat LoxMeat"),
        (IT.Material, 30, 10f, "CopperOre TinOre IronScrap SilverOre Copper Tin Bronze Iron Silver"),
        (IT.Material, 100, 0.5f, "BronzeNails IronNails CarrotSeeds TurnipSeeds OnionSeeds"),
        (IT.Material, 50, 0.1f, "Amber AmberPearl Ruby SilverNecklace"),
        (IT.Material, 999, 0f, "Coins"),
        (IT.Consumable, 50, 0.1f, "Raspberry Blueberries Cloudberry Mushroom MushroomYellow MushroomBlue Carrot Turnip Onion Honey"),
        (IT.Consumable, 20, 0.5f, "QueensJam CookedMeat NeckTailGrilled FishCooked Bread"),
        (IT.Consumable, 10, 0.5f, "MeadHealthMinor MeadStaminaMinor MeadTasty MeadPoisonResist MeadHealthMedium MeadFrostResist MeadStaminaMedium BarleyWine MeadHealthMajor"),
        (IT.Fish, 20, 1f, "Fish1"),
        (IT.Ammo, 100, 0.1f, "FishingBait FishingBaitForest FishingBaitSwamp FishingBaitCave FishingBaitPlains FishingBaitOcean FishingBaitMistlands"),
        (IT.Trophy, 20, 2f, "TrophyDeer TrophyBoar"),
        (IT.Misc, 1, 1f, "Tankard"),
        (IT.Customization, 1, 0f, "HairNone Hair1 Hair2 Hair3 Hair4 Hair5 Hair6 BeardNone Beard1 Beard2 Beard3 Beard4 Beard5 Beard6"),
        (IT.Chest, 1, 5f, "ArmorRagsChest ArmorLeatherChest ArmorTrollLeatherChest ArmorBronzeChest"),
        (IT.Legs, 1, 5f, "ArmorRagsLegs ArmorLeatherLegs ArmorTrollLeatherLegs ArmorBronzeLegs"),
        (IT.Helmet, 1, 1f, "HelmetLeather HelmetBronze HelmetMidsummerCrown HelmetFishingHat"),
        (IT.Shoulder, 1, 4f, "CapeDeerHide CapeTrollHide CapeWolf CapeLinen"),
        (IT.Shield, 1, 4f, "ShieldWood ShieldBronzeBuckler ShieldBanded"),
    };

    static readonly Dictionary<string, int> s_values = new Dictionary<string, int>
    { { "Amber", 5 }, { "AmberPearl", 10 }, { "Ruby", 20 }, { "SilverNecklace", 30 } };

    // Weapons, tools and arrows: type, skill, tool tier, damage, swing animation, chain length,
    // reach. A bow or arrow ("shoots") fires the bow projectile.
    static readonly (string name, IT type, SK skill, int tier, string damage, string anim, int chain, float range)[] s_arms =
    {
        ("KnifeFlint", IT.OneHandedWeapon, SK.Knives, 0, "slash=8 pierce=4", "knife_stab", 3, 1.6f),
        ("KnifeCopper", IT.OneHandedWeapon, SK.Knives, 1, "slash=12 pierce=6", "knife_stab", 3, 1.6f),
        ("SpearFlint", IT.OneHandedWeapon, SK.Spears, 0, "pierce=20", "spear_poke", 0, 2.4f),
        ("SpearBronze", IT.OneHandedWeapon, SK.Spears, 2, "pierce=35", "spear_poke", 0, 2.4f),
        ("SwordBronze", IT.OneHandedWeapon, SK.Swords, 2, "slash=35", "swing_longsword", 3, 2f),
        ("SwordIron", IT.OneHandedWeapon, SK.Swords, 3, "slash=55", "swing_longsword", 3, 2f),
        ("MaceBronze", IT.OneHandedWeapon, SK.Clubs, 2, "blunt=35", "mace_secondary", 3, 2f),
        ("Club", IT.OneHandedWeapon, SK.Clubs, 0, "blunt=12", "swing_axe", 3, 1.8f),
        ("Torch", IT.Torch, SK.Clubs, 0, "blunt=4 fire=12", "swing_axe", 3, 1.8f),
        ("AxeStone", IT.OneHandedWeapon, SK.Axes, 0, "slash=10 chop=20", "swing_axe", 3, 1.8f),
        ("AxeBronze", IT.OneHandedWeapon, SK.Axes, 2, "slash=25 chop=40", "swing_axe", 3, 1.8f),
        ("PickaxeAntler", IT.TwoHandedWeapon, SK.Pickaxes, 1, "pierce=6 pickaxe=20", "swing_pickaxe", 0, 1.8f),
        ("PickaxeBronze", IT.TwoHandedWeapon, SK.Pickaxes, 2, "pierce=10 pickaxe=30", "swing_pickaxe", 0, 1.8f),
        ("Bow", IT.Bow, SK.Bows, 0, "pierce=22", "bow_fire", 0, 0f),
        ("BowFineWood", IT.Bow, SK.Bows, 0, "pierce=32", "bow_fire", 0, 0f),
        ("ArrowWood", IT.Ammo, SK.Bows, 0, "pierce=22", "bow_fire", 0, 0f),
        ("ArrowFlint", IT.Ammo, SK.Bows, 0, "pierce=27", "bow_fire", 0, 0f),
        ("ArrowBronze", IT.Ammo, SK.Bows, 0, "pierce=32", "bow_fire", 0, 0f),
        ("ArrowIron", IT.Ammo, SK.Bows, 0, "pierce=42", "bow_fire", 0, 0f),
        ("ArrowFrost", IT.Ammo, SK.Bows, 0, "pierce=26 frost=52", "bow_fire", 0, 0f),
        ("Hammer", IT.Tool, SK.Unarmed, 0, "", "swing_hammer", 0, 1.8f),
        ("Hoe", IT.Tool, SK.Unarmed, 0, "", "swing_hoe", 0, 1.8f),
        ("Cultivator", IT.Tool, SK.Unarmed, 0, "", "swing_hoe", 0, 1.8f),
        ("FishingRod", IT.Tool, SK.Fishing, 0, "", "fishing_cast", 0, 1.8f),
    };

    static void Items()
    {
        foreach (var g in s_plain)
            foreach (string name in Words(g.names))
            {
                var s = NewItem(name, g.type, g.stack, g.weight);
                if (s_values.TryGetValue(name, out int v)) s.m_value = v;
                if (g.type is IT.Shield or IT.Helmet or IT.Chest or IT.Legs or IT.Shoulder) { s.m_useDurability = true; s.m_maxQuality = 4; }
                if (g.stack == 30) s.m_teleportable = false;
            }
        foreach (var a in s_arms)
        {
            bool ammo = a.type == IT.Ammo;
            var s = NewItem(a.name, a.type, ammo ? 100 : 1, ammo ? 0.1f : 2f);
            s.m_skillType = a.skill;
            s.m_toolTier = a.tier;
            s.m_damages = Dmg(a.damage);
            s.m_useDurability = !ammo;
            s.m_maxQuality = ammo ? 1 : 4;
            s.m_attack = new Attack { m_attackAnimation = a.anim, m_attackChainLevels = a.chain, m_attackRange = a.range > 0f ? a.range : 1.8f };
            if (a.type == IT.Bow || ammo) { s.m_attack.m_attackProjectile = s_projectile; s.m_attack.m_projectileVel = 45f; }
            if (a.skill == SK.Pickaxes) s.m_spawnOnHitTerrain = s_dig;
        }
    }

    static ItemDrop.ItemData.SharedData NewItem(string name, IT type, int stack, float weight)
    {
        GameObject go = Make(name, "item", true);
        Box(go, new Vector3(0.4f, 0.4f, 0.4f));
        var s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + Token(name);
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        return s;
    }

    static ItemDrop Item(string name) => s_named.TryGetValue(name, out GameObject go) ? go.GetComponent<ItemDrop>() : null;

    // ---------------------------------------------------------------- creatures

    // name, health, faction, brain (true = MonsterAI), size, attack damage, drops (Prefab:min-max@chance).
    static readonly (string name, float health, Character.Faction faction, bool monster, float size, string attack, string drops)[] s_creatures =
    {
        ("Deer", 10, Character.Faction.AnimalsVeg, false, 1f, "", "DeerMeat:1-2 DeerHide:1-2 TrophyDeer:1@0.5"),
        ("Hare", 8, Character.Faction.AnimalsVeg, false, 0.5f, "", "HareMeat:1"),
        ("Boar", 10, Character.Faction.AnimalsVeg, true, 0.7f, "pierce=6", "RawMeat:1-2 LeatherScraps:1-2 TrophyBoar:1@0.5"),
        ("Neck", 5, Character.Faction.AnimalsVeg, true, 0.5f, "slash=5", "NeckTail:1"),
        ("Lox", 1000, Character.Faction.AnimalsVeg, true, 2.5f, "blunt=80", "LoxPelt:1-2 LoxMeat:3-4"),
        ("Greyling", 20, Character.Faction.ForestMonsters, true, 0.6f, "slash=5", "Resin:1"),
        ("Greydwarf", 40, Character.Faction.ForestMonsters, true, 1f, "blunt=10", "Resin:1 Stone:1@0.5 Wood:1@0.5 GreydwarfEye:1@0.5"),
        ("Greydwarf_Elite", 150, Character.Faction.ForestMonsters, true, 1.4f, "blunt=30", "GreydwarfEye:1-2 Stone:1-2"),
        ("Greydwarf_Shaman", 60, Character.Faction.ForestMonsters, true, 1f, "blunt=8 poison=6", "Resin:1-2 GreydwarfEye:1"),
        ("Troll", 600, Character.Faction.ForestMonsters, true, 2.5f, "blunt=60", "TrollHide:3-5 Coins:20-30"),
        ("Skeleton", 60, Character.Faction.Undead, true, 1f, "slash=20", "BoneFragments:1-2"),
        ("Skeleton_Poison", 100, Character.Faction.Undead, true, 1f, "blunt=25 poison=10", "BoneFragments:2-3"),
        ("Draugr", 100, Character.Faction.Undead, true, 1f, "slash=35", "Entrails:1-2"),
        ("Draugr_Elite", 200, Character.Faction.Undead, true, 1.1f, "slash=55", "Entrails:2-3"),
        ("Blob", 50, Character.Faction.Undead, true, 0.6f, "poison=20", "Ooze:1-2"),
        ("Leech", 60, Character.Faction.Undead, true, 0.6f, "pierce=20", "Bloodbag:1"),
        ("Wraith", 100, Character.Faction.Undead, true, 1.2f, "slash=40", "Chain:1"),
        ("Wolf", 80, Character.Faction.MountainMonsters, true, 0.9f, "slash=30", "WolfPelt:1-2"),
        ("Hatchling", 100, Character.Faction.MountainMonsters, true, 1f, "frost=30", "FreezeGland:1-2"),
        ("Fenring", 150, Character.Faction.MountainMonsters, true, 1.3f, "slash=60", "WolfPelt:1"),
        ("StoneGolem", 800, Character.Faction.MountainMonsters, true, 3f, "blunt=90", "Stone:10-20 Crystal:3-6"),
        ("Goblin", 175, Character.Faction.PlainsMonsters, true, 1f, "slash=50", "Coins:5-10"),
        ("GoblinArcher", 175, Character.Faction.PlainsMonsters, true, 1f, "pierce=40", "Coins:5-10 ArrowFlint:2-5@0.5"),
        ("GoblinBrute", 800, Character.Faction.PlainsMonsters, true, 1.8f, "blunt=90", "Coins:10-20"),
        ("Deathsquito", 10, Character.Faction.PlainsMonsters, true, 0.4f, "pierce=60", "Needle:1-2"),
    };

    static void Creatures()
    {
        foreach (var c in s_creatures)
        {
            GameObject go = Make(c.name, "character", true);
            Body(go, c.size);
            Character ch = c.monster ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
            ch.m_name = "$enemy_" + Token(c.name);
            ch.m_health = c.health;
            ch.m_faction = c.faction;
            if (!c.monster) { ch.m_runSpeed = 8f; go.AddComponent<AnimalAI>(); }
            else
            {
                ((Humanoid)ch).m_unarmedWeapon = Attacker(c.name + "_attack", c.attack, c.name == "GoblinArcher");
                // A big creature's blow reaches as far as it stands off to strike.
                ((Humanoid)ch).m_unarmedWeapon.m_itemData.m_shared.m_attack.m_attackRange = Mathf.Max(2f, 1.2f + c.size);
                go.AddComponent<MonsterAI>().m_attackRange = c.name == "GoblinArcher" ? 15f : 1.2f + c.size;
            }
            var drop = go.AddComponent<CharacterDrop>();
            foreach (var (item, min, max, chance) in Stacks(c.drops))
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item.gameObject, m_amountMin = min, m_amountMax = max, m_chance = chance });
        }
    }

    // The creature's own blow: an item kept beside the prefabs, not registered itself.
    static ItemDrop Attacker(string name, string damage, bool shoots)
    {
        GameObject go = Child(s_parent, name, Vector3.zero);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + Token(name);
        s.m_itemType = shoots ? IT.Bow : IT.OneHandedWeapon;
        s.m_damages = Dmg(damage);
        s.m_attack = new Attack { m_attackAnimation = shoots ? "bow_fire" : "attack", m_attackRange = 2f };
        if (shoots) s.m_attack.m_attackProjectile = s_projectile;
        return drop;
    }

    // A standing body: rigid body, capsule on the character layer, synced animation.
    static void Body(GameObject go, float size)
    {
        go.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        var cap = go.AddComponent<CapsuleCollider>();
        cap.radius = 0.4f * size;
        cap.height = 1.8f * size;
        cap.center = new Vector3(0f, 0.9f * size, 0f);
        go.AddComponent<ZSyncAnimation>();
    }

    // ---------------------------------------------------------------- trees, rocks, pickables

    // Trees: health, tool tier, drops of the standing tree, drops of the fallen log.
    static readonly (string name, float health, int tier, string drops, string logDrops)[] s_trees =
    {
        ("Beech1", 60, 0, "Wood:1-2", "Wood:8-10"),
        ("FirTree", 60, 0, "Wood:1-2 Resin:1", "Wood:8-10"),
        ("Pine", 100, 0, "Wood:1 Resin:1-2", "RoundLog:6-8 Wood:2-4"),
        ("Birch1", 150, 2, "Wood:1-2", "FineWood:6-8 Wood:2-4"),
        ("Oak1", 250, 2, "Wood:2-3", "FineWood:8-10 Wood:2-4"),
    };

    // Rocks: kind (5 = MineRock5, 1 = MineRock, 0 = Destructible), health, tool tier, drops.
    static readonly (string name, int kind, float health, int tier, string drops)[] s_rocks =
    {
        ("Rock_3", 5, 120, 0, "Stone:8-12"),
        ("rock4_forest", 1, 80, 0, "Stone:5-8"),
        ("Rock_destructible", 0, 40, 0, "Stone:3-5"),
        ("rock4_copper", 5, 150, 1, "CopperOre:6-10 Stone:2-4"),
    };

    // Pickables: item, amount, respawn minutes (0 = gone once picked).
    static readonly (string name, string item, int amount, float respawn)[] s_pickables =
    {
        ("RaspberryBush", "Raspberry", 1, 300), ("BlueberryBush", "Blueberries", 1, 300), ("CloudberryBush", "Cloudberry", 1, 300),
        ("Pickable_Mushroom", "Mushroom", 1, 240), ("Pickable_Mushroom_yellow", "MushroomYellow", 1, 240),
        ("Pickable_Mushroom_blue", "MushroomBlue", 1, 240), ("Pickable_Thistle", "Thistle", 1, 240),
        ("Pickable_Dandelion", "Dandelion", 1, 240), ("Pickable_Carrot", "Carrot", 1, 0), ("Pickable_Turnip", "Turnip", 1, 0),
        ("Pickable_Onion", "Onion", 1, 0), ("Pickable_Barley", "Barley", 2, 0), ("Pickable_Flax", "Flax", 2, 0),
    };

    static void WorldObjects()
    {
        foreach (var t in s_trees)
        {
            GameObject log = Make(t.name + "_log", "Default", true);
            Box(log, new Vector3(0.6f, 0.6f, 6f)).center = new Vector3(0f, 0.3f, 0f);
            var tl = log.AddComponent<TreeLog>();
            tl.m_health = t.health * 0.6f;
            tl.m_minToolTier = t.tier;
            tl.m_dropWhenDestroyed = Table(t.logDrops);

            GameObject go = Make(t.name, "static_solid", true);
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = 0.4f; cap.height = 3f; cap.center = new Vector3(0f, 1.5f, 0f);
            var tree = go.AddComponent<TreeBase>();
            tree.m_health = t.health;
            tree.m_minToolTier = t.tier;
            tree.m_dropWhenDestroyed = Table(t.drops);
            tree.m_logPrefab = log;
        }
        foreach (var r in s_rocks)
        {
            GameObject go = Make(r.name, "static_solid", true);
            Box(go, new Vector3(2f, 1.5f, 2f));
            Breakable b;
            if (r.kind == 5) { var m = go.AddComponent<MineRock5>(); m.m_dropItems = Table(r.drops); b = m; }
            else if (r.kind == 1) { var m = go.AddComponent<MineRock>(); m.m_dropItems = Table(r.drops); b = m; }
            else { var d = go.AddComponent<Destructible>(); d.m_dropWhenDestroyed = Table(r.drops); b = d; }
            b.m_health = r.health;
            b.m_minToolTier = r.tier;
        }
        foreach (var p in s_pickables)
        {
            GameObject go = Make(p.name, "piece_nonsolid", true);
            var sphere = go.AddComponent<SphereCollider>();
            sphere.center = new Vector3(0f, 0.5f, 0f);
            var pick = go.AddComponent<Pickable>();
            pick.m_itemPrefab = Item(p.item).gameObject;
            pick.m_amount = p.amount;
            pick.m_respawnTimeMinutes = p.respawn;
        }
    }

    // ---------------------------------------------------------------- building pieces

    // name | size w h d | material (w wood, h hardwood, s stone, i iron, - none) | category
    // (W workbench, S stonecutter, F furniture, C crafting, M misc) | requirements | function.
    static readonly string[] s_pieces =
    {
        "wood_floor|2 0.2 2|w|W|Wood:2|", "wood_floor_1x1|1 0.2 1|w|W|Wood:1|",
        "woodwall|2 2 0.2|w|W|Wood:2|", "wood_wall_half|2 1 0.2|w|W|Wood:1|", "wood_wall_quarter|2 0.5 0.2|w|W|Wood:1|",
        "wood_wall_log|2 2 0.5|h|W|RoundLog:2|",
        "wood_wall_roof|2 1 0.2|w|W|Wood:2|gable", "wood_wall_roof_45|2 2 0.2|w|W|Wood:2|gable",
        "wood_wall_roof_upsidedown|2 1 0.2|w|W|Wood:2|gabledown", "wood_wall_roof_45_upsidedown|2 2 0.2|w|W|Wood:2|gabledown",
        "wood_roof|2 1 2|w|W|Wood:2|rise", "wood_roof_45|2 2 2|w|W|Wood:2|rise",
        "wood_roof_top|2 0.5 2|w|W|Wood:2|", "wood_roof_top_45|2 0.7 2|w|W|Wood:2|",
        "wood_roof_ocorner|2 1 2|w|W|Wood:2|", "wood_roof_icorner|2 1 2|w|W|Wood:2|",
        "wood_beam|2 0.2 0.2|w|W|Wood:2|", "wood_beam_1|1 0.2 0.2|w|W|Wood:1|",
        "wood_beam_26|2 1 0.2|w|W|Wood:2|", "wood_beam_45|2 2 0.2|w|W|Wood:2|",
        "wood_pole|0.2 1 0.2|w|W|Wood:1|", "wood_pole2|0.2 2 0.2|w|W|Wood:2|",
        "wood_pole_log|0.4 2 0.4|h|W|RoundLog:2|", "wood_pole_log_4|0.4 4 0.4|h|W|RoundLog:4|",
        "wood_door|1.6 2 0.2|w|W|Wood:4|door", "wood_gate|3 2 0.2|w|W|Wood:8|door",
        "wood_stair|2 2 2|w|W|Wood:2|rise", "wood_stepladder|1 2 1|w|W|Wood:3|",
        "wood_fence|2 1 0.2|w|W|Wood:1|", "stake_wall|2 2 0.5|w|W|Wood:4|", "piece_sharpstakes|2 1.2 1|w|W|Wood:6|",
        "stone_wall_1x1|1 1 1|s|S|Stone:3|", "stone_wall_2x1|2 1 1|s|S|Stone:6|", "stone_wall_4x2|4 2 1|s|S|Stone:12|",
        "stone_floor_2x2|2 1 2|s|S|Stone:6|", "stone_pillar|1 2 1|s|S|Stone:5|", "stone_stair|2 1 2|s|S|Stone:8|rise",
        "piece_banner01|1 2 0.1|w|F|Wood:2 LeatherScraps:2|", "piece_banner02|1 2 0.1|w|F|Wood:2 LeatherScraps:2|",
        "piece_banner03|1 2 0.1|w|F|Wood:2 LeatherScraps:2|", "piece_banner04|1 2 0.1|w|F|Wood:2 LeatherScraps:2|",
        "piece_banner05|1 2 0.1|w|F|Wood:2 LeatherScraps:2|",
        "piece_walltorch|0.3 0.6 0.4|i|F|Iron:1 Resin:2|fire Resin 6 2",
        "piece_groundtorch|0.3 1.5 0.3|i|F|Iron:2 Resin:2|fire Resin 6 2",
        "piece_groundtorch_wood|0.3 1.5 0.3|w|F|Wood:2 Resin:2|fire Resin 4 2",
        "piece_brazierfloor01|0.8 0.9 0.8|i|F|Bronze:5 Coal:2|fire Coal 5 2",
        "hearth|3 0.6 3|s|M|Stone:15|fire Wood 20 5", "fire_pit|1.6 0.4 1.6|s|M|Stone:5 Wood:2|fire Wood 10 3",
        "bonfire|2 1 2|s|M|Stone:8 Wood:5|fire Wood 10 3",
        "piece_bench01|2 0.8 0.6|w|F|Wood:8|chair", "piece_logbench01|2 0.5 0.6|w|F|Wood:4|chair",
        "piece_chair|0.6 1 0.6|w|F|Wood:4|chair", "piece_chair02|0.7 1.1 0.7|h|F|FineWood:4|chair",
        "piece_chair03|0.8 1.2 0.8|h|F|FineWood:6 Bronze:1|chair", "piece_throne01|1.2 2 1|h|F|FineWood:10 Bronze:2 DeerHide:2|chair",
        "piece_table|2 0.9 1|w|F|Wood:8|", "piece_table_oak|3 0.9 1.2|h|F|FineWood:12|",
        "bed|1 0.6 2|w|F|Wood:8|bed", "piece_bed02|2 0.8 2.4|h|F|FineWood:8 DeerHide:5|bed",
        "piece_chest_wood|1.2 0.8 0.7|w|F|Wood:10|chest 5 2", "piece_chest|1.5 1 0.8|h|F|FineWood:10 Iron:2|chest 6 3",
        "barrell|0.8 1.2 0.8|w|F|Wood:4|",
        "rug_deer|2 0.05 1.5|-|F|DeerHide:4|", "rug_wolf|2 0.05 1.5|-|F|WolfPelt:4|",
        "rug_fur|2 0.05 1.5|-|F|LoxPelt:4|", "rug_straw|2 0.05 1.5|-|F|Barley:4|",
        "piece_maypole|1 5 1|w|F|Wood:10 Dandelion:5|",
        "sign|1 0.6 0.1|w|F|Wood:1 Coal:1|sign", "itemstand|0.6 0.6 0.1|w|F|Wood:1 DeerHide:1|stand",
        "itemstandh|0.6 0.1 0.6|w|F|Wood:1 DeerHide:1|stand",
        "ArmorStand|1 2 0.6|h|F|FineWood:8 BronzeNails:5|", "ArmorStand_Male|1 2 0.6|h|F|FineWood:8 BronzeNails:5|",
        "wood_stack|2 1 1|w|M|Wood:10|", "stone_pile|2 1 1|s|M|Stone:10|", "coal_pile|1.5 0.8 1|-|M|Coal:10|",
        "piece_workbench|2 1 1.2|w|C|Wood:10|station", "piece_workbench_ext1|1 1.5 1|w|C|Wood:5 Flint:5|",
        "piece_workbench_ext2|1 1 1|w|C|Wood:10 DeerHide:2|",
        "forge|2 1.5 1.5|s|C|Stone:4 Coal:4 Wood:10 Copper:6|station", "forge_ext1|1 1 1|i|C|Stone:5 Wood:5|",
        "piece_stonecutter|1.5 1 1|s|C|Wood:10 Iron:2 Stone:4|station", "piece_cauldron|1 1 1|i|C|Tin:10|station",
        "fermenter|1.2 1.4 1.2|h|C|FineWood:30 Bronze:5 Resin:10|", "piece_cookingstation|1.5 0.8 0.6|i|C|Wood:2 Flint:2|",
        "smelter|1.5 3 1.5|s|C|Stone:50 Coal:5|smelter", "charcoal_kiln|2 2.5 2|s|C|Stone:20 Wood:10|kiln",
        "piece_beehive|0.8 1.2 0.8|w|M|Wood:10 QueenBee:1|hive",
    };

    static void Pieces()
    {
        var table = Child(s_parent, "_HammerPieceTable", Vector3.zero).AddComponent<PieceTable>();
        foreach (string row in s_pieces)
        {
            string[] f = row.Split('|');
            string name = f[0];
            float[] sz = Array.ConvertAll(Words(f[1]), Num);
            var size = new Vector3(sz[0], sz[1], sz[2]);
            GameObject go = Make(name, "piece", true);
            Box(go, size);
            Model(go, size);
            string token = "$piece_" + Token(name.StartsWith("piece_") ? name.Substring(6) : name);
            var piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_category = f[3] switch
            {
                "W" => Piece.PieceCategory.BuildingWorkbench, "S" => Piece.PieceCategory.BuildingStonecutter,
                "F" => Piece.PieceCategory.Furniture, "C" => Piece.PieceCategory.Crafting, _ => Piece.PieceCategory.Misc
            };
            var reqs = new List<Piece.Requirement>();
            foreach (var (item, amount, _, _) in Stacks(f[4])) reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount });
            piece.m_resources = reqs.ToArray();
            var wnt = go.AddComponent<WearNTear>();
            (wnt.m_materialType, wnt.m_health) = f[2] switch
            {
                "h" => (WearNTear.MaterialType.HardWood, 400f), "s" => (WearNTear.MaterialType.Stone, 1000f),
                "i" => (WearNTear.MaterialType.Iron, 1500f), "-" => (WearNTear.MaterialType.Wood, 100f), _ => (WearNTear.MaterialType.Wood, 200f)
            };
            Function(go, f[5], token, size);
            table.m_pieces.Add(go);
        }
        Item("Hammer").m_itemData.m_shared.m_buildPieces = table;
    }

    // The piece's working part, from its table entry.
    static void Function(GameObject go, string spec, string token, Vector3 size)
    {
        string[] w = Words(spec);
        switch (w.Length > 0 ? w[0] : "")
        {
            case "gable": Snaps(go, new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(1, size.y, 0)); break;
            case "gabledown": Snaps(go, new Vector3(-1, size.y, 0), new Vector3(1, size.y, 0), new Vector3(1, 0, 0)); break;
            case "rise":
                float x = size.x / 2f, z = size.z / 2f;
                Snaps(go, new Vector3(-x, 0, -z), new Vector3(x, 0, -z), new Vector3(-x, size.y, z), new Vector3(x, size.y, z));
                break;
            case "door": go.AddComponent<Door>().m_name = token; break;
            case "chest":
                var c = go.AddComponent<Container>();
                c.m_name = token; c.m_width = int.Parse(w[1]); c.m_height = int.Parse(w[2]);
                break;
            case "bed":
                var bed = go.AddComponent<Bed>();
                bed.m_name = token; bed.m_spawnPoint = Child(go.transform, "spawn", new Vector3(0f, size.y, 0f)).transform;
                break;
            case "chair":
                var chair = go.AddComponent<Chair>();
                chair.m_name = token; chair.m_attachPoint = Child(go.transform, "attach", new Vector3(0f, 0.5f, 0f)).transform;
                break;
            case "fire":
                var fire = go.AddComponent<Fireplace>();
                fire.m_name = token; fire.m_fuelItem = Item(w[1]); fire.m_maxFuel = Num(w[2]); fire.m_startFuel = Num(w[3]);
                fire.m_secPerFuel = 1800f;
                break;
            case "smelter":
                Smelter(go, token, "Coal", 10, 20, 30f, "CopperOre Copper TinOre Tin IronScrap Iron SilverOre Silver");
                break;
            case "kiln": Smelter(go, token, null, 25, 0, 15f, "Wood Coal RoundLog Coal FineWood Coal"); break;
            case "hive":
                var hive = go.AddComponent<Beehive>();
                hive.m_name = token; hive.m_honeyItem = Item("Honey"); hive.m_maxHoney = 4; hive.m_secPerUnit = 1200f;
                break;
            case "sign":
                var sign = go.AddComponent<Sign>();
                sign.m_name = token;
                GameObject text = Child(go.transform, "Text", new Vector3(0f, size.y / 2f, size.z / 2f + 0.01f));
                sign.m_textWidget = text.AddComponent<TMPro.TextMeshProUGUI>();
                break;
            case "stand": go.AddComponent<ItemStand>().m_name = token; break;
            case "station": go.AddComponent<CraftingStation>(); break;
        }
    }

    static void Smelter(GameObject go, string token, string fuel, int maxOre, int maxFuel, float secs, string pairs)
    {
        var s = go.AddComponent<Smelter>();
        s.m_name = token;
        s.m_fuelItem = fuel != null ? Item(fuel) : null;
        s.m_maxOre = maxOre;
        s.m_maxFuel = maxFuel;
        s.m_fuelPerProduct = maxFuel > 0 ? 2 : 0;
        s.m_secPerProduct = secs;
        string[] p = Words(pairs);
        for (int i = 0; i + 1 < p.Length; i += 2)
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(p[i]), m_to = Item(p[i + 1]) });
        s.m_outputPoint = Child(go.transform, "output", new Vector3(0f, 0.5f, 1.6f)).transform;
    }

    // A look-only model whose mesh box is the piece's size, standing on the pivot.
    static void Model(GameObject go, Vector3 size)
    {
        GameObject m = Child(go.transform, "model", Vector3.zero);
        // The mesh is given bounds but no vertices, triangles or material, so the renderer draws
        // nothing, unlike the game's pieces, which carry modelled meshes; only the bounds give the
        // piece its size.
        var mesh = new Mesh { name = go.name };
        mesh.bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size);
        m.AddComponent<MeshFilter>().sharedMesh = mesh;
        m.AddComponent<MeshRenderer>();
    }

    static void Snaps(GameObject go, params Vector3[] points)
    {
        foreach (Vector3 p in points) Child(go.transform, "_snappoint", p).tag = "snappoint";
    }

    // ---------------------------------------------------------------- the player

    static void PlayerPrefab()
    {
        GameObject go = Make("Player", "character", false);
        Body(go, 1f);
        go.AddComponent<VisEquipment>().m_isPlayer = true;
        go.AddComponent<Skills>();
        go.AddComponent<Talker>();
        var p = go.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_health = 100f;
        GameObject visual = Child(go.transform, "Visual", Vector3.zero);
        // This Animator is given no controller, so it has no states or parameters, unlike the
        // game's player, whose visual runs a full animation controller.
        visual.AddComponent<Animator>();
        p.m_visual = visual;
        p.m_unarmedWeapon = Attacker("PlayerUnarmed", "blunt=6", false);
    }

    // ---------------------------------------------------------------- helpers

    // A registered prefab: under the inactive parent, ZNetView first, on its layer.
    static GameObject Make(string name, string layer, bool persistent)
    {
        GameObject go = Child(s_parent, name, Vector3.zero);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        s_list.Add(go);
        s_named[name] = go;
        return go;
    }

    static GameObject Child(Transform parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        if (parent != s_parent) go.layer = parent.gameObject.layer;
        return go;
    }

    static BoxCollider Box(GameObject go, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return box;
    }

    // Every entry drops each time, with its own stack range.
    static DropTable Table(string spec)
    {
        var t = new DropTable { m_oneOfEach = true };
        foreach (var (item, min, max, _) in Stacks(spec))
            t.m_drops.Add(new DropTable.DropData { m_item = item.gameObject, m_stackMin = min, m_stackMax = max, m_weight = 1f });
        t.m_dropMin = t.m_dropMax = t.m_drops.Count;
        return t;
    }

    // "Prefab:min[-max][@chance] ..." of known items.
    static List<(ItemDrop item, int min, int max, float chance)> Stacks(string spec)
    {
        var list = new List<(ItemDrop, int, int, float)>();
        foreach (string s in Words(spec))
        {
            string[] at = s.Split('@'), nm = at[0].Split(':'), range = nm[1].Split('-');
            ItemDrop item = Item(nm[0]) ?? throw new InvalidOperationException("VanillaPrefabs: no item " + nm[0]);
            int min = int.Parse(range[0]);
            list.Add((item, min, range.Length > 1 ? int.Parse(range[1]) : min, at.Length > 1 ? Num(at[1]) : 1f));
        }
        return list;
    }

    static HitData.DamageTypes Dmg(string spec)
    {
        var d = new HitData.DamageTypes();
        foreach (string part in Words(spec))
        {
            string[] kv = part.Split('=');
            float v = Num(kv[1]);
            switch (kv[0])
            {
                case "blunt": d.m_blunt = v; break;
                case "slash": d.m_slash = v; break;
                case "pierce": d.m_pierce = v; break;
                case "chop": d.m_chop = v; break;
                case "pickaxe": d.m_pickaxe = v; break;
                case "fire": d.m_fire = v; break;
                case "frost": d.m_frost = v; break;
                case "poison": d.m_poison = v; break;
            }
        }
        return d;
    }

    // "ArmorRagsChest" -> "armor_rags_chest", so the name token reads as words.
    static string Token(string name)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_') { if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_'); continue; }
            if (char.IsUpper(c) && i > 0 && sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    static string[] Words(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // Where a pickaxe strikes the ground: terrain is looks only here, so the mark just goes away.
    sealed class DigMark : MonoBehaviour
    {
        void Start() => Destroy(gameObject);
    }
}
