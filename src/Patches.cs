using HarmonyLib;
using UnityEngine;

namespace VikingsVillage;

static class Patches
{
    // Registers the RPCs and compatibility patches; the server loads its village state.
    [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
    static void GameStart()
    {
        // RPCs are registered on every Game start, so both client and server have the handlers
        // before any message arrives.
        Rpc.Register();
        Rpc.ResetAdmin();
        Compat.Apply(Plugin.HarmonyInstance);
        if (ZNet.instance != null && ZNet.instance.IsServer()) VillageServer.EnsureLoaded();
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPostfix]
    static void ZNetDestroy()
    {
        // Tears down server and client state and closes every window, so nothing stale carries
        // over into the next world.
        VillageServer.Unload();
        VillageClient.Reset();
        Rpc.ResetAdmin();
        if (DialogueUI.IsOpen) DialogueUI.Close();
        if (JournalUI.IsOpen) JournalUI.Close();
        if (AdminUI.IsOpen) AdminUI.Close();
        if (Architect.IsOpen) Architect.Close();
        Architect.CancelPlace();
    }

    // ---- input / focus swallowing ----
    // Vanilla opens its menu on Escape, so we just stop Menu.Update while our UI has focus
    // or a blueprint is being placed.
    [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
    static bool MenuUpdate() => !(Plugin.AnyWindowOpen || Plugin.ClosedThisFrame || Architect.Placing);

    // ---- quest kill tracking ----
    [HarmonyPatch(typeof(Game), "RPC_RegisterKill"), HarmonyPostfix]
    static void RegisterKill(string enemyName)
    {
        // Quest tracking must never break the game's own kill RPC, so any exception here is
        // dropped.
        try { VillageClient.OnKill(enemyName); } catch { }
    }

    // ---- combat ----

    // Hunters hit with the configured damage. Villagers can't be hurt, except guards,
    // and those only by attackers that are no player, villager or tamed creature.
    [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
    static bool Damage(Character __instance, HitData hit)
    {
        if (hit?.GetAttacker() is Villager hunter && hunter.IsHunter)
        {
            float total = hit.GetTotalDamage();
            // Scales every damage type by the same factor so the hit totals the configured value,
            // e.g. 40 total with a setting of 20 multiplies each part by 0.5. Totals at or below
            // 0.01 are left as they are, which avoids dividing by near zero.
            if (total > 0.01f) hit.m_damage.Modify(Plugin.HuntsmanDamage.Value / total);
        }
        // Returning false skips the vanilla damage RPC altogether, so non-guard villagers take no
        // hit at all.
        if (!(__instance is Villager v)) return true;
        if (!v.IsGuard) return false;
        var attacker = hit?.GetAttacker();
        // A hit with no attacker (a fall or a trap, for instance) is also dropped for guards.
        return attacker != null && !attacker.IsPlayer() && !(attacker is Villager) && !attacker.IsTamed();
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character)), HarmonyPostfix]
    static void IsEnemy(Character a, Character b, ref bool __result)
    {
        var av = a as Villager; var bv = b as Villager;
        if (av == null && bv == null) return;
        // Villager-to-villager never: no village fights, and two-way AlertedCombat
        // react targeting would make neighbors chase each other across the square.
        if (av != null && bv != null) { __result = false; return; }
        var villager = av ?? bv;
        var other = av != null ? b : a;
        // A hunter only counts as the aggressor: the hunter sees a wild animal as an enemy, while
        // the animal never sees the hunter as one. Tamed animals are spared.
        if (other != null && villager.IsHunter && other.GetFaction() == Character.Faction.AnimalsVeg)
        { __result = av != null && !other.IsTamed(); return; }
        // A villager that is neither guard nor hunter is never anyone's enemy, and neither is a
        // player or a tamed creature.
        if (!villager.IsGuard || other == null || other.IsPlayer() || other.IsTamed()) { __result = false; return; }
        // Guards fight monsters; players, animals, dvergr and training dummies are left alone.
        var faction = other.GetFaction();
        __result = faction is not (Character.Faction.Players or Character.Faction.AnimalsVeg or Character.Faction.Dverger or Character.Faction.TrainingDummy);
    }

    // ---- admin home placement ----

    [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix]
    static bool PlacePiece(Player __instance, Piece piece, ref bool __result)
    {
        // The architect piece is a trigger that opens the window, never a real placement, so it is
        // always refused, even for admins.
        if (piece != null && piece.gameObject.name.StartsWith("VV_Architect", System.StringComparison.Ordinal))
        {
            __result = false;
            if (Rpc.LocalIsAdmin()) Architect.Open();
            else __instance.Message(MessageHud.MessageType.Center, Rpc.AdminDenied());
            return false;
        }
        // Ordinary pieces pass through untouched; admin-only pieces are refused for everyone else.
        if (!Markers.IsAdminPiece(piece) || Rpc.LocalIsAdmin()) return true;
        __instance.Message(MessageHud.MessageType.Center, Rpc.AdminDenied());
        __result = false;
        return false;
    }

    // Adopted trader-kind villagers: the prefab's own trader logic stays off.
    [HarmonyPatch(typeof(Trader), "Update"), HarmonyPrefix]
    static bool TraderUpdate(Trader __instance) =>
        __instance.transform.parent == null || __instance.GetComponentInParent<Villager>() == null;

    [HarmonyPatch(typeof(Trader), "RandomTalk"), HarmonyPrefix]
    static bool TraderTalk(Trader __instance) =>
        __instance.transform.parent == null || __instance.GetComponentInParent<Villager>() == null;

    // While a blueprint is being placed, the local player's attacks do nothing.
    [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPrefix]
    static bool StartAttack(Humanoid __instance, ref bool __result)
    {
        if (!Architect.Placing || __instance != Player.m_localPlayer) return true;
        __result = false;
        return false;
    }
}
