/*
 * Turns a humanoid into a networked villager whose identity, role and looks come from its ZDO.
 * Awake caches the AI, trader and colliders and registers the RPC handlers, and Start adds the
 * villager to All and calls ReadIdentity. The owner then dresses it through ApplyAsOwner, which
 * sets the look, writes it to the ZDO, rebuilds the inventory and sets health. HoldTool and
 * ShowBow swap work gear, and ShootArrow and ArrowHit fire and resolve the huntsman's arrows.
 * HitFx broadcasts tree and rock hit effects to nearby players.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingsVillage
{
    public partial class Villager : Humanoid, Interactable
    {
        // ---- identity ---------------------------------------------------------
        internal Identity Id = new Identity();
        /// <summary>
        /// Starts as an empty RoleDef, so IsGuard, IsHunter and the other role properties can be
        /// read before ReadIdentity fills it.
        /// </summary>
        internal RoleDef Role = new RoleDef();
        /// <summary>
        /// The key from the last ReadIdentity; Update re-reads the identity whenever the ZDO's
        /// current key differs from it.
        /// </summary>
        private string _identityKey = "";

        /// <summary>
        /// Shared by every instance; entries are added in Start and removed in OnDestroy.
        /// </summary>
        public static readonly List<Villager> All = new List<Villager>();

        public bool IsGuard => Role.Guard;
        public bool IsHunter => Role.Work.Contains("hunt");
        public bool IsCaravan =>
            m_nview != null && m_nview.IsValid() && Caravan.IsCaravan(m_nview.GetZDO());
        /// <summary>
        /// Needs both the Trader found in Awake and a non-empty shop on the role.
        /// </summary>
        public bool HasShop => TraderComp != null && !string.IsNullOrEmpty(Role.Shop);
        public bool IsChild => Role.Child;
        /// <summary>
        /// Reads the synced flag, so every client agrees on whether the villager sleeps.
        /// </summary>
        public bool Sleeping =>
            m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZSleep, false);
        public string DisplayName => string.IsNullOrEmpty(Id.Name) ? Loc.T("villager") : Id.Name;

        public ZNetView NView => m_nview;
        public Animator Anim => m_animator;

        // builder state
        internal VillagerAI Brain;
        internal Trader TraderComp;
        /// <summary>
        /// Set by ReadIdentity from Identity.IsSet; while false, hover text, interaction and the
        /// marker stay off, and the owner keeps trying Adopt.
        /// </summary>
        internal bool Ready;     // identity known + dressed for this role
        /// <summary>
        /// Cleared by ReadIdentity and on non-owner clients, so the owner dresses again after an
        /// identity change or after taking ownership.
        /// </summary>
        private bool _ownerApplied;
        /// <summary>
        /// Begins as an empty array so UpdateSleepVisual can loop over it before Awake has run.
        /// </summary>
        private Collider[] _colliders = new Collider[0];

        // ---- lifecycle --------------------------------------------------------
        protected override void Awake()
        {
            base.Awake();
            Brain = GetComponent<VillagerAI>();
            TraderComp = GetComponentInChildren<Trader>(true);
            // The true flag includes inactive children, so sleeping can also switch colliders that
            // are disabled right now.
            _colliders = GetComponentsInChildren<Collider>(true);
            // Handlers are registered only with a valid net view; each client that receives an RPC
            // runs its own handler.
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Register<string>("VV_Say", RPC_Say);
                m_nview.Register<ZDOID>("VV_Talk", RPC_Talk);
                m_nview.Register("VV_TalkEnd", RPC_TalkEnd);
                m_nview.Register<ZDOID, Vector3>("VV_Hit", RPC_Hit);
            }
        }

        protected override void Start()
        {
            base.Start();
            All.Add(this);
            // Sets the scale, HUD, name and Ready before the first Update compares identity keys.
            ReadIdentity();
        }

        protected override void OnDestroy()
        {
            All.Remove(this);
            // The marker is created lazily by UpdateMark and parented to this villager, and it is
            // destroyed here together with the villager.
            if (_mark != null) Destroy(_mark);
            base.OnDestroy();
        }

        public override bool IsPlayer() => false;

        // ---- weapons ----------------------------------------------------------
        internal bool HasWeapon => GetRightItem() != null || GetLeftItem() != null;

        // freeze = asleep out of sight (UpdateSleepVisual drives it); everyone else stays free
        private bool _frozen;
        /// <summary>
        /// Restored when unfreezing; Freeze overwrites it with the body's constraints at the moment
        /// of freezing.
        /// </summary>
        private RigidbodyConstraints _freeConstraints = RigidbodyConstraints.FreezeRotation;
        internal void Freeze(bool on)
        {
            // Returns early if the body is already in the requested state, so a second
            // Freeze(true) cannot save FreezeAll as the free constraints.
            if (m_body == null || on == _frozen) return;
            // the body stays non-kinematic; freezing is done with constraints
            if (m_body.isKinematic) m_body.isKinematic = false;
            if (on)
            {
                _freeConstraints = m_body.constraints;
                m_body.constraints = RigidbodyConstraints.FreezeAll;
                // Gravity is turned off along with FreezeAll so the frozen body does not build up
                // a downward pull.
                m_body.useGravity = false;
            }
            else
            {
                m_body.constraints = _freeConstraints;
                m_body.useGravity = true;
            }
            _frozen = on;
        }

        // everything that decides WHO this villager is, as one comparable string
        private string IdentityKey(ZDO z)
        {
            // Any change in name, role, seed, sex, age, trait or loaded content (or its language) yields a different
            // key, which Update uses to trigger a fresh ReadIdentity.
            return z.GetString("vv_name", "") + "|" + z.GetString("vv_role", "") + "|" +
                z.GetInt("vv_seed", 0) + "|" + z.GetInt("vv_female", 0) + "|" +
                z.GetInt("vv_age", 0) + "|" + z.GetString("vv_trait", "") + "|" + Content.Current.Hash + Content.Current.Lang;
        }

        private void ReadIdentity()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            ZDO z = m_nview.GetZDO();
            // The key is stored before anything else so Update's next comparison matches and does
            // not read again.
            _identityKey = IdentityKey(z);
            Id = Identity.Read(z);
            // The role is looked up by its id in the loaded content.
            Role = Content.Current.Role(Id.Role);
            m_name = DisplayName;
            // Only guards show a health HUD.
            m_hideHud = !Role.Guard;
            // children are smaller, women slightly so
            float scale = Role.Child ? 0.74f : (Id.Female == 1 ? 0.97f : 1f);
            transform.localScale = Vector3.one * scale;
            Ready = Identity.IsSet(z);
            // Makes the owner's next Update call ApplyAsOwner for the newly read identity.
            _ownerApplied = false;
        }

        // look + outfit (owner only)
        private void ApplyAsOwner()
        {
            // Set even when not Ready, so Update does not retry each tick; ReadIdentity clears it
            // once the identity arrives.
            _ownerApplied = true;
            if (!Ready) return;
            try
            {
                // Computed from the identity; HoldTool calls it again to find the guard's weapon
                // name.
                Looks look = Looks.For(Id);
                VisEquipment v = m_visEquipment;
                if (v != null)
                {
                    v.SetModel(look.Model);
                    v.SetSkinColor(look.Skin);
                    v.SetHairColor(look.HairColor);
                    // Items are passed as the stable hash of the prefab name, and an empty name
                    // becomes 0, meaning none.
                    v.SetHairItem(look.Hair.Length > 0 ? look.Hair.GetStableHashCode() : 0);
                    v.SetBeardItem(look.Beard.Length > 0 ? look.Beard.GetStableHashCode() : 0);
                }
                // write through the ZDO too, so every client sees the same look
                ZDO zdo = m_nview.GetZDO();
                zdo.Set(ZDOVars.s_modelIndex, look.Model);
                zdo.Set(ZDOVars.s_skinColor, look.Skin);
                zdo.Set(ZDOVars.s_hairColor, look.HairColor);
                zdo.Set(ZDOVars.s_hairItem, look.Hair.Length > 0 ? look.Hair.GetStableHashCode() : 0);
                zdo.Set(ZDOVars.s_beardItem, look.Beard.Length > 0 ? look.Beard.GetStableHashCode() : 0);
                // Update's five-second check compares the ZDO against these two values and dresses
                // again if the hair differs or the chest and legs are both empty.
                _expectHair = look.Hair.Length > 0 ? look.Hair.GetStableHashCode() : 0;
                _expectDressed = look.Outfit.Count > 0;

                // Clearing everything first keeps repeated dressing from piling up duplicate
                // items.
                UnequipAllItems();
                GetInventory().RemoveAll();
                foreach (string item in look.Outfit) Wear(item);
                if (look.Weapon.Length > 0) Wear(look.Weapon);
                if (look.Shield.Length > 0) Wear(look.Shield);
                // The old tool went away with the cleared inventory, so the tool state and its
                // synced key are reset.
                _tool = "";
                _toolItem = null;
                m_nview.GetZDO().Set(ZTool, "");

                // Health is at least 50, so a role with 30 gets 50 and one with 120 gets 120. It
                // is only set and healed when it is off by more than 1, which means redressing
                // does not heal each time.
                float max = Mathf.Max(50f, Role.Health);
                if (Mathf.Abs(GetMaxHealth() - max) > 1f) { SetMaxHealth(max); Heal(max, false); }
            }
            catch (System.Exception e)
            {
                // _ownerApplied stays true, so another attempt comes only from Update's check or a
                // new identity.
                Plugin.Log.LogWarning($"Villager {Id.Name} could not be dressed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null when the item database or the prefab is missing; otherwise the item is
        /// picked up into the inventory and equipped.
        /// </summary>
        private ItemDrop.ItemData Wear(string prefab)
        {
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (obj == null) return null;
            ItemDrop.ItemData it = PickupPrefab(obj, 1, false);
            if (it != null) EquipItem(it, false);
            return it;
        }

        // work tools (woodcutter, stone quarrier) — swap loadout so the swing looks right
        internal void HoldTool(string prefab)
        {
            // Only the owner changes gear, and asking for the tool already held does nothing.
            if (!m_nview.IsOwner() || prefab == _tool) return;
            // drop what the tool replaced
            if (_toolItem != null)
            {
                UnequipItem(_toolItem, false);
                GetInventory().RemoveItem(_toolItem);
                _toolItem = null;
            }
            // A null or empty prefab means the tool is put away.
            _tool = prefab ?? "";
            if (_tool.Length > 0)
            {
                // free both hands before taking up the tool
                ItemDrop.ItemData sheathed = GetRightItem();
                if (sheathed != null) UnequipItem(sheathed, false);
                ItemDrop.ItemData off = GetLeftItem();
                if (off != null) UnequipItem(off, false);
                _toolItem = Wear(_tool);
                // An unknown prefab leaves no tool, so the synced key records none.
                if (_toolItem == null) _tool = "";
            }
            else if (IsGuard)
            {
                // back to the sheathed blade so the gear actually shows
                Looks look = Looks.For(Id);
                // Only when the right hand is empty: the inventory is searched for the item whose
                // drop prefab name matches the look's weapon.
                if (look.Weapon.Length > 0 && GetRightItem() == null)
                    foreach (ItemDrop.ItemData it in GetInventory().GetAllItems())
                        if (it.m_dropPrefab != null && it.m_dropPrefab.name == look.Weapon)
                        { EquipItem(it, false); break; }
            }
            // Written in every branch, so other clients see the tool that is held, or none.
            m_nview.GetZDO().Set(ZTool, _tool);
        }

        private string _tool = "";
        private ItemDrop.ItemData _toolItem;
        /// <summary>
        /// Counted up by Adopt in 0.5-second steps.
        /// </summary>
        private float _adoptTimer;
        /// <summary>
        /// Static, so the warning appears once for all villagers together.
        /// </summary>
        private static bool _noArrowWarned;

        // the bow is visual only — what kills is the arrow they actually shoot
        internal void ShowBow()
        {
            if (!m_nview.IsOwner() || m_visEquipment == null || ObjectDB.instance == null) return;
            string bow = ObjectDB.instance.GetItemPrefab("BowFineWood") != null
                ? "BowFineWood" : "Bow";
            // Only the visual left-hand slot is set; no bow enters the inventory.
            m_visEquipment.SetLeftItem(bow.GetStableHashCode(), 0, 1);
        }

        // owner only; false when no shot was fired
        internal bool ShootArrow(Character target)
        {
            if (!m_nview.IsOwner() || target == null || ObjectDB.instance == null) return false;
            GameObject arrowObj = ObjectDB.instance.GetItemPrefab("ArrowWood");
            ItemDrop arrowItem = arrowObj != null ? arrowObj.GetComponent<ItemDrop>() : null;
            // The projectile comes from the arrow item's attack, with the scene prefab
            // bow_projectile as a fallback.
            GameObject prefab = arrowItem != null && arrowItem.m_itemData.m_shared.m_attack != null
                ? arrowItem.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            if (prefab == null && ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab("bow_projectile");
            if (prefab == null)
            {
                if (!_noArrowWarned)
                {
                    _noArrowWarned = true;
                    Plugin.Log.LogWarning("Huntsman: no arrow projectile found — he cannot shoot.");
                }
                return false;
            }
            try
            {
                if (m_zanim != null) m_zanim.SetTrigger("bow_fire");
                // aim nose-first at where the target will be, allowing for the arrow's drop
                const float speed = 45f;
                // The arrow starts 0.6 ahead of the eyes and 0.2 below them.
                Vector3 origin = GetEyePoint() + transform.forward * 0.6f - Vector3.up * 0.2f;
                Vector3 aim = target.GetCenterPoint();
                // The flight time sets both the lead and the drop. At 45 m the flight takes 1 s,
                // so the aim moves by one second of the target's velocity, and with gravity 5 it
                // is raised by 0.5·5·1² = 2.5 m.
                float flight = Vector3.Distance(origin, aim) / speed;
                aim += target.GetVelocity() * flight;
                Projectile template = prefab.GetComponent<Projectile>();
                // Falls back to a gravity of 5 when the prefab has no Projectile.
                float g = template != null ? template.m_gravity : 5f;
                aim.y += 0.5f * g * flight * flight;
                // The length of dir is the speed of 45, so it serves as the velocity given to
                // Setup.
                Vector3 dir = (aim - origin).normalized * speed;
                GameObject proj = Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
                Projectile p = proj.GetComponent<Projectile>();
                // Without a Projectile component the spawned object is removed and no shot counts.
                if (p == null) { ZNetScene.instance.Destroy(proj); return false; }
                HitData from = new HitData();
                from.m_skill = Skills.SkillType.Bows;
                from.SetAttacker(this);
                p.Setup(this, dir, 10f, from, null, null);
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Huntsman shot failed: {e.Message}");
                return false;
            }
        }

        // shows the hit effect of a struck tree or rock to players nearby
        internal void HitFx(ZDOID target, Vector3 point)
        {
            // Sent to everybody, the sender included; each receiver decides in RPC_Hit whether to
            // show it.
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(ZNetView.Everybody, "VV_Hit", target, point);
        }

        private void RPC_Hit(long sender, ZDOID target, Vector3 point)
        {
            // 1600 is 40 m squared, so only players within 40 m see the effect.
            if (Player.m_localPlayer == null ||
                (Player.m_localPlayer.transform.position - point).sqrMagnitude > 1600f) return;
            // The target must be loaded on this client; otherwise nothing is shown.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
            if (go == null) return;
            // The first component with an effect wins, checked in the order tree, log, MineRock5,
            // MineRock, Destructible.
            EffectList fx = null;
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree != null) fx = tree.m_hitEffect;
            TreeLog log = go.GetComponent<TreeLog>();
            if (fx == null && log != null) fx = log.m_hitEffect;
            MineRock5 rock5 = go.GetComponent<MineRock5>();
            if (fx == null && rock5 != null) fx = rock5.m_hitEffect;
            MineRock rock = go.GetComponent<MineRock>();
            if (fx == null && rock != null) fx = rock.m_hitEffect;
            Destructible dst = go.GetComponent<Destructible>();
            if (fx == null && dst != null) fx = dst.m_hitEffect;
            if (fx != null) fx.Create(point, Quaternion.identity, null, 1f);
        }

        // the arrow lands: pierce damage to the target
        internal void ArrowHit(Character target)
        {
            // Only the owner applies damage, once per landed arrow, using the configured pierce
            // value.
            if (target == null || target.IsDead() || !m_nview.IsOwner()) return;
            HitData hit = new HitData();
            hit.m_damage.m_pierce = Plugin.HuntsmanDamage.Value;
            hit.m_skill = Skills.SkillType.Bows;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.GetCenterPoint() - GetEyePoint()).normalized;
            hit.m_pushForce = 5f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(this);
            target.Damage(hit);
        }

        // the animation for one swing with the work tool, so the AI can watch it
        internal string ToolSwing()
        {
            ItemDrop.ItemData wp = GetRightItem();
            // Returns an empty string when the right hand holds no weapon with an attack.
            if (wp == null || wp.m_shared.m_attack == null) return "";
            string anim = wp.m_shared.m_attack.m_attackAnimation ?? "";
            // chained attacks name their clips with a number suffix
            if (anim.Length > 0 && wp.m_shared.m_attack.m_attackChainLevels > 1) anim += "0";
            return anim;
        }
    }
}
