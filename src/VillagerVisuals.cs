using System;
using UnityEngine;

namespace VikingsVillage
{
    // the sims-style life: sleeping, emotes, greetings, the markers above
    // their heads — everything that makes them read as people. Most of this
    // shows on EVERY client (synced ZDO), since the world is shared.
    public partial class Villager
    {
        // synced keys the rest of the mod reads
        public const string ZInBed = "vv_inbed";
        public const string ZSleep = "vv_sleep";
        public const string ZEmote = "vv_emote";
        public const string ZEmoteId = "vv_emid";
        public const string ZAttach = "vv_att";
        public const string ZAttachAnim = "vv_attanim";
        public const string ZHomeU = "vv_homeU";
        public const string ZHomeI = "vv_homeI";
        public const string ZRev = "vv_rev";
        public const string ZTool = "vv_tool";
        public const string ZKey = "vv_key";

        private float _slowTimer;

        // ---- state reading (every client) -------------------------------------
        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            ZDO z = m_nview.GetZDO();
            _slowTimer -= Time.deltaTime;
            if (_slowTimer <= 0f)
            {
                // Identity, ownership, sleep and greeting checks run every half second; emotes,
                // attach animations and the marker run every frame.
                _slowTimer = 0.5f;
                // identity changed (re-roll, or placed fresh at their home)
                if (IdentityKey(z) != _identityKey) ReadIdentity();

                if (m_nview.IsOwner())
                {
                    if (!Ready) Adopt(z);
                    Housekeeping(z);
                    // Housekeeping may have destroyed this villager, so the rest of the owner work
                    // must not touch the view.
                    if (m_nview == null || !m_nview.IsValid()) return; // just removed
                    if (!_ownerApplied) ApplyAsOwner();
                    else if (Ready)
                    {
                        // The half-second interval is subtracted, so the dress check runs about
                        // every five seconds.
                        if ((_checkTimer -= _slowTimer) <= 0f)
                        {
                            _checkTimer = 5f;
                            bool needs = _expectDressed &&
                                (z.GetInt(ZDOVars.s_chestItem, 0) == 0 && z.GetInt(ZDOVars.s_legItem, 0) == 0);
                            if (needs || z.GetInt(ZDOVars.s_hairItem, 0) != _expectHair) ApplyAsOwner();
                        }
                    }
                }
                else _ownerApplied = false;

                // asleep without a bed to lie in: hidden until they wake
                bool sleep = z.GetBool(ZSleep, false) && !z.GetBool(ZInBed, false);
                UpdateSleepVisual(sleep);

                LocalGreeting();
            }
            UpdateEmote(z);
            UpdateAttachAnim(z);
            UpdateMark();
        }

        private float _checkTimer = 5f;
        private int _expectHair;
        private bool _expectDressed;

        // a villager without an identity takes it over from their home once it's known
        private void Adopt(ZDO z)
        {
            // Adds the half-second tick, so a home is checked about every three seconds.
            _adoptTimer += 0.5f;
            if (_adoptTimer < 3f) return;
            _adoptTimer = 0f;
            ZDO home = HomeZdo();
            if (!Identity.IsSet(home)) return;
            // The home's identity and key are copied in, then read back so the villager becomes
            // Ready.
            Identity.Read(home).Write(z);
            z.Set(ZKey, home.GetLong(ZKey, 0L));
            ReadIdentity();
        }

        // owner: orphans and child/role mismatches leave of their own accord
        private float _houseTimer;
        private float _aliveFor;
        private int _orphanChecks;
        private void Housekeeping(ZDO z)
        {
            _houseTimer += 0.5f;
            // Runs every ten seconds; the first checks come after twenty seconds of life.
            if (_houseTimer < 10f) return;
            _houseTimer = 0f;
            _aliveFor += 10f;
            // a fresh spawn gets time to find its home; caravans have none
            if (_aliveFor < 20f || Caravan.IsCaravan(z)) return;
            ZDO home = HomeZdo();
            if (home == null || !Identity.IsSet(home))
            {
                // Three missed checks in a row, about thirty seconds without a home, remove the
                // villager; finding the home resets the count.
                if (++_orphanChecks >= 3)
                {
                    Plugin.Log.LogInfo($"Removing villager {DisplayName} — no home found.");
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            _orphanChecks = 0;
            // heal a missing link (old saves)
            if (z.GetLong(ZKey, 0L) == 0L) z.Set(ZKey, home.GetLong(ZKey, 0L));
            // a different kind of work or a different age: the home sends the right one
            string want = VillagerPrefabs.PrefabFor(Identity.Read(home).Role);
            // When the prefab no longer matches the home's role, this one is removed so the home
            // can send the right kind.
            if (Utils.GetPrefabName(gameObject) != want)
            {
                Plugin.Log.LogInfo($"Removing villager {DisplayName} — role changed, the home will send the right one.");
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private bool _sleepShown = false;
        private void UpdateSleepVisual(bool sleep)
        {
            if (sleep == _sleepShown)
            {
                // renderers can be re-enabled behind our back — keep hidden shut
                if (sleep && m_visual != null)
                    foreach (Renderer r in m_visual.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) r.enabled = false;
                return;
            }
            _sleepShown = sleep;
            if (m_visual != null)
                foreach (Renderer r in m_visual.GetComponentsInChildren<Renderer>(true)) r.enabled = !sleep;
            foreach (Collider c in _colliders) if (c != null) c.enabled = !sleep;
            // Only the owner moves the body, so only the owner freezes it.
            if (m_nview.IsOwner()) Freeze(sleep);
            if (sleep && _mark != null) _mark.SetActive(false);
        }

        // ---- emotes & attach animations (owner writes, everyone animates) -----
        internal void Emote(string name)
        {
            if (!m_nview.IsOwner()) return;
            ZDO z = m_nview.GetZDO();
            z.Set(ZEmote, name ?? "");
            // The counter rises on every call, so playing the same emote twice still reaches the
            // other clients as a change.
            z.Set(ZEmoteId, z.GetInt(ZEmoteId, 0) + 1);
        }

        // stop whatever emote Emote started; nothing happens if none is playing
        internal void EndEmote()
        {
            if (!m_nview.IsOwner()) return;
            ZDO z = m_nview.GetZDO();
            if (z.GetString(ZEmote, "") == "") return;
            z.Set(ZEmote, "");
            z.Set(ZEmoteId, z.GetInt(ZEmoteId, 0) + 1);
        }

        internal string CurrentEmote => m_nview.GetZDO().GetString(ZEmote, "");

        private int _emoteId = -1;
        private string _loopEmote = "";
        private void UpdateEmote(ZDO z)
        {
            int id = z.GetInt(ZEmoteId, 0);
            if (id == _emoteId || m_animator == null) return;
            // The first reading only syncs the counter and does not play a one-shot emote or stop
            // trigger that began before this client joined; a held sit is still shown.
            bool first = _emoteId < 0;
            _emoteId = id;
            string emote = z.GetString(ZEmote, "");

            // looping body emotes (sit) — held until the next one is asked for
            if (_loopEmote.Length > 0)
            {
                // The held pose is released before any new emote, including an empty one.
                m_animator.SetBool("emote_" + _loopEmote, false);
                _loopEmote = "";
            }
            if (emote.Length == 0)
            {
                if (!first) m_animator.SetTrigger("emote_stop");
                return;
            }
            m_animator.ResetTrigger("emote_stop");
            if (emote == "sit")
            {
                _loopEmote = emote;
                m_animator.SetBool("emote_sit", true);
                return;
            }
            if (!first) m_animator.SetTrigger("emote_" + emote);
        }

        // looping work animations: owner writes, everyone shows
        internal void SetAttach(string anim)
        {
            if (!m_nview.IsOwner()) return;
            ZDO z = m_nview.GetZDO();
            z.Set(ZAttach, !string.IsNullOrEmpty(anim));
            z.Set(ZAttachAnim, anim ?? "");
        }

        internal bool Attached => m_nview.GetZDO().GetBool(ZAttach, false);

        private string _attachAnim = "";
        private void UpdateAttachAnim(ZDO z)
        {
            if (m_animator == null) return;
            string want = z.GetBool(ZAttach, false) ? z.GetString(ZAttachAnim, "") : "";
            // The old animator bool is cleared before the new one is set, so no two work
            // animations stay on together.
            if (want == _attachAnim) return;
            if (_attachAnim.Length > 0) m_animator.SetBool(_attachAnim, false);
            _attachAnim = want;
            if (want.Length > 0) m_animator.SetBool(want, true);
        }

        // ---- chatter ----------------------------------------------------------
        internal void Say(string text)
        {
            if (text == null || text.Length == 0 || !m_nview.IsValid()) return;
            // transient bubble, no spoken bark — everyone nearby, player included
            m_nview.InvokeRPC(ZNetView.Everybody, "VV_Say", text);
        }

        private void RPC_Say(long sender, string text) => ShowBubble(text);

        internal void ShowBubble(string text)
        {
            if (Chat.instance == null || Player.m_localPlayer == null || Sleeping || !Plugin.Bubbles.Value) return;
            // 900 is 30 m squared; further players see no bubble.
            if ((Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 900f) return;
            string resolved = Barks.Resolve(text);
            if (resolved.Length == 0) return;
            Chat.instance.SetNpcText(
                gameObject,
                Vector3.up * (IsChild ? 1.75f : 2.25f), 22f, 6.5f,
                "", Dialogue.Fill(resolved, this), false);
        }

        private float _greetCooldown;
        private void LocalGreeting()
        {
            // Called every half second, so the cooldown counts in seconds; after a greeting it
            // lasts 120 to 180 seconds.
            _greetCooldown -= 0.5f;
            Player p = Player.m_localPlayer;
            if (p == null || _greetCooldown > 0f || !Ready || Sleeping || DialogueUI.IsOpen) return;
            float d2 = (p.transform.position - transform.position).sqrMagnitude;
            // Greets only within 3.5 m.
            if (d2 > 3.5f * 3.5f) return;
            _greetCooldown = 120f + UnityEngine.Random.Range(0f, 60f);
            string g = Barks.Pick(this, "greet", VillageClient.Saga, VillageClient.Ctx(Id.Role));
            if (g.Length > 0) ShowBubble(g);
        }

        // the local player starts talking: the owner's brain turns to them
        internal void BeginTalk()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !m_nview.IsValid()) return;
            m_nview.InvokeRPC("VV_Talk", p.GetZDOID());
        }

        internal void EndTalk()
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("VV_TalkEnd");
        }

        private void RPC_Talk(long sender, ZDOID player)
        {
            // Only the owner's brain reacts, and the RPC without a target reaches that owner.
            if (m_nview.IsOwner() && Brain != null) Brain.BeginTalk(player);
        }

        private void RPC_TalkEnd(long sender)
        {
            if (m_nview.IsOwner() && Brain != null) Brain.EndTalk();
        }

        // the trading screen (alt-use)
        internal void OpenShop()
        {
            if (!HasShop || StoreGui.instance == null) return;
            TraderComp.m_name = DisplayName + " · " + Role.Title;
            // they stop what they're doing and look at the buyer
            BeginTalk();
            StoreGui.instance.Show(TraderComp);
        }

        // ---- the marker above the head ----------------------------------------
        private GameObject _mark;
        private TextMesh _markText;
        private float _markTimer;
        private void UpdateMark()
        {
            _markTimer -= Time.deltaTime;
            if (_markTimer > 0f)
            {
                // keep facing the camera between refreshes
                if (_mark != null && _mark.activeSelf && Camera.main != null)
                    _mark.transform.rotation = Quaternion.LookRotation(
                        _mark.transform.position - Camera.main.transform.position);
                return;
            }
            _markTimer = 1.5f;
            string m = Ready && !Sleeping && Player.m_localPlayer != null ? VillageClient.MarkerFor(Id.Role) : "";
            if (m.Length == 0) { if (_mark != null) _mark.SetActive(false); return; }
            if (_mark == null)
            {
                _mark = new GameObject("VV_QuestMark");
                _mark.transform.SetParent(transform, false);
                _markText = _mark.AddComponent<TextMesh>();
                Font font = Ui.FontFor(Jotunn.Managers.GUIManager.Instance != null ? Jotunn.Managers.GUIManager.Instance.NorseBold : null);
                if (font != null) { _markText.font = font; _mark.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
                _markText.anchor = TextAnchor.MiddleCenter;
                _markText.alignment = TextAlignment.Center;
                _markText.fontSize = 80;
                _markText.characterSize = 0.045f;
            }
            // floats above whatever they have on, not where the hat would be
            _mark.transform.localPosition = Vector3.up * (2.45f / Mathf.Max(0.5f, transform.localScale.y))
                * (IsChild ? 0.8f : 1f);
            // a "!+" (start) / "?+" (turn-in) marker is a Nordic Compass — the
            // quest-start and turn-in signals the rest of the mod already shares
            bool compass = m.EndsWith("+");
            _markText.text = compass ? $"{m.Substring(0, 1)}\n<size=26>{Loc.T("nc_mark")}</size>" : m;
            _markText.color = compass ? new Color(0.36f, 0.95f, 0.84f)
                : m == "?" ? new Color(1f, 0.85f, 0.25f)
                : m == "!" ? new Color(1f, 0.78f, 0.1f) : new Color(0.75f, 0.75f, 0.75f);
            _markText.anchor = compass ? TextAnchor.LowerCenter : TextAnchor.MiddleCenter;
            _mark.SetActive(true);
        }
    }
}
