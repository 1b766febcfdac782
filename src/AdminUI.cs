/*
 * Drives one shared wooden panel that edits either a villager's identity on a home marker or a
 * village stone's name and radius. The open methods build the panel on first use through Prepare
 * and store the marker. Layout then shows the rows for the chosen mode, and Show blocks game input
 * and fills the button texts through Refresh. After opening, a null _id marks stone mode, and
 * Cycle, Refresh, Save and Remove all branch on it. Edits stay in _id or _rad until Save writes
 * them to the marker; Close releases input whether it comes from Save, Remove, the X button or the
 * distance check in Update.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace VikingsVillage
{
    // On-screen editor for a villager's home marker or a village stone.
    internal static class AdminUI
    {
        static GameObject _root;
        static Text _title;
        static Text _info;
        static InputField _name;
        static Button _role, _sex, _age, _trait, _face, _rename, _save, _radius, _remove;
        /// <summary>
        /// Time.time until which a second Remove click deletes the home; 0 means not armed.
        /// </summary>
        static float _removeArmedUntil;
        static VillageMarker _marker;
        /// <summary>
        /// Working copy of the villager identity in home mode, null in stone mode, which is how the
        /// other methods tell the two modes apart.
        /// </summary>
        static Identity _id;
        /// <summary>
        /// Working radius in stone mode, stepped by the radius button and written to the marker
        /// only on Save.
        /// </summary>
        static float _rad;
        /// <summary>
        /// Maps each Row button to its label so Layout can hide or show both together.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Button, Transform> Labels = new System.Collections.Generic.Dictionary<Button, Transform>();
        /// <summary>
        /// Time.frameCount at the last Close, or -1 until the panel first closes.
        /// </summary>
        public static int ClosedFrame = -1;
        const float W = 620f, H = 520f;

        public static bool IsOpen;

        // The villager of a home marker.
        public static void OpenHome(VillageMarker m)
        {
            if (!Prepare()) return;
            _marker = m;
            ZDO z = m.Zdo;
            // An identity already on the marker's ZDO is edited; otherwise a new one is generated
            // from a random seed, and it reaches the ZDO only if the player saves.
            _id = Identity.IsSet(z) ? Identity.Read(z) : Identity.Generate("villager", UnityEngine.Random.Range(1, int.MaxValue));
            // Layout reads _id.Name in home mode, so _id must be set before this call.
            Layout(home: true);
            Show();
        }

        // The ward/guard-stone of a village.
        public static void OpenStone(VillageMarker m)
        {
            if (!Prepare()) return;
            _marker = m;
            _rad = m.Radius;
            _id = null;
            Layout(home: false);
            // Set after Layout, because Layout fills the name field only in home mode.
            _name.text = m.VillageName;
            Show();
        }

        static bool Prepare()
        {
            // Without Jotunn's front GUI canvas there is nothing to parent the panel to, so
            // opening is refused.
            if (GUIManager.CustomGUIFront == null) return false;
            // If Build throws, the half-built root is destroyed and cleared so the next open tries
            // a full build again.
            try { if (_root == null) Build(); return true; }
            catch (Exception e) { Plugin.Log.LogError("Could not build the admin panel: " + e); if (_root != null) UnityEngine.Object.Destroy(_root); _root = null; return false; }
        }

        static void Show()
        {
            _root.SetActive(true);
            IsOpen = true;
            GUIManager.BlockInput(true);
            Refresh();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // BlockInput is undone only when Show set it, so repeated Close calls don't release
            // the block twice.
            if (IsOpen) GUIManager.BlockInput(false);
            IsOpen = false;
            _marker = null;
            ClosedFrame = Time.frameCount;
        }

        /// <summary>
        /// Texts from Loc.T are read once in Build, so destroying the panel makes the next open
        /// build it again with current texts.
        /// </summary>
        public static void Rebuild()
        {
            if (IsOpen) Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            Labels.Clear();
        }

        static void Build()
        {
            Labels.Clear();
            _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "VV_Admin";
            Transform t = _root.transform;
            _title = Ui.Txt(t, "", 28, Ui.Orange, GUIManager.Instance.NorseBold, TextAnchor.UpperCenter);
            Ui.Place(_title.gameObject, 60, 16f, 500, 40);
            Ui.Btn(t, "X", 558, 18, 40, 40, () => Close());

            Text nameT = Ui.Txt(t, Loc.T("adm_name"), 16, Ui.Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Ui.Place(nameT.gameObject, 40, 76, 140, 36);
            _name = Ui.Field(t, 180, 76, 300, 36, 40);
            _rename = Ui.Btn(t, Loc.T("adm_rename"), 488, 76, 96, 36, () =>
            {
                if (_id == null) return;
                // A new random seed on every click gives a new name each time, unlike the role
                // change in Cycle, which reuses _id.Seed.
                System.Random r = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
                _id.Name = Identity.MakeName(Content.Current, r, _id.Female == 1, Content.Current.Role(_id.Role).Child);
                _name.text = _id.Name;
            });

            _role = Row(t, 124, Loc.T("adm_role"), () => Cycle("role"));
            _sex = Row(t, 168, Loc.T("adm_sex"), () => Cycle("sex"));
            _age = Row(t, 212, Loc.T("adm_age"), () => Cycle("age"));
            _trait = Row(t, 256, Loc.T("adm_trait"), () => Cycle("trait"));
            // Shares height 124 with the role row; Layout shows only one of the two.
            _radius = Row(t, 124, Loc.T("adm_radius"), () =>
            {
                float[] steps = { 20, 30, 40, 50, 60, 80, 100, 130, 160 };
                // Picks the first step above the radius plus half a metre: 40 or 45 gives 50, 49.8
                // skips to 60, and 160 or more finds none and wraps to 20.
                int n = Array.FindIndex(steps, x => x > _rad + 0.5f);
                _rad = n < 0 ? steps[0] : steps[n];
                Refresh();
            });

            _face = Ui.Btn(t, Loc.T("adm_face"), 40, 306, 540, 40, () =>
            {
                if (_id == null) return;
                // Only the seed changes, so the face changes and the name stays.
                _id.Seed = UnityEngine.Random.Range(1, int.MaxValue);
                Refresh();
                SetInfo(Loc.T("adm_face_hint"));
            });

            _info = Ui.Txt(t, "", 14, Ui.Grey, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Ui.Place(_info.gameObject, 40, 352, 540, 80);
            Ui.Fit(_info, 10, 14);
            _info.raycastTarget = false;

            _save = Ui.Btn(t, Loc.T("adm_save"), 40, 444, 340, 46, () => Save());
            _remove = Ui.Btn(t, Loc.T("adm_remove"), 388, 444, 192, 46, () => Remove());
            Ui.SetBtnColor(_remove, Ui.Bad);
            _root.SetActive(false);
        }

        /// <summary>
        /// Places a label and a wide button at height y, records the pair in Labels and returns the
        /// button, whose text Refresh fills later.
        /// </summary>
        static Button Row(Transform t, float y, string label, UnityEngine.Events.UnityAction a)
        {
            Text lab = Ui.Txt(t, label, 16, Ui.Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Ui.Place(lab.gameObject, 40, y, 140, 36);
            lab.raycastTarget = false;
            Button b = Ui.Btn(t, "", 180, y, 404, 36, a);
            Labels[b] = lab.transform;
            return b;
        }

        static void Layout(bool home)
        {
            _title.text = home ? Loc.T("adm_title_home") : Loc.T("adm_title_stone");
            // Remove applies only to homes; its text and arming are reset on every open.
            _remove.gameObject.SetActive(home);
            Ui.SetBtnText(_remove, Loc.T("adm_remove"));
            _removeArmedUntil = 0;
            foreach (Button b in new[] { _role, _sex, _age, _trait, _face, _rename })
            {
                b.gameObject.SetActive(home);
                Transform lab = FindLabel(b); if (lab != null) lab.gameObject.SetActive(home);
            }
            _radius.gameObject.SetActive(!home);
            Transform rlab = FindLabel(_radius); if (rlab != null) rlab.gameObject.SetActive(!home);
            if (home) _name.text = _id.Name;
            SetInfo(home ? Loc.T("adm_home_help") : Loc.T("adm_stone_help"));
        }

        static Transform FindLabel(Button b)
        {
            return b != null && Labels.TryGetValue(b, out Transform t) ? t : null;
        }

        static void SetInfo(string s)
        {
            if (_info != null) _info.text = s;
        }

        static void Cycle(string what)
        {
            // In stone mode there is no identity to cycle.
            if (_id == null) return;
            switch (what)
            {
                case "role":
                {
                    System.Collections.Generic.List<RoleDef> roles = Content.Current.RoleList;
                    // A role not in the list gives index -1, so the cycle starts at the first
                    // role; the last role wraps back to the first.
                    int i = roles.FindIndex(x => string.Equals(x.Id, _id.Role, StringComparison.OrdinalIgnoreCase));
                    RoleDef r = roles.Count == 0 ? null : roles[(i + 1) % roles.Count];
                    if (r == null) break;
                    bool wasChild = Content.Current.Role(_id.Role).Child;
                    _id.Role = r.Id;
                    // A role with a fixed sex (Female 0 or 1) overrides the current one; a
                    // negative value keeps it.
                    if (r.Female >= 0) _id.Female = r.Female;
                    if (r.Child) _id.Age = 0;
                    if (r.Child != wasChild)
                    {
                        // Seeded from the identity's own seed, so switching between child and
                        // adult roles gives the same name for the same seed each time.
                        System.Random rng = new System.Random(_id.Seed);
                        _id.Name = Identity.MakeName(Content.Current, rng, _id.Female == 1, r.Child);
                        _name.text = _id.Name;
                    }
                    break;
                }
                case "sex": _id.Female = 1 - _id.Female; break;
                // Steps through ages 0, 1, 2 and back to 0.
                case "age": _id.Age = (_id.Age + 1) % 3; break;
                case "trait":
                {
                    // An unknown trait gives index -1, so cycling starts at the first trait.
                    int i = Array.IndexOf(Identity.Traits, _id.Trait);
                    _id.Trait = Identity.Traits[(i + 1) % Identity.Traits.Length];
                    break;
                }
                default: break;
            }
            Refresh();
        }

        static void Refresh()
        {
            if (_id != null)
            {
                RoleDef r = Content.Current.Role(_id.Role);
                // Roles that have a shop get a tinted shop tag after the title.
                Ui.SetBtnText(_role, r.Title + (string.IsNullOrEmpty(r.Shop) ? "" : "  <color=#C8B88A>(" + Loc.T("adm_shop") + ")</color>"));
                Ui.SetBtnText(_sex, Loc.T(_id.Female == 1 ? "adm_female" : "adm_male"));
                Ui.SetBtnText(_age, Loc.T("adm_age_" + _id.Age));
                Ui.SetBtnText(_trait, Loc.T("trait_" + _id.Trait));
            }
            else
            {
                // Stone mode shows the radius rounded, so 49.6 reads "50 m".
                Ui.SetBtnText(_radius, Mathf.RoundToInt(_rad) + " m");
            }
        }

        static void Remove()
        {
            if (_marker == null || _id == null) return;
            // The first click arms the button for four seconds and swaps in the confirm text; only
            // a second click inside that window removes the home, and Update restores the text
            // once it expires.
            if (Time.time > _removeArmedUntil) { _removeArmedUntil = Time.time + 4f; Ui.SetBtnText(_remove, Loc.T("adm_remove_confirm")); return; }
            string name = Removal.RemoveHome(_marker);
            // An empty removed name falls back to the generic villager word.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("adm_removed", name.Length > 0 ? name : Loc.T("villager")));
            Close();
        }

        static void Save()
        {
            // With no marker there is nothing to write, so the panel just closes.
            if (_marker == null) { Close(); return; }
            if (_id != null)
            {
                string nm = (_name.text ?? "").Trim();
                // A blank field keeps the current name, so clearing it can't erase the villager's
                // name.
                if (nm.Length > 0) _id.Name = nm;
                _marker.WriteIdentity(_id);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("adm_saved", _id.Name));
            }
            else
            {
                // The stone's name is stored trimmed, even when empty.
                _marker.SetVillage((_name.text ?? "").Trim(), _rad);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("adm_stone_saved"));
            }
            Close();
        }

        /// <summary>
        /// While open, clears an expired Remove arming, then closes when the marker is null or the
        /// player is more than 12 m away (squared distance compared with 144).
        /// </summary>
        public static void Update()
        {
            if (!IsOpen) return;
            if (_removeArmedUntil > 0f && Time.time > _removeArmedUntil) { _removeArmedUntil = 0; Ui.SetBtnText(_remove, Loc.T("adm_remove")); }
            // Close when the marker is gone or the player wanders away.
            if (_marker == null || Player.m_localPlayer == null ||
                (_marker.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude > 12f * 12f) Close();
        }
    }
}
