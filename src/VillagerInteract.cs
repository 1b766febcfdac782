/*
 * Covers talking and trading with a villager and finding their home. The home is stored as two
 * synced ZDO values, and HomeZdo looks it up through the village index first. Hover text and
 * Interact are shown or allowed only once the identity is Ready.
 */
using UnityEngine;

namespace VikingsVillage
{
    // talking and trading with a villager, and where their home is
    public partial class Villager
    {
        public string Shop = "";

        // their hall, for where the compass sends the player (synced, saved)
        internal ZDOID HomeId
        {
            get
            {
                ZDO z = m_nview.GetZDO();
                long u = z.GetLong(ZHomeU, 0L);
                uint i = (uint)z.GetInt(ZHomeI, 0);
                // Both parts zero means no home has been set.
                return (u != 0 || i != 0) ? new ZDOID(u, i) : ZDOID.None;
            }
        }

        internal void SetHome(ZDOID id)
        {
            ZDO z = m_nview.GetZDO();
            z.Set(ZHomeU, id.UserID);
            // The ID is stored as an int, and the getter casts it back to uint, so large values
            // come back unchanged.
            z.Set(ZHomeI, (int)id.ID);
        }

        internal ZDO HomeZdo()
        {
            if (m_nview == null || !m_nview.IsValid()) return null;
            ZDO z = m_nview.GetZDO();
            // The index lookup by village key and seed comes first, and the stored HomeId is used
            // only as a fallback.
            ZDO home = VillageIndex.HomeOf(z.GetLong(ZKey, 0L), z.GetInt("vv_seed", 0));
            if (home != null) return home;
            ZDOID id = HomeId;
            return !id.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        }

        public override string GetHoverName() => DisplayName;

        public override string GetHoverText()
        {
            if (!Ready) return "";
            string text = $"<color=#FFB75E>{DisplayName}</color>  <color=#BFB5A0>{Role.Title}</color>";
            string mark = VillageClient.MarkerFor(Id.Role);
            if (mark == "!+") text += $"\n<color=#5CF2D6>{Loc.T("nc_hover_start")}</color>";
            else if (mark == "?+") text += $"\n<color=#5CF2D6>{Loc.T("nc_hover_turn_in")}</color>";
            else if (mark == "!") text += $"\n<color=#FFD24A>{Loc.T("hover_has_task")}</color>";
            else if (mark == "?") text += $"\n<color=#FFD24A>{Loc.T("hover_turn_in")}</color>";
            // Sleeping villagers show no talk or trade prompt.
            if (Sleeping) return text + $"\n<color=#9A9A9A>{Loc.T("hover_sleeping")}</color>";
            text += $"\n[<color=yellow><b>$KEY_Use</b></color>] {Loc.T("hover_talk")}";
            if (HasShop) text += $"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] {Loc.T("hover_trade")}";
            // Localize resolves the $KEY_ placeholders into the player's key bindings.
            return Localization.instance.Localize(text);
        }

        // use → the dialogue window opens directly; alt-use → goods (traders)
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player may interact, with a tap rather than a hold, and only with a
            // villager who is Ready and awake.
            if (hold || user != Player.m_localPlayer || !Ready || Sleeping) return false;
            // Alt-use on a villager without a shop falls through to the dialogue.
            if (alt && HasShop)
            {
                OpenShop();
                return true;
            }
            DialogueUI.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
