/*
 * Blocks the local player from building, removing pieces, digging terrain, damaging structures and
 * using chests, beds, signs and item stands wherever a village stone covers the spot. Protection
 * is lifted when the Protect setting is off or the local player is admin. Each Harmony prefix goes
 * through Denied, which asks Guarding for the covering stone and shows the protected message. When
 * Denied reports true, the prefix sets the result to false and skips the original. Update is
 * polled separately and keeps _inside, _checkTimer and _shownAt between calls to notice when the
 * player crosses a village border.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsVillage;

// Inside any village square nothing is built, taken or smashed except by an admin.
// The village name appears once, as you cross into the village.
static class Protection
{
    /// <summary>
    /// Stone whose area held the player at the last check, or null. It is compared by reference, so
    /// walking from one village straight into another also counts as a crossing.
    /// </summary>
    static VillageMarker _inside;
    /// <summary>
    /// Counts down by frame time. The stone lookup in Update runs only once this reaches zero, then
    /// the timer is reset to one second.
    /// </summary>
    static float _checkTimer;

    /// <summary>
    /// Returns null, so that every check passes, when protection is switched off or the local
    /// player is admin. Otherwise it returns the stone covering pos, or null outside every village.
    /// </summary>
    public static VillageMarker Guarding(Vector3 pos) =>
        Plugin.Protect.Value && !Rpc.LocalIsAdmin() ? VillageMarker.StoneFor(pos) : null;

    public static bool Denied(Vector3 pos, bool message)
    {
        var v = Guarding(pos);
        if (v == null) return false;
        if (message && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("protected", v.VillageName));
        return true;
    }

    // Chests at the village's work sites stay open to everyone.
    static bool PublicChest(Vector3 pos)
    {
        // Looks for work-site markers of the listed kinds inside the chest's village. For example,
        // a marker 5 m away gives 25 < 36 and the chest stays public, while one 7 m away gives 49
        // and does not.
        foreach (var v in VillageMarker.InVillage(new[] { "lumber", "quarry", "forage", "hunt", "apiary", "fish" }, VillageAt(pos)))
            if ((v.transform.position - pos).sqrMagnitude < 36f) return true;   // within 6 m
        return false;
    }

    /// <summary>
    /// Outside any village this falls back to a 20 m circle around pos itself. Denied lets such
    /// chests through anyway, because no stone guards them.
    /// </summary>
    static Village VillageAt(Vector3 pos)
    {
        var v = new Village();
        var stone = VillageMarker.StoneFor(pos);
        v.Center = stone != null ? stone.transform.position : pos;
        v.Radius = stone != null ? stone.Radius : 20f;
        return v;
    }

    // Shows the village name once as you walk in, and a note as you leave.
    public static void Update()
    {
        var player = Player.m_localPlayer;
        // Clearing _inside here makes the first valid check afterwards treat the current stone as
        // newly entered.
        if (player == null || MessageHud.instance == null) { _inside = null; return; }
        _checkTimer -= Time.deltaTime;
        if (_checkTimer > 0f) return;
        _checkTimer = 1f;
        var stone = VillageMarker.StoneFor(player.transform.position);
        // Same stone, or still none, means no border was crossed.
        if (stone == _inside) return;
        var left = _inside;
        // _inside is updated before the setting check, so switching ShowVillageName on later does
        // not announce a village the player is already standing in.
        _inside = stone;
        if (!Plugin.ShowVillageName.Value) return;
        // _shownAt starts at -100, so the first entry always passes the 20 s gap. Re-entering
        // within 20 s updates _inside silently, and because stone is not null, no leaving note is
        // shown either.
        if (stone != null && Time.time - _shownAt > 20f)
        {
            _shownAt = Time.time;
            int level = VillageLevels.LevelOf(stone);
            // Level 0 shows the bare name. Level 2, for example, shows the name, a middle dot and
            // the title for level 2.
            string title = level > 0 ? VillageLevels.Title(level) : "";
            MessageHud.instance.ShowBiomeFoundMsg(title.Length > 0 ? stone.VillageName + " · " + title : stone.VillageName, true);
            return;
        }
        // The leaving note appears only when the player steps out to no village at all, not when
        // moving between villages.
        if (stone == null && left != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("leaving_village", left.VillageName), 0, null, false, true);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage)), HarmonyPrefix]
    static bool Damage(WearNTear __instance, HitData hit)
    {
        // Only hits made by the local player are judged, so each client blocks its own player's
        // damage.
        if (!(hit?.GetAttacker() is Player p) || p != Player.m_localPlayer) return true;
        return !Denied(__instance.transform.position, true);
    }

    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain"), HarmonyPrefix]
    static bool Dig(Vector3 hitPoint, Character character)
    {
        if (character == null || character != Player.m_localPlayer) return true;
        return !Denied(hitPoint, true);
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece"), HarmonyPrefix]
    static bool Remove(Piece piece, ref bool __result)
    {
        if (piece == null || !Denied(piece.transform.position, true)) return true;
        __result = false;   // Denied() already showed the message
        return false;
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix]
    static bool Place(Player __instance, Piece piece, ref bool __result)
    {
        // Admin pieces skip the village test here.
        if (piece == null || Markers.IsAdminPiece(piece)) return true;
        // Judge the placement ghost's spot, falling back to where the player stands.
        Vector3 pos = __instance.transform.position;
        // If the reflected field read throws, the error is swallowed and the player's own position
        // is judged instead.
        try
        {
            var ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost != null) pos = ghost.transform.position;
        }
        catch { }
        if (!Denied(pos, true)) return true;
        __result = false;
        return false;
    }

    // Work-site chests stay open; any other chest in a village square is locked.
    [HarmonyPatch(typeof(Container), "Interact"), HarmonyPrefix]
    static bool Chest(Container __instance, Humanoid character, ref bool __result)
    {
        // Container protection has its own setting. With it off, every chest opens even inside a
        // village.
        if (character != Player.m_localPlayer || !Plugin.ProtectContainers.Value) return true;
        if (PublicChest(__instance.transform.position)) return true;
        if (!Denied(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Bed), "Interact"), HarmonyPrefix]
    static bool Bed(Bed __instance, Humanoid human, ref bool __result)
    {
        if (human != Player.m_localPlayer || !Denied(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Sign), "Interact"), HarmonyPrefix]
    static bool Sign(Sign __instance, Humanoid character, ref bool __result)
    {
        if (character != Player.m_localPlayer || !Denied(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact)), HarmonyPrefix]
    static bool StandTake(ItemStand __instance, Humanoid user, ref bool __result)
    {
        if (user != Player.m_localPlayer || !Denied(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem)), HarmonyPrefix]
    static bool StandPut(ItemStand __instance, Humanoid user, ref bool __result)
    {
        if (user != Player.m_localPlayer || !Denied(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }

    static float _shownAt = -100f;
}
