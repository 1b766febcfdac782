/*
 * Contract board that players can hover and use. Hovering shows its localized name and use prompt.
 * Using it opens the journal on the contracts tab, after recording which board was used.
 */
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>
    /// The contract board posted in the village. Using it opens the contracts tab of the journal.
    /// </summary>
    public class VillageBoard : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() { return Loc.T("board_name"); }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "<color=#FFB75E>" + Loc.T("board_name") + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("board_use"));
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            // Held use and non-local users are refused above. The board's network id is handed to
            // JournalUI before Open is called.
            JournalUI.Board = GetComponent<ZNetView>().GetZDO().m_uid;
            JournalUI.Open(JournalUI.Tab.Contracts);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
