/*
 * Runs one villager's behaviour on every AI tick. UpdateAI calls Think, which lets the first
 * matching concern take the tick, in this order: an open conversation, caravan travel, a door
 * escape, fighting for guards or fleeing for everyone else, queued recital lines, and a gesture
 * pause. After that it replans on a phase change or an expired timer and runs the current Act.
 * Plan picks an Act from the role and the phase of the day, and Walk carries the villager to a
 * spot before Arrive switches to the queued next Act. Work hands off to harvest, hunt, beehive and
 * fishing routines that put their yield in chests near the workplace marker, while chores move
 * fuel or wood from village chests into fires and kilns. Static claim dictionaries for markers,
 * chores and beds stop two villagers from picking the same target, and the Stuck, escape and door
 * helpers deal with a villager that has stopped moving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VikingsVillage;

/// Role-driven daily routine for a villager. Reacts to the time of day: works a trade, strolls,
/// sits, sleeps, flees or fights.
public class VillagerAI : BaseAI
{
    /// <summary>
    /// The Villager component on this object, looked up the first time V is read and then reused.
    /// </summary>
    private Villager _v;
    /// <summary>
    /// The activity Think runs each tick. None makes the next Think call Plan, whatever the replan
    /// timer says.
    /// </summary>
    private Act _act;
    /// <summary>
    /// The Act that Arrive switches to once Walk reaches _dest.
    /// </summary>
    private Act _next = Act.Idle;
    /// <summary>
    /// Target of Walk, Stroll, Patrol and the no-chair sit pose. In Patrol, Vector3.zero means no
    /// point has been chosen yet, and LieDown reads it as the spot to get up at.
    /// </summary>
    private Vector3 _dest;
    /// <summary>
    /// Whether the current Walk runs instead of walking, set by WalkTo.
    /// </summary>
    private bool _destRun;
    /// <summary>
    /// The marker this villager has claimed in Claims. It is the workplace that harvest, hunt, bees
    /// and fishing bring their yield back to.
    /// </summary>
    private VillageMarker _point;
    private Chair _chair;
    /// <summary>
    /// Wait time left at the current patrol point.
    /// </summary>
    private float _timer;
    private float _swingTimer;
    private float _emoteTimer;
    /// <summary>
    /// Shared cooldown for every spoken line. AmbientBark, the work barks and chatter all check it
    /// and reset it.
    /// </summary>
    private float _barkTimer;
    /// <summary>
    /// Seconds until Think replans even without a phase change.
    /// </summary>
    private float _replanTimer;
    /// <summary>
    /// Seconds spent without moving more than 0.25 m, counted by Stuck. Walk, harvest, chores and
    /// caravans read it to decide when to give up or teleport.
    /// </summary>
    private float _stuckTimer;
    private float _doorTimer;
    /// <summary>
    /// Seconds to stand still after a gesture. While it is above zero, Think returns before
    /// planning or dispatching.
    /// </summary>
    private float _pause;
    /// <summary>
    /// Starts empty so that the first Think sees a phase change and calls Plan.
    /// </summary>
    private string _phase = "";
    private float _fidgetTimer;
    private float _perfTimer;
    private Vector3 _lastPos;
    private ZDOID _talkTo = ZDOID.None;
    private float _talkUntil;
    private Character _enemy;
    private float _alarmCooldown;
    /// <summary>
    /// Shared by the hunter's bow shots and the guard's melee swings. Only one of the two runs at a
    /// time.
    /// </summary>
    private float _attackTimer;
    /// <summary>
    /// A door this villager opened and will close again through CloseDoorLater once _closeDoorAt
    /// passes.
    /// </summary>
    private Door _openedDoor;
    private float _closeDoorAt;
    private int _patrolIndex;
    private bool _onBreak;
    /// <summary>
    /// Swings made in the current run at a forge, wood or field marker. When it reaches
    /// _swingsInRow, a rest follows and a new run length of 3 to 6 is drawn.
    /// </summary>
    private int _swings;
    private int _swingsInRow = 5;
    /// <summary>
    /// Stops left in the current stroll. _strollStay is the wait at the current stop, and
    /// _strollFrom is the last marker visited, which PickStrollPoint skips.
    /// </summary>
    private int _strollLeft;
    private float _strollStay;
    private bool _strollHasDest;
    private bool _rounds;
    private VillageMarker _strollFrom;
    /// <summary>
    /// Recital lines still to say, as bark tokens in the form "key:part" with an optional "|name"
    /// tail. Speech says one per turn.
    /// </summary>
    private readonly System.Collections.Generic.Queue<string> _speech = new System.Collections.Generic.Queue<string>();
    private float _speechTimer;
    /// <summary>
    /// Caravan flags. _cvArrived is set once at the destination and is never cleared, and
    /// _cvLeaving makes the goodbye run a single time.
    /// </summary>
    private bool _cvArrived;
    private bool _cvLeaving;

    // harvest / hunt / bees state
    private int _hState;
    /// <summary>
    /// Harvest target and its network id; HitFx uses the id. _hState is the step number shared by
    /// the Harvest, Hunt and Bees state machines, and Plan sets it back to 0.
    /// </summary>
    private GameObject _hTarget;
    private ZDOID _hTargetId;
    private int _hSwings;
    private float _hTimer;
    private string _hItem = "";
    private VillageMarker _area;
    /// <summary>
    /// Starts at -100 so that the first WorkCenter call looks up the work area at once, because
    /// Time.time + 100 is over 10.
    /// </summary>
    private float _areaAt = -100f;
    /// <summary>
    /// Pairs of prefab name and count gathered by the hunt and by the beehives. Each is deposited
    /// as a fixed amount at the workplace and then cleared.
    /// </summary>
    private readonly List<KeyValuePair<string, int>> _carry = new List<KeyValuePair<string, int>>();
    private Beehive _hive;

    /// <summary>
    /// The bed this villager holds in BedClaims, and _bedExit is the spot it is put back at on
    /// waking.
    /// </summary>
    private Bed _bed;
    private Vector3 _bedExit;
    /// <summary>
    /// End time of the current flight and earliest time a new one may start.
    /// </summary>
    private float _fleeUntil;
    private float _fleeCooldown;
    /// <summary>
    /// Escape through a door: the door, the deadline, and a point 2.5 m past it.
    /// </summary>
    private Door _escapeDoor;
    private float _escapeUntil;
    private Vector3 _escapeOut;

    // ---- routine bookkeeping ----
    private static readonly System.Collections.Generic.Dictionary<VillageMarker, VillagerAI> Claims = new();
    /// <summary>
    /// Marker kinds a stroll may visit.
    /// </summary>
    private static readonly string[] StrollKinds =
        { "stall", "gather", "stone", "forge", "generic", "patrol", "wood", "field", "cook", "fish" };

    private Villager V => _v != null ? _v : (_v = GetComponent<Villager>());

    /// <summary>
    /// Returns false only when the base AI does. A villager that is not ready or is dead still
    /// returns true, but does not think.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        var v = V;
        if (v == null || !v.Ready || v.IsDead()) return true;

        try { Think(dt); }
        catch (System.Exception e)
        {   // one villager's error must not stop the AI for the session
            Plugin.Log.LogWarning("Villager AI (" + v.DisplayName + "): " + e.Message);
            // Act.None makes the next tick replan from scratch rather than repeat the step that
            // threw.
            _act = Act.None; _replanTimer = 5f;
        }
        return true;
    }

    /// <summary>
    /// One-line diagnostic of the planner state. dest is the straight-line distance from the
    /// current position to _dest.
    /// </summary>
    internal string DiagState() =>
        _act + " next=" + _next + " phase=" + _phase
        + " point=" + (_point != null ? _point.Kind + "/" + _point.RoleFilter : "-")
        + " stuck=" + _stuckTimer.ToString("0") + " h=" + _hState
        + " pause=" + _pause.ToString("0.0") + " talk=" + (_talkUntil > Time.time)
        + " dest=" + (_dest - transform.position).magnitude.ToString("0.0");

    /// <summary>
    /// Gives up this villager's marker claims, and removes any for destroyed markers, so other
    /// villagers can take the spots.
    /// </summary>
    protected override void OnDisable() { base.OnDisable(); Release(); }

    /// <summary>
    /// Maps the day fraction to a phase. For example, 0.20 and 0.90 are night, 0.80 is evening, and
    /// 0.50 is rain when wet and day otherwise. Evening is checked before rain, so a wet evening is
    /// still evening. With no EnvMan the phase is day.
    /// </summary>
    internal static string PhaseNow()
    {
        if (EnvMan.instance == null) return "day";
        float f = EnvMan.instance.GetDayFraction();
        if (f < 0.24f || f > 0.87f) return "night";
        if (f > 0.78f) return "evening";
        if (EnvMan.IsWet()) return "rain";
        return "day";
    }

    // ---------------------------------------------------------------- thinking

    private void Think(float dt)
    {
        // Runs every tick. The timers and door handling at the top happen before any early return,
        // so a door opened earlier still gets closed during a talk, a flight or a pause.
        var v = V;
        _barkTimer -= dt;
        _alarmCooldown -= dt;
        CloseDoorLater();

        // The order of these checks is the priority. Each one that takes the tick returns, so a
        // conversation beats a caravan, a door escape beats danger, and a recital beats a gesture
        // pause.
        if (_talkUntil > Time.time) { Talk(dt); return; }
        if (v.IsCaravan) { CaravanThink(dt); return; }
        if (Escape(dt)) return;
        if (v.IsGuard && Guard(dt)) return;
        if (!v.IsGuard && Danger(dt)) return;
        if (Speech(dt)) return;

        if (_pause > 0f)
        {
            _pause -= dt;
            StopMoving();
            // A villager left sitting keeps the sit emote when the pause ends. Any other emote is
            // ended.
            if (_pause <= 0f && v.CurrentEmote != "sit") v.EndEmote();
            return;
        }

        string phase = PhaseNow();
        _replanTimer -= dt;
        // Replans on a change of phase, a finished act or an expired timer. Plan sets a fresh
        // _replanTimer each time.
        if (phase != _phase || _act == Act.None || _replanTimer <= 0f)
        {
            _phase = phase;
            Plan();
        }

        // Fight and Flee have no case here, because Guard and Danger move the villager in those
        // acts before this point.
        switch (_act)
        {
            case Act.Walk: Walk(dt); break;
            case Act.Work: Work(dt); break;
            case Act.Sit: Sit(dt); break;
            case Act.Idle: Idle(dt); break;
            case Act.Stroll: Stroll(dt); break;
            case Act.Sleep: StopMoving(); break;
            case Act.Patrol: Patrol(dt); break;
            case Act.Chore: Chore(dt); break;
        }

        AmbientBark();
    }

    /// <summary>
    /// Stops, plays the emote and holds still for hold seconds through _pause, which Think counts
    /// down.
    /// </summary>
    private void Gesture(string emote, float hold)
    {
        StopMoving();
        V.Emote(emote);
        _pause = hold;
    }

    /// <summary>
    /// Hides the base MoveTo so any move farther than dist first ends a gesture or leaves a seat. A
    /// villager already inside dist keeps its pose. Because it hides the method rather than
    /// overriding it, this version is used only through calls on VillagerAI.
    /// </summary>
    protected new bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(transform.position, point) > dist) EndGestureForMove();
        return base.MoveTo(dt, point, dist, run);
    }

    public new void MoveTowards(Vector3 dir, bool run)
    {
        // Directions shorter than 0.1 m count as standing still, so they do not break a pose.
        if (dir.sqrMagnitude > 0.01f) EndGestureForMove();
        base.MoveTowards(dir, run);
    }

    private void EndGestureForMove()
    {
        var v = V;
        if (v == null) return;
        // LeaveSeat also ends the emote, so a seated villager needs nothing more.
        if (v.Attached) { LeaveSeat(); return; }
        if (v.CurrentEmote.Length > 0) v.EndEmote();
    }

    /// A caravan member: walk to the village, wait there until the leave time, then walk back
    /// and vanish. During a raid they stay put and cower or stand up to it.
    private void CaravanThink(float dt)
    {
        // Caravan data lives on the network object: destination, origin, leave time in server
        // ticks and a raid flag. leaving is worked out again every tick from the server clock. The
        // caravaneer leads and the rest follow the same steps.
        var v = V;
        var zdo = v.NView.GetZDO();
        var to = zdo.GetVec3("vv_cv_to", transform.position);
        var from = zdo.GetVec3("vv_cv_from", transform.position);
        long leaveAt = zdo.GetLong("vv_cv_leave", 0L);
        long now = ZNet.instance.GetTime().Ticks;
        bool leaving = now >= leaveAt;
        bool master = v.Id.Role == "caravaneer";

        // During a raid everyone stays put and faces the nearest person within 25 m. Every 6 to 10
        // s the leader cowers and calls for help if a player is within 40 m, while the others
        // challenge.
        if (zdo.GetLong("vv_cv_raid", 0L) != 0L)
        {
            StopMoving();
            var near = NearestPerson(25f);
            if (near != null) LookAt(near.GetCenterPoint());
            _emoteTimer -= dt;
            if (_emoteTimer <= 0f)
            {
                _emoteTimer = Random.Range(6f, 10f);
                v.Emote(master ? "cower" : "challenge");
                if (master && AnyPlayerNear(40f)) v.Say(Loc.T("cv_say_help"));
            }
            return;
        }

        // This runs once, on the first tick past the leave time. The goodbye and the news go out
        // only if the leader had arrived.
        if (leaving && !_cvLeaving)
        {
            _cvLeaving = true;
            _stuckTimer = 0f;
            if (master && _cvArrived)
            {
                v.Say(Loc.T("cv_say_bye"));
                Caravan.News(Village.NameAt(to), 2);
            }
        }

        var goal = leaving ? from : to;
        float dist = Utils.DistanceXZ(transform.position, goal);
        if (leaving)
        {
            // gone once back at the start, or at the latest four minutes after the leave time
            if (dist < 3f || now > leaveAt + 4 * TimeSpan.TicksPerMinute)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            m_character.SetWalk(true);
            if (!MoveTo(dt, goal, 2f, false)) Stuck(dt);
            return;
        }

        // Until the caravan arrives it walks to the destination. After _cvArrived is set it stays,
        // even if pushed more than 1.5 m away. Stuck more than 12 s, it is placed on the goal 0.3
        // m up.
        if (dist > 1.5f && !_cvArrived)
        {
            m_character.SetWalk(true);
            if (!MoveTo(dt, goal, 1.2f, false))
            {
                Stuck(dt);
                if (_stuckTimer > 12f)
                {
                    transform.position = goal + Vector3.up * 0.3f;
                    _stuckTimer = 0f;
                }
            }
            return;
        }

        StopMoving();
        // Arrival runs once. Clearing the bark timer lets the leader greet right away, and the
        // news goes out with code 1 (leaving uses 2).
        if (!_cvArrived)
        {
            _cvArrived = true;
            _barkTimer = 0f;
            if (master) Caravan.News(Village.NameAt(to), 1);
        }

        var someone = NearestPerson(10f);
        if (someone != null) LookAt(someone.GetCenterPoint());
        _emoteTimer -= dt;
        // The leader's sales talk comes at most every max(25, 0.6 × BarkInterval) seconds.
        // Random.Range(1, 5) on ints gives 1 to 4, so keys cv_say_1 to cv_say_4.
        if (master && _barkTimer <= 0f && AnyPlayerNear(18f))
        {
            _barkTimer = Mathf.Max(25f, Plugin.BarkInterval.Value * 0.6f);
            v.Say(Loc.T("cv_say_" + Random.Range(1, 5)));
            return;
        }
        // Every 14 to 26 s there is a coin flip for a gesture, and only when someone is within 10
        // m.
        if (_emoteTimer <= 0f)
        {
            _emoteTimer = Random.Range(14f, 26f);
            if (someone != null && Random.value < 0.5f)
                Gesture(master ? (Random.value < 0.5f ? "wave" : "point") : "challenge", 2.5f);
        }
    }

    /// Picks the next activity from the role and the phase of the day.
    private void Plan()
    {
        var v = V;
        var village = Village.Of(v);
        var role = v.Role;
        // The default replan comes after 90 to 180 s. A villager asleep at night only checks again
        // after 30 s and is not woken.
        _replanTimer = Random.Range(90f, 180f);
        if (_act == Act.Sleep && _phase == "night")
        {
            _replanTimer = 30f;
            return;
        }

        // Everything the previous act held is let go before choosing: bed, seat, marker claims,
        // chore stock, tool and hunt or harvest state. AbortChore reads _act == Act.Chore, so it
        // must run before anything below changes _act.
        WakeUp();
        LeaveSeat();
        Release();
        AbortChore();
        v.HoldTool("");
        _rounds = false;
        _hState = 0;
        _hTarget = null;
        _prey = null;
        _hive = null;
        // Only a work shift at a marker counts, not a break. It is read before _onBreak is
        // cleared.
        bool wasWorking = _act == Act.Work && !_onBreak;
        _onBreak = false;
        string phase = _phase;

        // Guards always patrol. A zero _dest makes Patrol choose its first point at once.
        if (role.Guard)
        {
            _act = Act.Patrol;
            _dest = Vector3.zero;
            return;
        }

        // A tavern-goer (by role or drunkard trait) sits at a free gather marker if there is one.
        // Everyone else, and a tavern-goer with no free seat, goes home to sleep.
        if (phase == "night")
        {
            bool tavern = role.Night == "tavern" || v.Id.Trait == "drunkard";
            if (tavern && Go(village, new[] { "gather" }, false, Act.Sit)) return;
            GoHome(village, Act.Sleep);
            return;
        }

        if (phase == "rain")
        {
            GoHome(village, Act.Idle);
            return;
        }

        // In the evening a plain villager may do a chore (50%). Otherwise there is an 85% chance
        // to sit at a gather marker, and the fallback is a two-stop stroll.
        if (phase == "evening")
        {
            if (role.Id == "villager" && Random.value < 0.5f && StartChore(village)) return;
            if (Random.value < 0.85f && Go(village, new[] { "gather" }, false, Act.Sit)) return;
            StartStroll(2, false);
            return;
        }

        if (role.Child)
        {
            // Random.Range on ints excludes the top, so children stroll 4 to 7 stops.
            StartStroll(Random.Range(4, 8), false);
            return;
        }

        // The jarl holds court at a generic marker for the role 55% of the time with a shorter
        // replan, and otherwise makes 3 to 5 stops on rounds, which bark along the way.
        if (v.Id.Role == "jarl")
        {
            if (Random.value < 0.55f && Go(village, new[] { "generic" }, true, Act.Work))
            {
                _replanTimer = Random.Range(70f, 130f);
                return;
            }
            StartStroll(Random.Range(3, 6), true);
            return;
        }

        // a break between work shifts
        if (wasWorking && Random.value < (string.IsNullOrEmpty(role.Shop) ? 0.3f : 0.2f))
        {
            StartStroll(Random.Range(1, 3), false);
            _onBreak = true;
            return;
        }

        // A role with no work kinds: a plain villager takes a chore 75% of the time, otherwise
        // strolls 3 to 5 stops.
        if (role.Work.Count == 0)
        {
            if (role.Id == "villager" && Random.value < 0.75f && StartChore(village)) return;
            StartStroll(Random.Range(3, 6), false);
            return;
        }

        // Otherwise it claims a work marker filtered by role, falling back to a stroll when none
        // is returned.
        if (Go(village, role.Work.ToArray(), true, Act.Work)) return;
        StartStroll(Random.Range(3, 6), false);
    }

    /// <summary>
    /// Asks FindFree for a marker of the given kinds, filtered by role when roleFilter is set,
    /// passing Claims and this villager. It claims whatever comes back and walks there. It returns
    /// false when nothing is found, and the caller then picks another activity.
    /// </summary>
    private bool Go(Village village, string[] kinds, bool roleFilter, Act then)
    {
        var marker = VillageMarker.FindFree(kinds, village, roleFilter ? V.Id.Role : null, this, Claims);
        if (marker == null) return false;
        Claims[marker] = this;
        _point = marker;
        WalkTo(marker.transform.position, then, false);
        return true;
    }

    private void GoHome(Village village, Act then)
    {
        // No marker is claimed for home, so Arrive does not turn to face one.
        _point = null;
        WalkTo(village.HomePos, then, false);
    }

    /// <summary>
    /// Starts a Walk and resets the stuck tracking from here, so stuck time from the last errand
    /// does not carry over.
    /// </summary>
    private void WalkTo(Vector3 dest, Act then, bool run)
    {
        _dest = dest;
        _destRun = run;
        _act = Act.Walk;
        _next = then;
        _stuckTimer = 0f;
        _lastPos = transform.position;
    }

    /// <summary>
    /// Collects the keys first and removes them afterwards, because removing from a Dictionary
    /// during foreach throws. Destroyed markers compare equal to null and are swept out here too.
    /// </summary>
    private void Release()
    {
        var gone = new List<VillageMarker>();
        foreach (var kv in Claims)
            if (kv.Value == this || kv.Key == null) gone.Add(kv.Key);
        foreach (var m in gone) Claims.Remove(m);
    }

    private void Walk(float dt)
    {
        V.EndEmote();
        m_character.SetWalk(!_destRun);
        float dist = Vector3.Distance(transform.position, _dest);
        // Arrives when MoveTo reports the 1.1 m radius reached, or when within 3 m and stuck more
        // than 3 s. Close enough counts as there.
        if (MoveTo(dt, _dest, 1.1f, _destRun) || (dist < 3f && _stuckTimer > 3f))
        {
            StopMoving();
            _stuckTimer = 0f;
            Arrive();
            return;
        }

        Stuck(dt);
        if (_stuckTimer > 6f && dist >= 3f)
        {
            // unwatched, an unreachable errand is finished on the spot
            bool watched = AnyPlayerNear(25f) || PlayerNear(_dest, 25f);
            if ((!watched && _stuckTimer > 8f) || _stuckTimer > 20f)
            {
                StopMoving();
                transform.position = _dest + Vector3.up * 0.3f;
                _stuckTimer = 0f;
                _lastPos = transform.position;
                Arrive();
                return;
            }

            // Before that, a straight push on the flat plane toward the goal is added while
            // pathing fails.
            var dir = _dest - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) MoveTowards(dir.normalized, _destRun);
        }
    }

    /// <summary>
    /// True when any player stands within r of pos, comparing squared distances.
    /// </summary>
    private static bool PlayerNear(Vector3 pos, float r)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && (p.transform.position - pos).sqrMagnitude < r * r) return true;
        return false;
    }

    private void Arrive()
    {
        // Switches to the queued act and gives every act timer a random start. The villager turns
        // toward a point 3 m in front of its marker.
        _act = _next;
        _timer = 0f;
        _swingTimer = Random.Range(1f, 2.5f);
        _emoteTimer = Random.Range(8f, 18f);
        _fidgetTimer = Random.Range(30f, 70f);
        _perfTimer = Random.Range(20f, 50f);
        if (_point != null) LookAt(_point.transform.position + _point.transform.forward * 3f);

        switch (_act)
        {
            case Act.Sleep:
                StopMoving();
                V.EndEmote();
                LieDown();
                break;
            case Act.Work:
                V.HoldTool(ToolFor(_point != null ? _point.Kind : ""));
                break;
            case Act.Sit:
                // The chair is the nearest untaken one within 3.5 m. With none, Sit falls back to
                // the sit emote on the spot.
                _chair = FindChair(_dest, 3.5f);
                break;
        }
    }

    /// <summary>
    /// Maps a fire or kiln to the time its claim runs out. Claim sets it 90 s ahead, and Claimed
    /// counts an entry only until then; nothing here removes entries.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Component, float> ChoreClaims = new();
    /// <summary>
    /// Marker kinds whose nearby chests are searched for fuel other than wood.
    /// </summary>
    static readonly string[] StockKinds = { "lumber", "quarry", "forage", "hunt", "apiary", "fish" };
    static readonly string[] ForageItems =
    {
        "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "MushroomBlue",
        "Thistle", "Dandelion", "Carrot", "Turnip", "Onion", "Barley", "Flax"
    };
    const int ChoreFuel = 1, ChoreKiln = 2;

    /// <summary>
    /// Chore state. _chState is 0 to fetch, 1 to feed and 2 when done. _chFree marks a chore that
    /// needs no chest, and _chItem is a prefab name, not the shared item name.
    /// </summary>
    private int _chKind;
    private string _chItem = "";
    private int _chState;
    private int _chAmount;
    private Container _chSource;
    private Component _chTarget;
    private float _chTimer;
    private bool _chFree;

    static bool Claimed(Component c) =>
        c != null && ChoreClaims.TryGetValue(c, out float t) && t > Time.time;

    static void Claim(Component c) { if (c != null) ChoreClaims[c] = Time.time + 90f; }

    /// <summary>
    /// Fuel stored on the target's network object, or 0 when it has no valid view.
    /// </summary>
    static float Fuel(Component c)
    {
        var nv = c.GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    /// The most-stocked chest in the village holding at least `need` of the item.
    static Container StockChest(Village village, string itemName, string[] kinds, int need)
    {
        // A chest is found through each of its colliders in each marker's 5 m sphere, but a strict
        // greater-than keeps the first of equals. Chests in use are skipped. With chests holding 3
        // and 7 and need 1, the 7 wins.
        Container best = null;
        int most = 0;
        foreach (var m in VillageMarker.InVillage(kinds, village))
            foreach (var c in Physics.OverlapSphere(m.transform.position, 5f))
            {
                var cont = c.GetComponentInParent<Container>();
                if (cont == null || cont.IsInUse() || cont.GetInventory() == null) continue;
                int n = cont.GetInventory().CountItems(itemName);
                if (n >= need && n > most) { best = cont; most = n; }
            }
        return best;
    }

    /// <summary>
    /// Turns a prefab name into the shared item name that Inventory counts by. It returns "" when
    /// the prefab or ObjectDB is missing.
    /// </summary>
    static string SharedName(string prefab)
    {
        var obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = obj != null ? obj.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : "";
    }

    /// One chore: refuel the lowest fire in the village, or load a charcoal kiln with wood,
    /// taking the stock from a village chest.
    private bool StartChore(Village village)
    {
        // Fires and kilns are looked for within the village radius plus 5 m. A fire is picked
        // first, a kiln only when no fire qualifies.
        if (village == null || ObjectDB.instance == null) return false;
        float r = village.Radius + 5f;
        Fireplace fire = null;
        float lowest = 0.5f; // only fires below half fuel
        foreach (var f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (f == null || f.m_infiniteFuel || !f.m_canRefill || f.m_fuelItem == null || f.m_maxFuel <= 0) continue;
            if ((f.transform.position - village.Center).sqrMagnitude > r * r || Claimed(f)) continue;
            float pct = Fuel(f) / f.m_maxFuel;
            // The emptiest fire below half fuel wins. For example, 2 of 10 is 0.2, which beats 4
            // of 10.
            if (pct < lowest) { lowest = pct; fire = f; }
        }
        if (fire != null)
        {
            var prefab = fire.m_fuelItem.gameObject.name;
            // Example: max 10 and fuel 2.3 give ceil(7.7) = 8, kept between 1 and 10.
            int need = Mathf.Clamp(Mathf.CeilToInt(fire.m_maxFuel - Fuel(fire)), 1, 10);
            string item = SharedName(prefab);
            // Wood comes from a lumber chest. Other fuel comes from a stock chest, or failing that
            // a kiln chest holding it.
            var chest = prefab == "Wood"
                ? StockChest(village, item, new[] { "lumber" }, 1)
                : StockChest(village, item, StockKinds, 1) ?? KilnChestWith(village, item);
            // A resin fire goes ahead with no chest as a free chore, which skips the fetch.
            if (chest != null || prefab == "Resin")
            { BeginChore(ChoreFuel, fire, chest, prefab, need, chest == null); return true; }
        }

        foreach (var k in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
        {
            if (k == null || Utils.GetPrefabName(k.gameObject) != "charcoal_kiln") continue;
            if ((k.transform.position - village.Center).sqrMagnitude > r * r || Claimed(k)) continue;
            int queue = QueueSize(k), coal = CoalNear(k), half = HalfStack("Coal");
            // A kiln is skipped once queued wood plus coal nearby reaches half a coal stack, or
            // its queue is full. Example: half 25, coal 12 and queue 3 give min(10, m_maxOre − 3,
            // 10), so 10 wood when the kiln has room.
            if (coal + queue >= half || queue >= k.m_maxOre) continue;
            int amount = Mathf.Min(new[] { 10, k.m_maxOre - queue, half - coal - queue });
            if (amount <= 0) continue;
            var chest = StockChest(village, SharedName("Wood"), new[] { "lumber" }, 1);
            if (chest == null) continue;
            BeginChore(ChoreKiln, k, chest, "Wood", amount, false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// With a source chest the chore starts by fetching, otherwise it goes straight to feeding. The
    /// 90 s claim keeps others off the target, and the 150 s replan leaves time to finish.
    /// </summary>
    private void BeginChore(int kind, Component target, Container src, string item, int amount, bool free)
    {
        _chKind = kind; _chTarget = target; _chSource = src; _chItem = item; _chAmount = amount; _chFree = free;
        _chState = src != null ? 0 : 1;
        _chTimer = 0f; _stuckTimer = 0f;
        Claim(target);
        _act = Act.Chore; _replanTimer = 150f;
    }

    /// <summary>
    /// Half of the item's stack size, at least 1. For example, 50 gives 25 and 1 gives 1. It is 25
    /// when the prefab is not found.
    /// </summary>
    static int HalfStack(string prefab)
    {
        var obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = obj != null ? obj.GetComponent<ItemDrop>() : null;
        return item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize / 2) : 25;
    }

    static System.Reflection.MethodInfo _queueSize;
    /// <summary>
    /// Looks up the Smelter method named GetQueueSize once through HarmonyLib.AccessTools and calls
    /// it by reflection. If the lookup fails, the field stays null and it is tried again on the
    /// next call, and the result is 0.
    /// </summary>
    static int QueueSize(Smelter s)
    {
        if (_queueSize == null)
            _queueSize = HarmonyLib.AccessTools.Method(typeof(Smelter), "GetQueueSize");
        try { return _queueSize != null ? (int)_queueSize.Invoke(s, null) : 0; }
        catch { return 0; } // private; an empty kiln looks the same either way
    }

    /// <summary>
    /// The container nearest the kiln among colliders within 6 m; 36 is 6 squared. Being in use
    /// does not matter here.
    /// </summary>
    static Container KilnChest(Smelter s)
    {
        Container chest = null;
        float near = 36f;
        foreach (var c in Physics.OverlapSphere(s.transform.position, 6f))
        {
            var cont = c.GetComponentInParent<Container>();
            if (cont == null || cont.GetInventory() == null) continue;
            float d = (cont.transform.position - s.transform.position).sqrMagnitude;
            if (d < near) { near = d; chest = cont; }
        }
        return chest;
    }

    /// The chest of a charcoal kiln in the village that holds the item.
    static Container KilnChestWith(Village village, string shared)
    {
        // Returns the first matching kiln chest found, not the nearest, and skips chests in use.
        float r = village.Radius + 5f;
        foreach (var s in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
        {
            if (s == null || Utils.GetPrefabName(s.gameObject) != "charcoal_kiln") continue;
            if ((s.transform.position - village.Center).sqrMagnitude > r * r) continue;
            var chest = KilnChest(s);
            if (chest != null && !chest.IsInUse() && chest.GetInventory().CountItems(shared) > 0) return chest;
        }
        return null;
    }

    /// Coal in the kiln's chest and loose on the floor around it.
    static int CoalNear(Smelter s)
    {
        // Chest coal is counted by shared name and loose drops by prefab name, within 4 m of the
        // kiln.
        int n = 0;
        var chest = KilnChest(s);
        if (chest != null) n += chest.GetInventory().CountItems(SharedName("Coal"));
        foreach (var c in Physics.OverlapSphere(s.transform.position, 4f))
        {
            var drop = c.GetComponentInParent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
                && drop.m_itemData.m_dropPrefab.name == "Coal")
                n += drop.m_itemData.m_stack;
        }
        return n;
    }

    static void StoreKilnCoal(Smelter s)
    {
        // Moves loose coal within 4 m into the kiln's chest until it holds half a stack. Only
        // whole drops are moved. Example: need 25 with 20 stored, so 5 missing: a drop of 3 goes
        // in, a drop of 8 is skipped. The seen set stops one drop being counted through two
        // colliders.
        var chest = KilnChest(s);
        if (chest == null || chest.IsInUse()) return;
        var coal = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coal") : null;
        if (coal == null) return;
        int need = HalfStack("Coal");
        var inv = chest.GetInventory();
        var seen = new System.Collections.Generic.HashSet<ItemDrop>();
        foreach (var c in Physics.OverlapSphere(s.transform.position, 4f))
        {
            var drop = c.GetComponentInParent<ItemDrop>();
            if (drop == null || !seen.Add(drop)) continue;
            if (drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null
                || drop.m_itemData.m_dropPrefab.name != "Coal") continue;
            int missing = need - inv.CountItems(drop.m_itemData.m_shared.m_name);
            if (missing <= 0) break;
            var zn = drop.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) continue;
            int stack = drop.m_itemData.m_stack;
            if (stack > missing || !inv.CanAddItem(coal, stack)) continue;
            // Ownership of the chest and of the drop is claimed before either is changed.
            chest.GetComponent<ZNetView>().ClaimOwnership();
            inv.AddItem(coal, stack);
            zn.ClaimOwnership();
            ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    /// When a chore is abandoned on the way to the target, the fetched stock goes back
    /// into the chest it came from.
    private void AbortChore()
    {
        // Only stock in hand is put back: feeding has begun, the chore is not free, and something
        // is left. _chItem is a prefab name, so GetItemPrefab resolves it. The chore fields are
        // cleared either way.
        if (_act == Act.Chore && _chState == 1 && !_chFree && _chSource != null && _chAmount > 0)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_chItem) : null;
            if (item != null && _chSource.GetInventory() != null
                && _chSource.GetInventory().CanAddItem(item, _chAmount))
            {
                _chSource.GetComponent<ZNetView>().ClaimOwnership();
                _chSource.GetInventory().AddItem(item, _chAmount);
            }
        }
        _chKind = 0;
        _chTarget = null;
        _chSource = null;
    }

    private void Chore(float dt)
    {
        var v = V;
        _chTimer -= dt;
        // A target that has disappeared ends the chore, and the next tick replans.
        if (_chTarget == null) { _act = Act.None; return; }

        if (_chState == 0) // fetch
        {
            if (_chSource == null) { _act = Act.None; return; }
            m_character.SetWalk(true);
            if (MoveTo(dt, _chSource.transform.position, 1.8f, false))
            {
                StopMoving();
                var inv = _chSource.GetInventory();
                string item = SharedName(_chItem);
                int have = inv != null ? inv.CountItems(item) : 0;
                int take = Mathf.Min(have, _chAmount);
                // An empty chest or one in use ends the chore before anything is taken, so there
                // is nothing to return.
                if (take <= 0 || _chSource.IsInUse()) { _act = Act.None; return; }
                _chSource.GetComponent<ZNetView>().ClaimOwnership();
                inv.RemoveItem(item, take);
                _chAmount = take; // AbortChore puts back only what was taken
                v.Emote("kneel");
                _pause = 1.5f;
                _chState = 1;
                _stuckTimer = 0f;
            }
            else { Stuck(dt); if (_stuckTimer > 12f) _act = Act.None; }
        }
        else if (_chState == 1) // feed
        {
            m_character.SetWalk(true);
            if (MoveTo(dt, _chTarget.transform.position, _chKind == ChoreKiln ? 2.2f : 1.7f, false))
            {
                StopMoving();
                LookAt(_chTarget.transform.position);
                var nv = _chTarget.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // One RPC per unit. Eight wood means eight RPC_AddFuel calls to a fire, or
                    // eight RPC_AddOre calls with the item to a kiln.
                    if (_chKind == ChoreFuel)
                        for (int i = 0; i < _chAmount; i++) nv.InvokeRPC("RPC_AddFuel");
                    else
                        for (int i = 0; i < _chAmount; i++) nv.InvokeRPC("RPC_AddOre", _chItem, false);
                }
                // Clearing the amount means a later AbortChore from Plan returns nothing that has
                // already been fed in.
                _chAmount = 0;
                v.Emote("kneel");
                _pause = 2f;
                _chState = 2;
                _chTimer = 2.5f;
                if (_barkTimer <= 0f && AnyPlayerNear(12f) && Random.value < 0.35f)
                {
                    string b = Barks.Pick(v, "work");
                    if (b.Length > 0) { v.Say(b); _barkTimer = Plugin.BarkInterval.Value * 0.6f; }
                }
            }
            else { Stuck(dt); if (_stuckTimer > 12f) { AbortChore(); _act = Act.None; } }
        }
        else if (_chTimer <= 0f) // done: put the kiln's loose coal into its chest
        {
            if (_chTarget is Smelter kiln) StoreKilnCoal(kiln);
            _chTarget = null;
            _act = Act.None;
        }
    }

    /// Where this villager's trade is: the nearest work area for the role, otherwise the
    /// workplace itself with a wider reach.
    private UnityEngine.Vector3 WorkCenter(out float reach)
    {
        var at = _point != null ? _point.transform.position : transform.position;
        // The work-area lookup runs at most once every 10 s and is cached in _area. With an area
        // the reach is 60 m around it. Without one it is 150 m around the marker, or around the
        // villager when there is no marker.
        if (Time.time - _areaAt > 10f)
        {
            _areaAt = Time.time;
            _area = VillageMarker.NearestArea(V.Id.Role, at, 250f);
        }

        if (_area != null) { reach = 60f; return _area.transform.position; }

        reach = 150f;
        return at;
    }

    /// A harvestable thing nearby, searched in growing radii up to the reach.
    private static UnityEngine.GameObject FindResource(string kind, Vector3 around, float reach,
        out string item)
    {
        item = "";
        // Searches out through 45, 90 and 150 m, each capped at the reach, and stops at the first
        // hit or once the reach is searched. With reach 60 that is 45 then 60.
        foreach (float r in new float[] { 45f, 90f, 150f })
        {
            float at = Mathf.Min(r, reach);
            var got = FindResource(kind, around, at, out item, true);
            if (got != null || at >= reach) return got;
        }

        return null;
    }

    /// <summary>
    /// The unused bool only tells this overload apart from the stepped search above. It checks one
    /// radius.
    /// </summary>
    private static UnityEngine.GameObject FindResource(string kind, Vector3 around, float radius,
        out string item, bool _)
    {
        item = "";
        var found = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, UnityEngine.GameObject>>();
        var seen = new HashSet<GameObject>();
        foreach (var c in Physics.OverlapSphere(around, radius))
        {
            GameObject hit = null;
            if (kind == "lumber")
            {
                var tree = c.GetComponentInParent<TreeBase>();
                if (tree != null) hit = tree.gameObject;
            }
            else if (kind == "quarry")
            {
                Component rock = c.GetComponentInParent<MineRock5>() ?? (Component)c.GetComponentInParent<MineRock>();
                if (rock == null)
                {
                    var destructible = c.GetComponentInParent<Destructible>();
                    if (destructible != null && destructible.gameObject.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0)
                        rock = destructible;
                }
                if (rock != null) hit = rock.gameObject;
            }
            else // forage: pickables of the forage items
            {
                var pick = c.GetComponentInParent<Pickable>();
                if (pick != null && pick.m_itemPrefab != null
                    && Array.IndexOf(ForageItems, pick.m_itemPrefab.name) >= 0
                    && !pick.GetPicked())
                    hit = pick.gameObject;
            }

            // A tree or rock has many colliders, so seen keeps one entry per object. Objects
            // without a valid network view are left out.
            if (hit == null || !seen.Add(hit)) continue;
            var z = hit.GetComponent<ZNetView>();
            if (z == null || !z.IsValid()) continue;
            found.Add(new(
                (hit.transform.position - around).sqrMagnitude, hit));
        }

        if (found.Count == 0) return null;
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        // Sorts by distance, then picks at random among the nearest six, so nearby workers spread
        // over targets.
        GameObject got = found[Random.Range(0, Math.Min(6, found.Count))].Value;
        string n = got.name;
        // The yield is chosen by the object's name. "Birch" or "Oak" is tested before "Pine", and
        // anything else gives Wood. Rocks give Stone, and a pickable gives its own item prefab.
        if (kind == "lumber")
            item = n.IndexOf("Birch", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("Oak", StringComparison.OrdinalIgnoreCase) >= 0 ? "FineWood"
                 : n.IndexOf("Pine", StringComparison.OrdinalIgnoreCase) >= 0 ? "RoundLog"
                 : "Wood";
        else if (kind == "quarry")
            item = "Stone";
        else { var pick = got.GetComponent<Pickable>();
               item = pick != null && pick.m_itemPrefab != null ? pick.m_itemPrefab.name : "Raspberry"; }

        return got;
    }

    /// Deals real tool damage to the harvest target.
    private void RealHit(string kind, Vector3 point)
    {
        // Sends one hit of 30 chop for lumber, or 30 pickaxe otherwise, at tool tier 2 with the
        // villager as attacker. Targets without IDestructible are left alone.
        var d = _hTarget.GetComponent<IDestructible>();
        if (d == null) return;
        var hit = new HitData();
        if (kind == "lumber") hit.m_damage.m_chop = 30f;
        else hit.m_damage.m_pickaxe = 30f;
        hit.m_toolTier = 2;
        hit.m_point = point;
        hit.m_dir = (_hTarget.transform.position - transform.position).normalized;
        hit.SetAttacker(m_character);
        d.Damage(hit);
    }

    // --------------------------------------------------------------- harvest

    private void Harvest(float dt, string kind)
    {
        // Steps through _hState: 0 search, 1 approach, 2 work, 3 carry back, 4 store. _hTimer
        // paces each step.
        var v = V;
        _hTimer -= dt;

        switch (_hState)
        {
            case 0: // look for something to harvest
                if (_hTimer > 0f) { StopMoving(); return; }
                var center = WorkCenter(out float reach);
                _hTarget = FindResource(kind, center, reach, out _hItem);
                // Finding nothing waits 20 s before the next search.
                if (_hTarget == null) { _hTimer = 20f; StopMoving(); return; }
                var nv = _hTarget.GetComponent<ZNetView>();
                _hTargetId = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
                _hState = 1;
                _stuckTimer = 0f;
                _lastPos = transform.position;
                return;

            case 1: // walk up to it
                if (_hTarget == null) { _hState = 0; return; }
                m_character.SetWalk(true);
                if (MoveTo(dt, _hTarget.transform.position, kind == "forage" ? 1.2f : 1.9f, false))
                {
                    StopMoving();
                    _hState = 2;
                    // Foraging takes 2 picks. Chopping and mining take 6 to 10 swings, since the
                    // int range excludes 11.
                    _hSwings = kind == "forage" ? 2 : Random.Range(6, 11);
                    _hTimer = 0.6f;
                    v.HoldTool(ToolFor(kind));
                    return;
                }
                Stuck(dt);
                // Stuck 10 s on the approach drops the target, and a new search follows in 2 s.
                if (_stuckTimer > 10f) { _hState = 0; _hTimer = 2f; }
                return;

            case 2: // work it
                // A target that vanished mid-work, such as a felled tree, is counted as done if 3
                // or fewer swings were left. Otherwise the worker searches again.
                if (_hTarget == null) { _hState = _hSwings <= 3 ? 3 : 0; return; }
                StopMoving();
                LookAt(_hTarget.transform.position + Vector3.up);
                if (_hTimer > 0f) return;
                if (kind == "forage")
                {
                    v.Emote("kneel");
                    _pause = 2.5f;
                    _hTimer = 3.2f;
                }
                else
                {
                    // One swing every 2.1 to 2.8 s. The hit effect needs the target's network id,
                    // and real damage is dealt only when the WorkersHarvestForReal setting is on.
                    _hTimer = Random.Range(2.1f, 2.8f);
                    string tr = v.ToolSwing();
                    if (tr.Length > 0) ZAnim(tr);
                    var at = _hTarget.transform.position + Vector3.up * (kind == "lumber" ? 0.8f : 0.5f);
                    if (!_hTargetId.IsNone()) v.HitFx(_hTargetId, at);
                    if (Plugin.WorkersHarvestForReal.Value) RealHit(kind, at);
                }
                if (--_hSwings <= 0)
                {
                    _hState = 3;
                    v.HoldTool("");
                    _stuckTimer = 0f;
                }
                return;

            case 3: // carry it back to the workplace
                m_character.SetWalk(true);
                // _point is set here, because Work only reaches Harvest through a marker's kind.
                if (MoveTo(dt, _point.transform.position, 1.4f, false))
                {
                    StopMoving();
                    _hState = 4;
                    _hTimer = 0.5f;
                    return;
                }
                Stuck(dt);
                return;

            default: // put it away
                StopMoving();
                if (_hTimer > 0f) return;
                v.Emote("kneel");
                _pause = 2.5f;
                // The item chosen when the target was found is deposited whether or not any real
                // damage was dealt.
                Deposit(_hItem);
                _hState = 0;
                _hTimer = Random.Range(4f, 9f);
                if (_barkTimer <= 0f && AnyPlayerNear(14f) && Random.value < 0.5f)
                {
                    string b = Barks.Pick(v, "work");
                    if (b.Length > 0) { v.Say(b); _barkTimer = Plugin.BarkInterval.Value * 0.6f; }
                }
                return;
        }
    }

    /// <summary>
    /// Deposits the configured yield.
    /// </summary>
    private void Deposit(string prefab) => Deposit(prefab, -1);

    /// Puts the yield into a chest by the workplace, unless that chest already holds the
    /// stockpile limit; foragers put in half. `fixedAmount` overrides the configured yield.
    private void Deposit(string prefab, int fixedAmount)
    {
        // Forager halving applies only to the configured yield, never to a fixed amount. Example:
        // a yield of 5 gives 2, and 1 stays 1.
        int amount = fixedAmount > 0 ? fixedAmount : Plugin.WorkerYield.Value;
        if (amount <= 0 || string.IsNullOrEmpty(prefab) || _point == null || ObjectDB.instance == null) return;
        var obj = ObjectDB.instance.GetItemPrefab(prefab);
        var item = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (item == null) return;

        if (fixedAmount <= 0 && V.Id.Role == "forager") amount = Math.Max(1, amount / 2);
        foreach (var c in Physics.OverlapSphere(_point.transform.position, 5f))
        {
            var cont = c.GetComponentInParent<Container>();
            if (cont == null || cont.IsInUse()) continue;
            var znet = cont.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) continue;
            var inv = cont.GetInventory();
            if (inv == null) continue;
            // The first usable chest already at the stockpile limit ends the search, so later
            // chests are not tried.
            if (inv.CountItems(item.m_itemData.m_shared.m_name) >= Plugin.StockpileLimit.Value) break;

            // A full chest with no room is passed over for the next one within 5 m.
            if (inv.CanAddItem(obj, amount))
            {
                znet.ClaimOwnership();
                inv.AddItem(obj, amount);
                break;
            }
        }
    }

    // ------------------------------------------------------------------ hunt

    private const float HuntRange = 80f;
    /// <summary>
    /// Shots are taken within 28 m. A farther prey is chased at a run to 24 m.
    /// </summary>
    private const float ShotRange = 28f;
    /// <summary>
    /// Prefab names that count as game for FindPrey.
    /// </summary>
    private static readonly string[] Prey = { "Deer", "Boar", "Hare", "Neck" };

    private Character _prey;
    /// <summary>
    /// _carcass is where the prey was last seen, used as the body's spot. _hitAt is when a fired
    /// arrow lands (0 when none is in flight). _shotAt at -100 means no recent shot.
    /// </summary>
    private Vector3 _carcass;
    private Vector3 _preyPos;
    private Vector3 _huntAt;
    private float _hitAt;
    private float _shotAt = -100f;

    /// <summary>
    /// Steps through _hState: 0 search, 1 stalk and shoot, 2 loot the body, 3 maybe another, 4
    /// home.
    /// </summary>
    private void Hunt(float dt)
    {
        var v = V;
        _hTimer -= dt;
        _attackTimer -= dt;

        switch (_hState)
        {
            case 0: // set out for the quarry
                if (_hTimer > 0f) { StopMoving(); return; }
                _huntAt = WorkCenter(out float reach);
                // With a work area, the search reaches 20 m past its reach. Without one it uses
                // HuntRange, 80 m.
                _prey = FindPrey(_huntAt, _area != null ? reach + 20f : HuntRange);
                if (_prey == null)
                {   // nothing nearby: wait and try again
                    _hTimer = 20f; StopMoving(); return;
                }
                // The first chase gets 45 s, and any pending shot or hit is cleared.
                _hState = 1; _hTimer = 45f; _shotAt = -100f; _hitAt = 0f;
                _preyPos = _prey.transform.position;
                v.HoldTool(Bow());
                v.ShowBow();
                _stuckTimer = 0f;
                break;

            case 1: // on the prey: stalk into bow range, line up, shoot
                if (_prey == null || _prey.IsDead())
                {
                    // it died where we hit it; otherwise it ran and time ran out
                    bool down = _prey != null || Time.time - _shotAt < 12f;
                    _prey = null;
                    if (down) { _carcass = _preyPos; _hState = 2; _hTimer = 1.5f; }
                    else { _hState = _carry.Count > 0 ? 4 : 0; _hTimer = 5f; }
                    break;
                }
                _preyPos = _prey.transform.position;
                // Gives up when time runs out or the prey is more than 105 m from the hunt centre,
                // compared squared.
                if (_hTimer <= 0f || (_preyPos - _huntAt).sqrMagnitude > (60f + 45f) * (60f + 45f))
                { _prey = null; _hState = 4; v.HoldTool(""); break; }     // chased off for good

                float dist = Vector3.Distance(transform.position, _preyPos);
                if (dist > ShotRange)
                {
                    m_character.SetWalk(false);
                    MoveTo(dt, _preyPos, ShotRange - 4f, true);
                }
                else
                {
                    StopMoving();
                    LookAt(_prey.GetCenterPoint());
                    // A hit lands at _hitAt with an 85% chance, if the prey is still within 43 m.
                    if (_hitAt > 0f && Time.time >= _hitAt)
                    {
                        _hitAt = 0f;
                        if (Random.value < 0.85f &&
                            Vector3.Distance(transform.position, _preyPos) < 43f)
                            v.ArrowHit(_prey);
                    }
                    // Shoots only when IsLookingAt accepts the prey's centre with a 15 tolerance,
                    // then waits 1.8 to 2.6 s. The arrow lands dist/45 s later, kept between 0.15
                    // and 1. At 27 m that is 0.6 s.
                    if (_attackTimer <= 0f && IsLookingAt(_prey.GetCenterPoint(), 15f, false))
                    {
                        _attackTimer = Random.Range(1.8f, 2.6f);
                        v.ShootArrow(_prey);
                        _shotAt = Time.time;
                        _hitAt = Time.time + Mathf.Clamp(dist / 45f, 0.15f, 1.0f);
                    }
                }
                break;

            case 2: // walk to the body and take its drops
                // Waits 1.5 s after the kill before walking over.
                if (_hTimer > 0f) { StopMoving(); break; }
                v.HoldTool("");
                m_character.SetWalk(true);
                if (MoveTo(dt, _carcass, 1.5f, false))
                {
                    StopMoving();
                    v.Emote("kneel");
                    _pause = 2.5f;
                    Collect(_carcass, 5f);
                    _hState = 3;
                }
                else { Stuck(dt); if (_stuckTimer > 10f) { Collect(_carcass, 6f); _hState = 3; } }
                break;

            case 3: // another before heading home, if one is near and fewer than 12 are carried
                int tally = 0;
                foreach (var kv in _carry) tally += kv.Value;
                if (tally < 12 && Random.value < 0.4f)
                {
                    _prey = FindPrey(transform.position, 25f);
                    if (_prey != null)
                    { _hState = 1; _hTimer = 30f; _shotAt = -100f; _hitAt = 0f;
                      _preyPos = _prey.transform.position; v.HoldTool(Bow()); v.ShowBow(); break; }
                }
                _hState = 4; break;

            default: // carry it home and put it in the village's chest
                m_character.SetWalk(true);
                if (MoveTo(dt, _point.transform.position, 1.4f, false))
                {
                    StopMoving();
                    v.Emote("kneel");
                    _pause = 2.5f;
                    // Carried pairs are deposited as fixed amounts, so forager halving and the
                    // configured yield do not apply.
                    foreach (var kv in _carry) Deposit(kv.Key, kv.Value);
                    _carry.Clear();
                    _hState = 0;
                    _hTimer = Random.Range(20f, 40f);
                }
                else Stuck(dt);
                break;
        }
    }

    /// <summary>
    /// Item name of the bow held for hunting.
    /// </summary>
    static string Bow() => "Bow";

    /// <summary>
    /// The nearest listed animal of faction AnimalsVeg within range, leaving out dead, tamed and
    /// player characters.
    /// </summary>
    private static Character FindPrey(Vector3 around, float range)
    {
        Character best = null;
        float bd = range * range;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsTamed() || c.IsPlayer()) continue;
            if (c.GetFaction() != Character.Faction.AnimalsVeg) continue;
            if (Array.IndexOf(Prey, Utils.GetPrefabName(c.gameObject)) < 0) continue;
            float d = (c.transform.position - around).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    /// Picks up the item drops around a spot into the carry.
    private void Collect(Vector3 at, float radius)
    {
        // Each drop found becomes a pair of prefab name and stack in _carry. The drop is then
        // owned and destroyed, so the item leaves the world.
        foreach (var c in Physics.OverlapSphere(at, radius))
        {
            var drop = c.GetComponentInParent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null) continue;
            var znet = drop.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) continue;
            _carry.Add(new(drop.m_itemData.m_dropPrefab.name, drop.m_itemData.m_stack));
            znet.ClaimOwnership();
            ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    /// <summary>
    /// Beehive routine. State 0 picks a random hive within 15 m of the workplace, 1 empties it, and
    /// any later state carries the honey home.
    /// </summary>
    private void Bees(float dt)
    {
        var v = V;
        _hTimer -= dt;
        if (_hState == 0)
        {
            if (_hTimer > 0f) { StopMoving(); return; }
            _hive = null;
            var found = new System.Collections.Generic.List<Beehive>();
            foreach (var c in Physics.OverlapSphere(_point.transform.position, 15f))
            {
                var h = c.GetComponentInParent<Beehive>();
                if (h != null && !found.Contains(h)) found.Add(h);
            }
            // No hive nearby means another look after 30 s.
            if (found.Count == 0) { _hTimer = 30f; StopMoving(); return; }
            _hive = found[Random.Range(0, found.Count)];
            _hState = 1;
            _stuckTimer = 0f;
            return;
        }

        if (_hState == 1)
        {
            if (_hive == null) { _hState = 0; return; }
            m_character.SetWalk(true);
            if (MoveTo(dt, _hive.transform.position, 1.8f, false))
            {
                StopMoving();
                LookAt(_hive.transform.position + UnityEngine.Vector3.up);
                v.Emote("kneel");
                _pause = 3f;
                var nv = _hive.GetComponent<ZNetView>();
                // The hive's honey level is read from its network object. Taking it sets the level
                // to 0 and carries that many of the hive's honey item, or Honey when none is set.
                int level = nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
                if (level > 0)
                {
                    nv.ClaimOwnership();
                    nv.GetZDO().Set(ZDOVars.s_level, 0);
                    string item = _hive.m_honeyItem != null ? _hive.m_honeyItem.gameObject.name : "Honey";
                    _carry.Add(new(item, level));
                }
                _hState = 2;
            }
            else { Stuck(dt); if (_stuckTimer > 10f) _hState = 2; }
            return;
        }

        m_character.SetWalk(true);
        if (MoveTo(dt, _point.transform.position, 1.4f, false))
        {
            StopMoving();
            foreach (var kv in _carry) Deposit(kv.Key, kv.Value);
            _carry.Clear();
            _hState = 0;
            _hTimer = Random.Range(25f, 50f);
        }
        else Stuck(dt);
    }

    private float _fishTimer = -1f;
    /// Every minute or two a catch goes into the workplace chest.
    private void FishCatch(float dt)
    {
        // The first catch waits 60 to 120 s, and later ones wait 70 to 140 s. Each catch is a
        // single fish, or bait 15% of the time.
        if (_fishTimer < 0f) _fishTimer = Random.Range(60f, 120f);
        _fishTimer -= dt;
        if (_fishTimer > 0f) return;
        _fishTimer = Random.Range(70f, 140f);

        Deposit(Random.value < 0.85f ? "Fish1" : "FishingBait", 1);
        if (AnyPlayerNear(15f)) V.Emote("cheer");
    }

    /// The tool held at a workplace kind.
    private static string ToolFor(string kind)
    {
        // Unknown kinds get "", the same as hunt and apiary.
        if (kind == "forge") return "Hammer";
        if (kind == "wood") return "AxeStone";
        if (kind == "field") return "Hoe";
        if (kind == "fish") return "FishingRod";
        if (kind == "lumber") return "AxeBronze";
        if (kind == "quarry") return "PickaxeAntler";
        // hunt / apiary: their own routines equip what they need
        return "";
    }

    /// The role's make-work at its marker. One routine drives them all; only the swings
    /// and the occasional fiddling differ.
    private void Work(float dt)
    {
        var v = V;
        string kind = _point != null ? _point.Kind : "";
        // Harvest, hunt and bees take over the whole tick. Fishing runs its catch timer and then
        // carries on with the standing routine below.
        if (kind == "lumber" || kind == "quarry" || kind == "forage") { Harvest(dt, kind); return; }
        if (kind == "hunt") { Hunt(dt); return; }
        if (kind == "apiary") { Bees(dt); return; }
        if (kind == "fish") FishCatch(dt);
        StopMoving();
        // With no marker, the kind counts as generic, so the default emotes apply.
        kind = _point != null ? _point.Kind : "generic";
        if (_point != null) LookAt(_point.transform.position + _point.transform.forward * 3f);

        _swingTimer -= dt;
        _emoteTimer -= dt;
        _fidgetTimer -= dt;
        _perfTimer -= dt;

        // A stallholder now and then steps aside from the stall and comes back.
        if (kind == "stall" && _fidgetTimer <= 0f && _point != null)
        {
            _fidgetTimer = Random.Range(35f, 80f);
            var aside = Random.insideUnitCircle * 3.5f;
            // The walk ends in Work again at the spot beside the stall, with _point still the
            // stall, so the routine and its facing carry on from there.
            WalkTo(_point.transform.position + new Vector3(aside.x, 0f, aside.y), Act.Work, false);
            return;
        }
        // At a generic spot, a recital now and then when someone listens.
        if (kind == "generic" && _perfTimer <= 0f)
        {
            // A recital is tried every 0.9 to 1.8 × BarkInterval seconds. It starts only with a
            // player within 18 m and a non-empty script, and otherwise the villager keeps emoting.
            _perfTimer = Random.Range(Plugin.BarkInterval.Value * 0.9f, Plugin.BarkInterval.Value * 1.8f);
            if (AnyPlayerNear(18f) && StartRecital()) return;
        }

        switch (kind)
        {
            case "forge":
            case "wood":
            case "field":
                // A swing every 2.2 to 3.4 s, or 3 to 5 s in a field. After a run of _swingsInRow
                // swings comes a 10 to 22 s rest, a look at whoever is within 8 m, and sometimes a
                // shrug or a point.
                if (_swingTimer <= 0f)
                {
                    _swingTimer = kind == "field" ? Random.Range(3f, 5f) : Random.Range(2.2f, 3.4f);
                    string tr = v.ToolSwing();
                    if (tr.Length > 0) ZAnim(tr);
                    if (++_swings >= _swingsInRow)
                    {
                        _swings = 0;
                        _swingsInRow = Random.Range(3, 7);
                        _swingTimer = Random.Range(10f, 22f); // then they rest, like anyone else
                        var near = NearestPerson(8f);
                        if (near != null) LookAt(near.GetHeadPoint());
                        if (Random.value < 0.3f) Gesture(Random.value < 0.5f ? "shrug" : "point", 2.5f);
                    }
                }
                break;
            case "cook":
                if (_emoteTimer <= 0f)
                {
                    _emoteTimer = Random.Range(12f, 20f);
                    Gesture(Random.value < 0.6f ? "kneel" : "point", 3f);
                }
                break;
            case "stall":
                if (_emoteTimer <= 0f)
                {
                    _emoteTimer = Random.Range(14f, 28f);
                    // A stallholder beckons only a player within 8 m, checking every 14 to 28 s.
                    var punter = Player.GetClosestPlayer(transform.position, 8f);
                    if (punter != null)
                    {
                        LookAt(punter.GetHeadPoint());
                        Gesture(Random.value < 0.5f ? "wave" : "comehere", 2.5f);
                    }
                }
                break;
            case "fish":
                break;
            default:
                if (_emoteTimer <= 0f)
                {
                    _emoteTimer = Random.Range(14f, 30f);
                    Gesture(IdleEmote(v.Id.Role), 3f);
                }
                break;
        }
    }

    /// <summary>
    /// A random emote from the role's pool. Roles not listed share the last pool.
    /// </summary>
    private static string IdleEmote(string role)
    {
        string[] pool = role switch
        {
            "skald" => new[] { "point", "bow", "cheer", "laugh", "shrug" },
            "jarl" => new[] { "thumbsup", "point", "flex", "nonono" },
            "gothi" => new[] { "kneel", "bow", "point" },
            _ => new[] { "shrug", "point", "laugh", "wave" },
        };
        return pool[Random.Range(0, pool.Length)];
    }

    /// Direct animation trigger through the synced animator.
    private void ZAnim(string trigger)
    {
        // Sets the trigger on the ZSyncAnimation, if the object has one.
        var anim = GetComponent<ZSyncAnimation>();
        if (anim != null) anim.SetTrigger(trigger);
    }

    /// Queues a jest or a recital, one line per part.
    private bool StartRecital()
    {
        // Picks a jest 45% of the time, otherwise a recital, and falls back to a recital when no
        // jest is found. Returns false when there is nothing to say.
        var v = V;
        string play = Barks.Pick(v, Random.value < 0.45f ? "jest" : "recital");
        if (play.Length == 0) play = Barks.Pick(v, "recital");
        if (play.Length == 0) return false;
        play = FillNear(play);

        string tail = "";
        // The "|name" tail from FillNear is moved after each part index. For example, "X|Ann" in
        // three parts queues "X:0|Ann", "X:1|Ann" and "X:2|Ann".
        int bar = play.IndexOf('|');
        if (bar >= 0) { tail = play.Substring(bar); play = play.Substring(0, bar); }

        _speech.Clear();
        int n = Barks.Parts(play);
        for (int i = 0; i < n; i++) _speech.Enqueue(play + ":" + i + tail);
        // A zero timer lets Speech say the first line on the next tick. Speech is checked before
        // the gesture pause in Think.
        _speechTimer = 0f;
        Gesture(v.Id.Role == "jarl" ? "flex" : "point", 2f);
        return _speech.Count > 0;
    }

    /// Adds the name of a random nearby player to a bark token that has none yet.
    private string FillNear(string token)
    {
        // A token that already has a "|" tail is left unchanged. Otherwise a random player within
        // 25 m is appended, and with no one nearby the token is unchanged.
        if (string.IsNullOrEmpty(token) || token.IndexOf('|') >= 0) return token;
        var near = new System.Collections.Generic.List<string>();
        foreach (var p in Player.GetAllPlayers())
            if (p != null && (p.transform.position - transform.position).sqrMagnitude < 25f * 25f)
                near.Add(p.GetPlayerName());
        return near.Count > 0 ? token + "|" + near[Random.Range(0, near.Count)] : token;
    }

    /// A recital: facing the nearest listener, one line every few seconds.
    private bool Speech(float dt)
    {
        // Takes the tick whenever lines are queued, ahead of the gesture pause and the planner.
        if (_speech.Count == 0) return false;
        StopMoving();
        var near = Player.GetClosestPlayer(transform.position, 18f);
        if (near != null) LookAt(near.GetHeadPoint());

        _speechTimer -= dt;
        if (_speechTimer > 0f) return true;

        string token = _speech.Dequeue();
        V.Say(token);
        // Each line stays up for 0.07 s per character of its resolved text, between 3.5 and 7 s.
        // For example, 80 characters give 5.6 s, and 30 give 2.1, raised to 3.5.
        _speechTimer = Mathf.Clamp(Barks.Resolve(token).Length * 0.07f, 3.5f, 7f);
        // After the last line the speaker bows or cheers and pauses 2.5 s.
        if (_speech.Count == 0)
        {
            _pause = 2.5f;
            V.Emote(Random.value < 0.5f ? "bow" : "cheer");
        }
        else if (Random.value < 0.35f)
            V.Emote(Random.value < 0.5f ? "point" : "shrug");
        return true;
    }

    /// A short walk between a few spots in the village.
    private void StartStroll(int stops, bool rounds)
    {
        _act = Act.Stroll;
        // At least one stop is made, even when asked for none.
        _strollLeft = Math.Max(1, stops);
        _strollStay = 0f;
        _strollHasDest = false;
        _rounds = rounds;
        _stuckTimer = 0f;
        _replanTimer = 400f; // the phase change replans
    }

    private void Stroll(float dt)
    {
        var v = V;
        // Waiting at a stop: every 6 to 14 s the villager faces whoever is within 8 m, and
        // children sometimes cheer or laugh.
        if (_strollStay > 0f)
        {
            _strollStay -= dt;
            StopMoving();
            _emoteTimer -= dt;
            if (_emoteTimer <= 0f)
            {
                _emoteTimer = Random.Range(6f, 14f);
                var near = NearestPerson(8f);
                if (near != null) LookAt(near.GetHeadPoint());
                if (v.IsChild && Random.value < 0.5f)
                    Gesture(Random.value < 0.5f ? "cheer" : "laugh", 2.5f);
            }
            return;
        }

        if (!_strollHasDest)
        {
            // With no stops left the stroll ends, and the next tick replans.
            if (_strollLeft <= 0) { _act = Act.None; return; }
            PickStrollPoint();
        }

        // Children run and adults walk.
        m_character.SetWalk(!v.IsChild);
        if (MoveTo(dt, _dest, 1.2f, v.IsChild))
        {
            StopMoving();
            _strollHasDest = false;
            _strollLeft--;
            // Children wait 3 to 9 s at a stop and adults 8 to 22 s. On rounds, 60% of stops carry
            // a bark if the cooldown allows.
            _strollStay = v.IsChild ? Random.Range(3f, 9f) : Random.Range(8f, 22f);
            _emoteTimer = Random.Range(1f, 4f);
            if (_rounds && Random.value < 0.6f && _barkTimer <= 0f)
            {
                string b = Barks.Pick(v, "rounds");
                if (b.Length > 0) { v.Say(b); _barkTimer = Plugin.BarkInterval.Value * 0.6f; }
            }
        }
        else Stuck(dt);
    }

    private void PickStrollPoint()
    {
        var village = Village.Of(V);
        var points = VillageMarker.InVillage(StrollKinds, village);
        // The last stop is left out, so one marker is not visited twice in a row.
        points.RemoveAll(m => m == _strollFrom);
        Vector3 pos;
        if (points.Count > 0)
        {
            var m = points[Random.Range(0, points.Count)];
            _strollFrom = m;
            var o = Random.insideUnitCircle.normalized * Random.Range(1.5f, 3.5f); // beside the stall, not on it
            pos = m.transform.position + new Vector3(o.x, 0f, o.y);
        }
        else
        {
            // With no markers, it picks a random point within half the village radius of the
            // centre.
            var o = Random.insideUnitCircle * village.Radius * 0.5f;
            pos = village.Center + new Vector3(o.x, 0f, o.y);
        }

        _dest = pos;
        _strollHasDest = true;
        _stuckTimer = 0f;
        _lastPos = transform.position;
    }

    /// The nearest player or villager within range.
    private Character NearestPerson(float range)
    {
        // The nearest player or villager within range, leaving out this villager.
        Character best = null;
        float bd = range * range;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character) continue;
            if (!(c.IsPlayer() || c is Villager)) continue;
            float d = (c.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    private void Sit(float dt)
    {
        var v = V;
        StopMoving();
        // With a chair, the villager is attached and snapped to its attach point every tick, then
        // frozen there.
        if (_chair != null && _chair.m_attachPoint != null)
        {
            if (!v.Attached)
                v.SetAttach(string.IsNullOrEmpty(_chair.m_attachAnimation) ? "attach_chair" : _chair.m_attachAnimation);
            var at = _chair.m_attachPoint;
            transform.position = at.position;
            transform.rotation = at.rotation;
            V.Freeze(true);
        }
        else if (v.CurrentEmote != "sit")
        {
            // Without a chair it faces across the spot, toward a point 2 m past _dest, and sits on
            // the ground.
            LookAt(_dest + (transform.position - _dest).normalized * -2f);
            v.Emote("sit");
        }

        _emoteTimer -= dt;
        // Waits for the bark timer too: it runs out in a tick where Sit comes before AmbientBark.
        if (_emoteTimer <= 0f && _barkTimer <= 0f)
        {
            // now and then a word with whoever sits nearby
            _emoteTimer = Random.Range(20f, 40f);
            var someone = Nearby(v, 5f);
            // Talks only to an awake neighbour within 5 m whose seed differs modulo 9. The bark
            // cooldown is then half the interval.
            if (someone != null && _barkTimer <= 0f && someone.Id.Seed % 9 != v.Id.Seed % 9)
            {
                string b = Barks.Pick(v, "chatter");
                if (b.Length > 0) { v.Say(FillNear(b)); _barkTimer = Plugin.BarkInterval.Value * 0.5f; }
            }
        }
    }

    /// <summary>
    /// Detaches, then sets the villager beside the chair at its detach offset, or 0.5 m up and 0.8
    /// m forward in the chair's space when no offset is set. Any emote ends either way.
    /// </summary>
    private void LeaveSeat()
    {
        var v = V;
        if (v.Attached)
        {
            v.SetAttach("");
            if (_chair != null)
                transform.position = _chair.transform.position +
                                     _chair.transform.rotation * (_chair.m_detachOffset == Vector3.zero
                                         ? new Vector3(0f, 0.5f, 0.8f) : _chair.m_detachOffset);
            v.Freeze(false);
        }

        _chair = null;
        if (v.CurrentEmote.Length > 0) v.EndEmote();
    }

    /// The nearest bed near home that no other villager has claimed.
    Bed FindBed(Vector3 home)
    {
        // Beds with a spawn point within 6 m of home. A bed claimed by another live villager is
        // skipped, while a claim whose villager has been destroyed does not block.
        Bed best = null;
        float near = 6f * 6f;
        foreach (var c in Physics.OverlapSphere(home, 6f))
        {
            var bed = c.GetComponentInParent<Bed>();
            if (bed == null || bed.m_spawnPoint == null) continue;
            if (BedClaims.TryGetValue(bed, out var owner) && owner != null && owner != this) continue;
            float d = (bed.transform.position - home).sqrMagnitude;
            if (d < near) { near = d; best = bed; }
        }
        return best;
    }

    /// <summary>
    /// Maps each bed to the villager sleeping in it. WakeUp removes the entry.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Bed, VillagerAI> BedClaims = new();

    private void LieDown()
    {
        var v = V;
        var zdo = v.NView.GetZDO();
        // _dest is home here. It is kept as the spot WakeUp sets the villager back on.
        _bedExit = _dest;
        _bed = FindBed(_dest);
        // With a free bed the villager claims it and lies on its spawn point. Without one it still
        // lies down where it stands. The flags are written to the network object, where WakeUp
        // reads them.
        if (_bed != null)
        {
            BedClaims[_bed] = this;
            transform.position = _bed.m_spawnPoint.position;
            transform.rotation = _bed.m_spawnPoint.rotation;
        }
        v.SetAttach("attach_bed");
        v.Freeze(true);
        zdo.Set("vv_inbed", true);
        zdo.Set("vv_sleep", true);
    }

    /// The nearest free chair within range.
    static Chair FindChair(Vector3 pos, float range)
    {
        // The nearest chair within range that has an attach point and is not taken.
        Chair best = null;
        float bd = range * range;
        foreach (var c in Physics.OverlapSphere(pos, range))
        {
            var ch = c.GetComponentInParent<Chair>();
            if (ch == null || ch.m_attachPoint == null || Taken(ch)) continue;
            float d = (ch.transform.position - pos).sqrMagnitude;
            if (d < bd) { bd = d; best = ch; }
        }
        return best;
    }

    // Two villagers picking the nearest free chair at once would fight over one seat.
    static bool Taken(Chair ch)
    {
        // A chair counts as taken if any villager has it as _chair, or a player is within about
        // 0.7 m of its seat; 0.5 is the squared distance.
        foreach (var v in Villager.All)
            if (v != null && v.Brain != null && v.Brain._chair == ch) return true;

        foreach (var p in Player.GetAllPlayers())
            if (p != null && (p.transform.position - ch.m_attachPoint.position).sqrMagnitude < 0.5f) return true;

        return false;
    }

    private void WakeUp()
    {
        var v = V;
        var zdo = v.NView.GetZDO();
        // Getting out of bed puts the villager 0.2 m above the spot it walked to, if one was
        // stored.
        if (zdo.GetBool("vv_inbed", false))
        {
            zdo.Set("vv_inbed", false);
            v.SetAttach("");
            if (_bedExit != Vector3.zero)
                transform.position = _bedExit + Vector3.up * 0.2f;
        }
        if (_bed != null)
        {
            // The bed claim is removed only while this villager still holds it.
            if (BedClaims.TryGetValue(_bed, out var owner) && owner == this)
                BedClaims.Remove(_bed);
            _bed = null;
        }
        if (zdo.GetBool("vv_sleep", false))
        {
            zdo.Set("vv_sleep", false);
            V.Freeze(false);
        }
    }

    private void Idle(float dt)
    {
        StopMoving();
        _emoteTimer -= dt;
        if (_emoteTimer > 0f) return;

        // Every 10 to 25 s it faces someone within 6 m, or otherwise a random direction 3 m out.
        _emoteTimer = Random.Range(10f, 25f);
        var near = NearestPerson(6f);
        if (near != null)
        {
            LookAt(near.GetHeadPoint());
            return;
        }

        LookAt(transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 3f);
    }

    // ----------------------------------------------------------------- guard

    private void Patrol(float dt)
    {
        // Waits 4 to 10 s at each point. A new point is chosen when there is none, when within 1.5
        // m of it, or after 12 s stuck.
        var v = V;
        var village = Village.Of(v);
        m_character.SetWalk(true);
        if (_timer > 0f) { _timer -= dt; StopMoving(); return; }

        if (_dest == Vector3.zero || (transform.position - _dest).sqrMagnitude < 1.5f * 1.5f ||
            _stuckTimer > 12f)
        {
            // walk the patrol markers in order, else random points around the centre
            var points = VillageMarker.InVillage(new[] { "patrol" }, village);
            if (points.Count > 0)
            {
                // The index moves before use, so with three markers the order is 1, 2, 0, 1 and so
                // on.
                _patrolIndex = (_patrolIndex + 1) % points.Count;
                _dest = points[_patrolIndex].transform.position;
            }
            else
            {
                // With no patrol markers, it picks a random point within 80% of the village
                // radius.
                var o = Random.insideUnitCircle * village.Radius * 0.8f;
                _dest = village.Center + new Vector3(o.x, 0f, o.y);
            }
            _timer = Random.Range(4f, 10f);
            _stuckTimer = 0f;
            return;
        }

        MoveTo(dt, _dest, 1f, false);
        Stuck(dt);
    }

    /// Engages enemies in or near the village; false when there is nothing to fight.
    private bool Guard(float dt)
    {
        // A target is kept until it dies or goes 45 m past the village radius. A new one must be
        // within 12 m of the edge. With radius 30 that means picked up inside 42 m and dropped
        // beyond 75 m, so a guard does not flip between targets at one border.
        var v = V;
        var village = Village.Of(v);
        if (_enemy == null || _enemy.IsDead() ||
            (_enemy.transform.position - village.Center).sqrMagnitude > Sq(village.Radius + 45f))
        {
            _enemy = null;
            var seen = FindEnemy();
            if (seen != null && (seen.transform.position - village.Center).sqrMagnitude <= Sq(village.Radius + 12f))
                _enemy = seen;
            // Failing that, the guard takes any hostile close to an awake villager.
            if (_enemy == null) _enemy = ThreatNearVillager(village);
        }

        if (_enemy == null)
        {
            if (_act == Act.Fight) { _act = Act.Patrol; _dest = Vector3.zero; }
            return false;
        }

        if (_act != Act.Fight)
        {
            _act = Act.Fight;
            v.HoldTool("");
            // The alarm is shouted at most once every 30 s.
            if (_alarmCooldown <= 0f)
            {
                _alarmCooldown = 30f;
                string b = Barks.Pick(v, "alarm");
                if (b.Length > 0) v.Say(b);
            }
        }

        float dist = Vector3.Distance(transform.position, _enemy.transform.position);
        _attackTimer -= dt;
        // Runs in to 2 m when more than 2.4 m away. In range it swings every 1.2 to 2 s when
        // facing within 30, but only as a Humanoid holding a weapon.
        if (dist > 2.4f)
        {
            m_character.SetWalk(false);
            MoveTo(dt, _enemy.transform.position, 2f, true);
        }
        else
        {
            StopMoving();
            LookAt(_enemy.GetCenterPoint());
            if (_attackTimer <= 0f && IsLookingAt(_enemy.GetCenterPoint(), 30f, false))
            {
                _attackTimer = Random.Range(1.2f, 2f);
                if (m_character is Humanoid fighter && V.HasWeapon) fighter.StartAttack(_enemy, false);
            }
        }
        return true;
    }

    /// A hostile creature close to any awake villager in or near the village.
    private Character ThreatNearVillager(Village village)
    {
        // Checks only awake villagers within 30 m of the village edge, other than this one. It
        // returns the first hostile within 15 m of any of them, not the nearest.
        float near = village.Radius + 30f;
        foreach (var v in Villager.All)
        {
            if (v == null || v == V || v.Sleeping) continue;
            if ((v.transform.position - village.Center).sqrMagnitude > near * near) continue;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || c is Villager) continue;
                if (!BaseAI.IsEnemy(m_character, c)) continue;
                if ((c.transform.position - v.transform.position).sqrMagnitude < 15f * 15f) return c;
            }
        }

        return null;
    }

    /// Flee from hostile creatures nearby.
    private bool Danger(float dt)
    {
        // A sleeping villager never flees. Animals, dverger, training dummies and player-side
        // factions never count as threats.
        var v = V;
        if (_act == Act.Sleep) return false;

        Character enemy = null;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsTamed() || c is Villager || c.IsDead()) continue;
            var f = c.GetFaction();
            if (f == Character.Faction.AnimalsVeg || f == Character.Faction.Dverger ||
                f == Character.Faction.TrainingDummy || f == Character.Faction.Players ||
                f == Character.Faction.PlayerSpawned) continue;

            float dd = (c.transform.position - transform.position).sqrMagnitude;
            if (dd > 12f * 12f) continue;

            // an alerted or hunting creature counts within 12 m, any other only up close
            var cai = c.GetBaseAI();
            bool hunting = cai == null || cai.IsAlerted() || cai.HaveTarget();
            if (!hunting && dd >= 5f * 5f) continue;

            enemy = c;
            break;
        }

        // nothing to run from, or fled long enough: carry on
        if (_act == Act.Flee && Time.time > _fleeUntil) enemy = null;
        if (enemy == null)
        {
            if (_act == Act.Flee) { _act = Act.None; _fleeCooldown = Time.time + 15f; }
            return false;
        }

        // a short cooldown after fleeing; a flight lasts at most 20 seconds
        if (_act != Act.Flee && Time.time < _fleeCooldown) return false;
        if (_act != Act.Flee) _fleeUntil = Time.time + 20f;

        if (_act != Act.Flee)
        {
            // Fleeing drops everything: seat, bed, tool, queued recital and gesture pause.
            LeaveSeat();
            WakeUp();
            v.HoldTool("");
            _speech.Clear();
            _pause = 0f;
            _act = Act.Flee;
            if (_alarmCooldown <= 0f)
            {
                _alarmCooldown = 25f;
                string b = Barks.Pick(v, "fear");
                if (b.Length > 0) v.Say(b);
            }
        }

        var village = Village.Of(v);
        // run home, unless the threat is close to home; then run away from it
        var away = transform.position + (transform.position - enemy.transform.position).normalized * 10f;
        // Runs home while home is more than 15 m from the threat, and otherwise 10 m straight away
        // from it.
        var dest = (village.HomePos - enemy.transform.position).sqrMagnitude > 15f * 15f
                   ? village.HomePos : away;
        m_character.SetWalk(false);
        MoveTo(dt, dest, 1f, true);
        return true;
    }

    private static float Sq(float x) => x * x;

    /// <summary>
    /// The first awake villager within range other than self, not the nearest one.
    /// </summary>
    private static Villager Nearby(Villager self, float range)
    {
        foreach (var v in Villager.All)
            if (v != null && v != self && !v.Sleeping &&
                (v.transform.position - self.transform.position).sqrMagnitude < range * range) return v;
        return null;
    }

    /// <summary>
    /// Each call gives 30 s of conversation. The greeting is played only when no talk was running,
    /// so repeated calls extend the talk without waving again. A running recital is cut off.
    /// </summary>
    internal void BeginTalk(ZDOID player)
    {
        _talkTo = player;
        bool fresh = _talkUntil < Time.time;
        _talkUntil = Time.time + 30f;
        _speech.Clear();
        if (fresh)
        {   // lower the tool and greet them
            StopMoving();
            if (!V.Attached && V.CurrentEmote != "sit") { V.HoldTool(""); V.Emote("wave"); }
        }
    }

    internal void EndTalk()
    {
        _talkUntil = 0f;
        _talkTo = ZDOID.None;
        if (_act == Act.Walk || _act == Act.Stroll) return; // let the errand finish
        _act = Act.None;                                     // replan next tick
    }

    /// Holding still facing the player: no wandering off mid-conversation.
    private void Talk(float dt)
    {
        // Ends the talk when the player's instance is gone, or farther than 9 m. Seated villagers
        // keep their pose and do not turn.
        StopMoving();
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_talkTo) : null;
        if (go == null) { _talkUntil = 0f; return; }
        if ((go.transform.position - transform.position).sqrMagnitude > 9f * 9f) { EndTalk(); return; }
        if (!V.Attached && V.CurrentEmote != "sit")
            LookAt(go.transform.position + Vector3.up * 1.6f);
    }

    private void AmbientBark()
    {
        if (_barkTimer > 0f) return;
        // The timer is reset even while asleep or with nobody near, so the next try waits 0.7 to
        // 1.6 × BarkInterval.
        _barkTimer = Plugin.BarkInterval.Value * Random.Range(0.7f, 1.6f);
        if (_act == Act.Sleep) return;
        if (!AnyPlayerNear(14f)) return;

        // At work, 60% of lines come from the work barks.
        string b = Barks.Pick(V, _act == Act.Work ? (Random.value < 0.6f ? "work" : "ambient") : "ambient");
        if (b.Length > 0) V.Say(FillNear(b));
    }

    /// <summary>
    /// True when a player is within r of this villager.
    /// </summary>
    private bool AnyPlayerNear(float r)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && (p.transform.position - transform.position).sqrMagnitude < r * r) return true;
        return false;
    }

    // ------------------------------------------------------------ stuck care

    private void Stuck(float dt)
    {
        // Any move over 0.25 m counts as progress and resets the stuck timer.
        if ((transform.position - _lastPos).sqrMagnitude > 0.25f * 0.25f)
        {
            _lastPos = transform.position;
            _stuckTimer = 0f;
            return;
        }

        _stuckTimer += dt;
        _doorTimer -= dt;

        // stuck for a while: head out through the nearest door
        if (_stuckTimer > 4f && _escapeUntil < Time.time) StartEscape();

        // open a door just ahead before giving up on the spot
        if (_stuckTimer > 1.5f && _doorTimer <= 0f)
        {
            _doorTimer = 3f;
            TryOpenDoor();
        }

        // A stroll stop that cannot be reached in 8 s is skipped, and it still uses up a stop.
        if (_act == Act.Stroll && _stuckTimer > 8f) // skip to the next stop
        {
            _strollHasDest = false;
            _stuckTimer = 0f;
            _strollLeft--;
            return;
        }

        // This is a later backstop for Walk, which teleports sooner on its own. Here a teleport
        // comes with no player within 8 m or after 45 s. With a watcher, the act is dropped after
        // 30 s.
        if (_act == Act.Walk && _stuckTimer > 20f)
        {
            // with nobody close by to watch, an unreachable errand is finished on the spot
            if (!AnyPlayerNear(8f) || _stuckTimer > 45f)
            {
                var snap = _dest + Vector3.up * 0.3f;
                transform.position = snap;
                // The rigidbody is moved too and its velocity cleared, so physics does not carry
                // the old position and speed on.
                if (m_body != null) { m_body.position = snap; m_body.linearVelocity = Vector3.zero; }
                StopMoving();
                Arrive();
            }
            else if (_stuckTimer > 30f) _act = Act.None; // let the planner find something else
        }
    }

    /// Heads for the nearest door and a point just beyond it.
    private void StartEscape()
    {
        // Picks the nearest door within 10 m and sets the exit point 2.5 m past it, on the far
        // side from the villager. Without a door nothing starts. The escape lasts at most 10 s.
        Door door = null;
        float near = 10f * 10f;
        foreach (var c in Physics.OverlapSphere(transform.position, 10f))
        {
            var d = c.GetComponentInParent<Door>();
            if (d == null) continue;
            float q = (d.transform.position - transform.position).sqrMagnitude;
            if (q < near) { near = q; door = d; }
        }
        if (door == null) return;
        _escapeDoor = door;
        _escapeUntil = Time.time + 10f;
        var away = door.transform.position - transform.position;
        away.y = 0f;
        _escapeOut = door.transform.position + away.normalized * 2.5f;
    }

    /// One step of the escape: open the door when close, then walk through it.
    private bool Escape(float dt)
    {
        // Ends within 1 m of the exit point, resetting stuck tracking. A closed door is opened
        // when within 2.2 m and marked to be shut 4 s later. The villager steers at the door until
        // within 1.2 m, then at the exit point.
        if (_escapeUntil < Time.time || _escapeDoor == null) return false;
        var to = _escapeOut - transform.position;
        to.y = 0f;
        if (to.magnitude < 1f)
        {
            _escapeUntil = 0f;
            _stuckTimer = 0f;
            _lastPos = transform.position;
            StopMoving();
            return false;
        }
        float left = (_escapeDoor.transform.position - transform.position).magnitude;
        if (left < 2.2f)
        {
            var nv = _escapeDoor.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
            {
                var away = (_escapeDoor.transform.position - transform.position).normalized;
                nv.InvokeRPC("UseDoor", Vector3.Dot(_escapeDoor.transform.forward, away) > 0f);
                _openedDoor = _escapeDoor;
                _closeDoorAt = Time.time + 4f;
            }
        }
        m_character.SetWalk(true);
        var step = left > 1.2f ? (_escapeDoor.transform.position - transform.position) : to;
        step.y = 0f;
        MoveTowards(step.normalized, false);
        return true;
    }

    /// Opens a closed door just ahead and remembers it to close it again later.
    private void TryOpenDoor()
    {
        // Looks in a 2.2 m sphere 0.8 m ahead for the nearest door within 3 m. Only a closed door,
        // state 0, is opened, and the Dot sign picks the side to open toward.
        Door door = null;
        float near = 3f * 3f;
        foreach (var c in Physics.OverlapSphere(transform.position + transform.forward * 0.8f, 2.2f))
        {
            var d = c.GetComponentInParent<Door>();
            if (d == null) continue;
            float dd = (d.transform.position - transform.position).sqrMagnitude;
            if (dd < near) { near = dd; door = d; }
        }
        if (door == null) return;

        var nv = door.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return;

        var toward = (door.transform.position - transform.position).normalized;
        nv.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, toward) > 0f);
        _openedDoor = door;
        _closeDoorAt = Time.time + 4f;
    }

    private void CloseDoorLater()
    {
        // While the villager is still within 2.5 m of the door, closing waits another 2 s. The
        // door is shut only if it is still open, and then forgotten.
        if (_openedDoor == null || Time.time < _closeDoorAt) return;
        if ((_openedDoor.transform.position - transform.position).sqrMagnitude < 2.5f * 2.5f)
        {   // still on the threshold: hold it open a while longer
            _closeDoorAt = Time.time + 2f;
            return;
        }

        var nv = _openedDoor.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
            nv.InvokeRPC("UseDoor", true);
        _openedDoor = null;
    }

    /// <summary>
    /// Activities Think can run. None means replan on the next tick.
    /// </summary>
    private enum Act
    {
        None,
        Walk,
        Work,
        Sit,
        Idle,
        Stroll,
        Sleep,
        Patrol,
        Fight,
        Flee,
        Chore,
    }
}
