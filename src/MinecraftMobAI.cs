/*
 * Base class for the block-game mobs, layered on the game's EnemyAI. Register builds each type
 * once: an inactive prefab with a network object, a NavMeshAgent, a model, a trigger collider, an
 * eye and a scan node, plus its EnemyType. When a copy spawns, Start runs a server-only filter on
 * natural spawns for light, type replacement and armor. After that, each AI interval on the server
 * does housekeeping (water, love, panic, growing up). It then gives the tick to the first
 * behaviour that claims it: lead, the subclass's BusyAI, fleeing, fighting a mob, chasing a
 * player, following a lure, then wandering. Leads and armor reach clients as byte state codes
 * through BlockNet.ServerMobState and come back in through ReceiveCommon. A death by a player also
 * pays out XP, while a removal (destroy) drops nothing.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LethalMinecraft;

/// <summary>
/// Common base of every block-game mob: registration and prefab, roaming, chasing, fleeing,
/// feeding and breeding, leads, armor, drops and XP, water and light, look and state sync.
/// Subclasses change the behaviour through the virtual members.
/// </summary>
public abstract class MinecraftMobAI : EnemyAI
{
    // LeashedTo holds the leading player's client id, or one of these.
    public const ulong NoLeash = ulong.MaxValue;
    /// <summary>
    /// LeashedTo holds this when the mob is tied to the fence block in TiedFence; the fence's
    /// existence is checked on every leash tick.
    /// </summary>
    private const ulong TiedToFence = ulong.MaxValue - 1;
    /// <summary>
    /// LeashedTo holds this when the mob is led by another mob, LeashMob, rather than a player.
    /// </summary>
    public const ulong TraderLeash = ulong.MaxValue - 2;
    // State codes this base sends and reads (subclasses keep below 200 or their own).
    private const byte StateLeash = 200, StateFence = 201, StateTrader = 202;

    /// <summary>
    /// Indices match the enemyBehaviourStates array Register builds, in the same order: Normal is
    /// 0, Chasing is 1.
    /// </summary>
    protected enum State { Normal, Chasing }

    /// <summary>Pieces of equipment mobs have dropped (all mobs).</summary>
    public static int EquipmentDropped;

    // Set on the prefab by Register, so every spawn carries them.
    public float WalkSpeed = 1f;
    /// <summary>
    /// Width in world units; RegisterBaby halves the adult's value when it is given no size.
    /// </summary>
    public float Size = 0.8f;
    public bool IsBaby;

    public ulong LeashedTo = NoLeash;
    public BlockKey TiedFence;
    public EnemyAI LeashMob;
    public MinecartAI RidingCart;
    public EnemyAI MobFoe;
    public ulong LookId;
    public int ArmorBaseHP = -1;
    /// <summary>Material index worn per slot (head, chest, legs, feet), -1 for none.</summary>
    public int[] WornArmor = { -1, -1, -1, -1 };
    /// <summary>
    /// Set when Start kills this spawn for light or swaps it for another type, so such a spawn can
    /// be told apart from a mob that lived.
    /// </summary>
    public bool RemovedAtStart;
    public bool Panicking;
    public bool InLove { get; private set; }
    protected bool KilledByPlayer;
    protected int LookHp;
    protected Transform armL, armR;

    private Transform modelT, legL, legR, legBL, legBR;
    private LineRenderer lead;
    private PlayerControllerB lastHitBy;
    /// <summary>
    /// lastHitAt starts at -100 so the five-second player-kill window in KillEnemy is closed until
    /// a real hit.
    /// </summary>
    private float lastHitAt = -100f, panicUntil, loveUntil, breedAgain, grownAt, nextBite, nextStroll, nextIdle, waterHurtIn;
    private float walk;
    /// <summary>
    /// A NaN destination never equals a real one, so the first AI interval always hands the
    /// destination to the base AI.
    /// </summary>
    private Vector3 lastPos, sentDestination = new(float.NaN, 0, 0);
    private bool inWater;

    // ---------------------------------------------------------------- what subclasses change

    protected virtual string Sound => null;
    /// <summary>
    /// Passive drives much of the rest: no bite damage, XP, the scan node's type, the light rule,
    /// following lures, and panic when hit.
    /// </summary>
    protected virtual bool Passive => false;
    protected virtual float RoamSpeed => WalkSpeed;
    /// <summary>
    /// With RoamSpeed 1, chasing runs at 3 and panic at 2.5.
    /// </summary>
    protected virtual float ChaseSpeed => RoamSpeed * 3f;
    protected virtual float PanicSpeed => RoamSpeed * 2.5f;
    protected virtual float SightRange => 16f * BlockWorld.S;
    /// <summary>Headroom it needs, in blocks: it won't stroll to a spot with less.</summary>
    protected virtual float TallBlocks => 1.9f;
    /// <summary>Damage to a player per bite, in the game's units.</summary>
    protected virtual int Damage => Passive ? 0 : 10;
    /// <summary>
    /// Random.Range on ints excludes the top, so a passive adult gives 1 to 3, a baby 0, and a
    /// hostile mob 5.
    /// </summary>
    protected virtual int Xp => Passive ? (IsBaby ? 0 : Random.Range(1, 4)) : 5;
    /// <summary>Items it holds: each adds 1-3 XP, as worn armor does.</summary>
    protected virtual int Equipment => 0;
    /// <summary>The head it drops when a charged creeper kills it.</summary>
    protected virtual string HeadKey => null;
    /// <summary>
    /// Only read in Start, for natural spawns on the server.
    /// </summary>
    protected virtual bool HatesLight => !Passive;
    protected virtual bool ArmsForward => false;
    /// <summary>Moves on its own (flies, swims, floats): SwimAI runs instead of the walking AI.</summary>
    protected virtual bool Swims => false;
    /// <summary>Water flow carries it along.</summary>
    protected virtual bool FloatsInWater => true;
    protected virtual bool WaterHurts => false;
    protected virtual bool VariesInNether => false;
    /// <summary>The lure a player holds to lead it.</summary>
    protected virtual string Tempt => null;
    protected virtual string[] TemptItems => Array.Empty<string>();
    /// <summary>What breeds it (and feeds its young).</summary>
    protected virtual string[] Foods => Tempt != null ? new[] { Tempt } : Array.Empty<string>();
    public virtual int ArmorRule => 0;
    public virtual bool GnawsBlocks => true;
    public virtual bool OffNavMesh => false;
    public virtual BlockKey? Storage => null;

    public bool IsPassive => Passive;
    public string SoundKey => Sound;
    /// <summary>
    /// Carts take only mobs that walk on the navmesh and have no lead on.
    /// </summary>
    public bool MayRideCart => !Swims && !OffNavMesh && LeashedTo == NoLeash;

    /// <summary>Its own business for this AI tick; true when it took the tick.</summary>
    protected virtual bool BusyAI() => false;
    /// <summary>
    /// Hostile mobs want only living, controlled players who are not in creative mode.
    /// </summary>
    protected virtual bool Wants(PlayerControllerB p) =>
        !Passive && p != null && p.isPlayerControlled && !p.isPlayerDead && !GameModes.IsCreative(p);
    /// <summary>
    /// Breeding asks this both ways, so both partners must accept each other; by default they must
    /// be the exact same type.
    /// </summary>
    protected virtual bool CanMate(MinecraftMobAI other) => other.GetType() == GetType();
    /// <summary>A natural spawn may become this type instead (null keeps it).</summary>
    protected virtual EnemyType ReplaceWith() => null;
    /// <summary>
    /// Runs only when no other behaviour claimed the AI tick.
    /// </summary>
    protected virtual void Wander() => Stroll();
    protected virtual void SwimAI() { }
    /// <summary>A ranged attack on a mob it fights; false to close in and bite.</summary>
    protected virtual bool ShootAtMob(EnemyAI foe, float dist) => false;
    protected virtual void OnHitPlayer(PlayerControllerB p) { }
    /// <summary>
    /// Housekeeping calls this about once a second while water or rain touches a mob that
    /// WaterHurts.
    /// </summary>
    protected virtual void OnWaterHurt() => HitEnemyOnLocalClient(1, Vector3.up, null, false);
    protected virtual void ServerDrops(Vector3 at) { }
    protected virtual void ApplyLook() { }
    public virtual string SaveState() => null;
    public virtual void LoadState(string s) { }

    // ---------------------------------------------------------------- lifecycle

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Zero means no look was set, so each spawn takes its own network id and gets a distinct
        // look unless SetLook is called.
        if (LookId == 0) LookId = NetworkObjectId;
    }

    public override void Start()
    {
        base.Start();
        // Any spawn above y -100 counts as outside.
        SetEnemyOutside(transform.position.y > -100f);
        // Holds it on its spawn point until a behaviour picks a goal.
        SetDestinationToPosition(transform.position);
        // Register always adds Model; the limbs are optional, and Animate skips any that are
        // missing.
        modelT = transform.Find("Model");
        if (modelT != null)
        {
            armL = modelT.Find("ArmL"); armR = modelT.Find("ArmR");
            legL = modelT.Find("LegL"); legR = modelT.Find("LegR");
            legBL = modelT.Find("LegBL"); legBR = modelT.Find("LegBR");
        }
        lastPos = transform.position;
        // Every mob gets a grow time, but Housekeeping reads it only for babies.
        grownAt = Time.time + AnimalCare.GrowSeconds;
        nextIdle = Time.time + Random.Range(4f, 12f);
        // Swimmers and fliers move themselves in SwimAI, so the agent must not pull them back onto
        // the navmesh.
        if (Swims && agent != null) agent.enabled = false;
        // The filters below run on the server only; clients take whatever survives.
        if (!IsServer) return;
        // Only the level's own spawns go through the light rule, the variants and the armor roll.
        if (Time.time < MobSpawns.DevSpawnUntil || MobSpawns.IsRestored(this)) return;
        // A mob that hates light is killed as a removal (destroy true), so it drops nothing and
        // gives no XP.
        if (HatesLight && MobSpawns.LightStops(transform.position, out string why))
        {
            RemovedAtStart = true;
            MobSpawns.Prevented++;
            if (Plugin.DevMode.Value) Plugin.Log.LogInfo($"[dev] {enemyType.enemyName} kept from spawning: {why}");
            KillEnemyOnOwnerClient(true);
            return;
        }
        // Inside a nether fortress a spawn is replaced only when its type varies there.
        if (VariesInNether || !NetherFortress.Contains(transform.position))
        {
            EnemyType with = ReplaceWith();
            if (with != null && with != enemyType)
            {
                RemovedAtStart = true;
                Variants.Replace(this, with, true);
                return;
            }
        }
        // Reached only by natural spawns that were neither removed nor replaced.
        MobArmor.ServerRoll(this);
    }

    public override void Update()
    {
        base.Update();
        // A dead body keeps its last pose, lead and sounds stopped.
        if (isEnemyDead) return;
        Animate();
        ShowLead();
        // Idle sounds come every 8 to 20 seconds, the first after 4 to 12.
        if (Sound != null && Time.time >= nextIdle)
        {
            nextIdle = Time.time + Random.Range(8f, 20f);
            Sounds.Play(Sound + ".idle", transform.position + Vector3.up, 0.6f, Random.Range(0.9f, 1.1f), 16f);
        }
        // Flow is applied by the owner only and only while the agent is on the navmesh, so it
        // moves along the mesh.
        if (IsOwner && inWater && FloatsInWater && agent != null && agent.enabled && agent.isOnNavMesh)
            agent.Move(WaterFlow.FlowAt(transform.position) * (Time.deltaTime * BlockWorld.S));
    }

    public override void DoAIInterval()
    {
        if (isEnemyDead) return;
        // Housekeeping runs first so water damage, love, panic and growing up are current before
        // any behaviour is chosen.
        if (IsServer) Housekeeping();
        // Checked again because Housekeeping can kill the mob with water damage; a cart moves the
        // rider, so the AI waits.
        if (isEnemyDead || RidingCart != null) return;
        if (Swims) { SwimAI(); return; }
        // Every walking behaviour below needs an agent on the navmesh; without one none of them
        // runs.
        bool walks = agent != null && agent.enabled && agent.isOnNavMesh;
        // The agent gets the destination the last interval ended on, so a subclass's own step after
        // this one stands; and only when one was set, so a path a subclass reset stays reset.
        if ((movingTowardsTargetPlayer || destination != sentDestination) && walks)
        {
            // Remembered so the next interval hands over only a changed destination.
            sentDestination = destination;
            base.DoAIInterval();
        }
        // The order is the priority: a lead beats the subclass, then fleeing, fighting a mob,
        // chasing, following a lure, and only when all decline, wandering.
        bool busy = (walks && Leashed()) || BusyAI();
        if (!busy && walks && !Flee() && !FightFoe() && !Chase() && !FollowTempter()) Wander();
    }

    private void Housekeeping()
    {
        // Water is sampled 0.3 blocks above the feet, so a thin puddle at floor level need not
        // count.
        inWater = WaterSwim.WaterCellAt(transform.position + Vector3.up * (0.3f * BlockWorld.S), out _);
        if (InLove && Time.time > loveUntil) InLove = false;
        if (Panicking && Time.time > panicUntil) Panicking = false;
        // The timer drops by AIIntervalTime (0.2 s from Register) each interval, so hurt comes
        // about once per second of exposure.
        if (WaterHurts && (inWater || RainingOn()) && (waterHurtIn -= AIIntervalTime) <= 0f)
        {
            waterHurtIn = 1f;
            OnWaterHurt();
        }
        // Growing up swaps the whole mob for the adult type through Variants.Replace.
        if (IsBaby && Time.time >= grownAt && AnimalCare.AdultOf.TryGetValue(enemyType, out EnemyType adult))
            Variants.Replace(this, adult);
    }

    private bool RainingOn()
    {
        SelectableLevel lvl = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
        // Rain counts only outside and only for rainy, stormy or flooded weather.
        return isOutside && lvl != null && (lvl.currentWeather == LevelWeatherType.Rainy
            || lvl.currentWeather == LevelWeatherType.Stormy || lvl.currentWeather == LevelWeatherType.Flooded);
    }

    // ---------------------------------------------------------------- moving about

    /// <summary>Walks to a random spot nearby now and then, with pauses.</summary>
    protected void Stroll()
    {
        // A new stroll waits for the pause timer and for any current walk to finish or come within
        // 0.2 of stopping distance.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || Time.time < nextStroll) return;
        if (agent.pathPending || (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.2f)) return;
        nextStroll = Time.time + Random.Range(3f, 8f);
        // About a third of the time it just stands until the next 3 to 8 second check.
        if (Random.value < 0.35f) return;                             // stands a while
        agent.speed = RoamSpeed;
        // A goal up to 8 blocks away is snapped onto the navmesh within 3 blocks, then rejected if
        // a solid block sits less than TallBlocks above it.
        Vector2 r = Random.insideUnitCircle * (8f * BlockWorld.S);
        Vector3 to = transform.position + new Vector3(r.x, 0f, r.y);
        if (NavMesh.SamplePosition(to, out NavMeshHit hit, 3f * BlockWorld.S, agent.areaMask)
            && !Physics.Raycast(hit.position + Vector3.up * 0.1f, Vector3.up, TallBlocks * BlockWorld.S, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore))
            SetDestinationToPosition(hit.position);
    }

    private bool Leashed()
    {
        // Only the server steers leads; on clients this returns false.
        if (LeashedTo == NoLeash || !IsServer) return false;
        Vector3 to;
        // Each holder kind ends the lead itself when the holder is gone: a missing fence or dead
        // player drops the lead item, a gone trader mob does not.
        if (LeashedTo == TiedToFence)
        {
            BlockWorld w = BlockWorld.Instance;
            if (w == null || !w.Has(TiedFence)) { ServerUnleash(true); return false; }
            to = w.WorldCenter(TiedFence);
        }
        else if (LeashedTo == TraderLeash)
        {
            if (LeashMob == null || LeashMob.isEnemyDead) { ServerUnleash(false); return false; }
            to = LeashMob.transform.position;
        }
        else
        {
            PlayerControllerB p = ServerLogic.PlayerFor(LeashedTo);
            if (p == null || p.isPlayerDead) { ServerUnleash(true); return false; }
            to = p.transform.position;
        }
        // Distance decides the pull: past 10 blocks the lead snaps, past 3 it walks toward the
        // holder, under 2 it stops, and between 2 and 3 it keeps any path it has.
        float d = Vector3.Distance(transform.position, to);
        // Stretched past 10 blocks, the lead snaps.
        if (d > 10f * BlockWorld.S)
        {
            BlockNet.ServerSound(transform.position + Vector3.up, "lead.break", 0.7f);
            ServerUnleash(true);
            return false;
        }
        if (d > 3f * BlockWorld.S)
        {
            // Speed grows with distance in blocks; 6 blocks off with RoamSpeed 1 gives max(2, 6) =
            // 6.
            agent.speed = Mathf.Max(RoamSpeed * 2f, d / BlockWorld.S);
            SetDestinationToPosition(to);
        }
        else if (agent.hasPath && d < 2f * BlockWorld.S) agent.ResetPath();
        // A leashed walker takes the whole tick even while standing close, so it never flees,
        // chases or wanders.
        return true;
    }

    private bool Flee()
    {
        if (!Panicking) return false;
        // While a flight path is still longer than one unit, it keeps running it.
        if (agent.hasPath && agent.remainingDistance > 1f) return true;
        // It runs away from the last player who hit it, or in a random direction when none did,
        // with jitter, to a point 6 blocks off.
        Vector3 away = lastHitBy != null ? transform.position - lastHitBy.transform.position : Random.insideUnitSphere;
        away.y = 0f;
        Vector3 to = transform.position + (away.normalized + Random.insideUnitSphere * 0.5f).normalized * (6f * BlockWorld.S);
        if (NavMesh.SamplePosition(to, out NavMeshHit hit, 3f * BlockWorld.S, agent.areaMask))
        {
            agent.speed = PanicSpeed;
            SetDestinationToPosition(hit.position);
        }
        // Panic claims the tick even when no navmesh point is found.
        return true;
    }

    private bool FightFoe()
    {
        if (MobFoe == null) return false;
        float d = Vector3.Distance(MobFoe.transform.position, transform.position);
        // A foe that dies or gets past 1.5 times sight range is dropped.
        if (MobFoe.isEnemyDead || d > SightRange * 1.5f) { MobFoe = null; return false; }
        // A ranged subclass may handle the foe itself; otherwise it closes in and bites.
        if (ShootAtMob(MobFoe, d)) return true;
        agent.speed = ChaseSpeed;
        SetDestinationToPosition(MobFoe.transform.position);
        if (d < 1.5f * BlockWorld.S && Damage > 0 && Time.time >= nextBite)
        {
            nextBite = Time.time + 1f;
            // One of a mob's points is 25 of a player's 100 health.
            MobFoe.HitEnemyOnLocalClient(Mathf.Max(1, Mathf.RoundToInt(Damage / 25f)), MobFoe.transform.position - transform.position, null, true);
            // The bitten block-game mob turns on this one in return.
            if (MobFoe is MinecraftMobAI m) m.ServerAngerAt(this);
        }
        return true;
    }

    private bool Chase()
    {
        PlayerControllerB best = null;
        if (!Passive && StartOfRound.Instance != null)
        {
            // Starting bestD at sight range keeps only players inside it, taking the nearest.
            float bestD = SightRange;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !Wants(p) || !PlayerIsTargetable(p)) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                // Within 4 blocks it senses a player through walls; further off it must see them.
                if (d < bestD && (d < 4f * BlockWorld.S || Sees(p))) { bestD = d; best = p; }
            }
        }
        if (best == null)
        {
            // With no one in reach, an ongoing chase is dropped once: target cleared, standing
            // still, back to Normal.
            if (targetPlayer != null || currentBehaviourStateIndex == (int)State.Chasing)
            {
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                SetDestinationToPosition(transform.position);
                SwitchToBehaviourState((int)State.Normal);
            }
            return false;
        }
        targetPlayer = best;
        if (currentBehaviourStateIndex != (int)State.Chasing) SwitchToBehaviourState((int)State.Chasing);
        agent.speed = ChaseSpeed;
        SetDestinationToPosition(best.transform.position);
        // The flag makes the next interval hand the path to the base AI even when the destination
        // looks unchanged.
        movingTowardsTargetPlayer = true;
        return true;
    }

    /// <summary>
    /// The line runs from the eye (or one unit up) to the player's camera and is blocked by level
    /// geometry and solid blocks.
    /// </summary>
    private bool Sees(PlayerControllerB p) =>
        !Physics.Linecast(eye != null ? eye.position : transform.position + Vector3.up, p.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);

    private bool FollowTempter()
    {
        // Only passive mobs follow lures, and only from within 10 blocks, the nearest player
        // first.
        if (!Passive || StartOfRound.Instance == null) return false;
        PlayerControllerB best = null;
        float bestD = 10f * BlockWorld.S;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
            string key = HeldKey(p);
            // A player counts when holding the lure, any TemptItems entry, or any food.
            if (key == null || (key != Tempt && !TemptItems.Contains(key) && !Foods.Contains(key))) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < bestD) { bestD = d; best = p; }
        }
        if (best == null) return false;
        agent.speed = RoamSpeed * 1.25f;
        // Beyond 2 blocks it walks up; closer, it stops and only turns to face the player.
        if (bestD > 2f * BlockWorld.S) SetDestinationToPosition(best.transform.position);
        else if (agent.hasPath) agent.ResetPath();
        Vector3 look = best.transform.position - transform.position; look.y = 0f;
        if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look);
        return true;
    }

    /// <summary>
    /// A stack counts only while it holds at least one item; a tool counts by its key.
    /// </summary>
    private static string HeldKey(PlayerControllerB p) =>
        p.currentlyHeldObjectServer is StackItem s && s.Count > 0 ? s.ItemKey : (p.currentlyHeldObjectServer as ToolItem)?.ItemKey;

    /// <summary>Turns it on a mob that hurt it.</summary>
    public void ServerAngerAt(MinecraftMobAI m)
    {
        // Passive mobs never take a foe, so attacks on them only cause panic.
        if (m == null || m == this || m.isEnemyDead || Passive) return;
        MobFoe = m;
    }

    // ---------------------------------------------------------------- fighting and dying

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        // nextBite is shared with mob fights, so a mob bites at most once a second whatever it
        // bites.
        if (isEnemyDead || Damage <= 0 || Time.time < nextBite) return;
        PlayerControllerB p = MeetsStandardPlayerCollisionConditions(other);
        if (p == null || !Wants(p)) return;
        nextBite = Time.time + 1f;
        // Knock-back pushes the player directly away from the mob.
        p.DamagePlayer(Damage, true, true, CauseOfDeath.Mauling, 0, false, (p.transform.position - transform.position).normalized * 4f);
        OnHitPlayer(p);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        if (playerWhoHit != null) { lastHitBy = playerWhoHit; lastHitAt = Time.time; }
        // When the base hit leaves enemyHP as it was, the force is taken here, so the mob never
        // ignores a hit.
        int before = enemyHP;
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // The game's own hit leaves the health to the enemy.
        if (enemyHP == before) enemyHP -= force;
        if (Sound != null) Sounds.Play(Sound + ".hurt", transform.position + Vector3.up, 0.8f, Random.Range(0.9f, 1.1f), 16f);
        // Panic lasts 5 seconds from the latest hit.
        if (Passive && IsServer) { Panicking = true; panicUntil = Time.time + 5f; }
        // Only the owner turns zero health into a death, so other clients don't kill it twice.
        if (enemyHP <= 0 && !isEnemyDead && IsOwner) KillEnemyOnOwnerClient();
    }

    /// <summary>A death (not a removal) drops loot and XP and plays the fall.</summary>
    public override void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        // Drops and sounds start half a block above the feet.
        Vector3 at = transform.position + Vector3.up * (0.5f * BlockWorld.S);
        // A kill counts as the player's within 5 s of their last hit.
        KilledByPlayer = !destroy && lastHitBy != null && Time.time - lastHitAt < 5f;
        if (!destroy)
        {
            if (Sound != null) Sounds.Play(Sound + ".death", at, 0.9f, Random.Range(0.9f, 1.1f), 24f);
            DeathPoof.Play(transform.Find("Model"));
        }
        bool server = IsServer;
        // A death drops the lead item; a removal ends the lead without one.
        if (server) ServerUnleash(!destroy);
        base.KillEnemy(destroy);
        // Loot and XP are the server's and a death's only.
        if (destroy || !server) return;
        (this as PetAI)?.ServerDeathTold();
        // LootingBonus is set only around the drop calls and reset to 0 afterwards, so drops at
        // other times get no bonus.
        ModItems.LootingBonus = KilledByPlayer ? LootingOf(lastHitBy) : 0;
        ServerDrops(at);
        MobArmor.ServerDrops(this, at);
        if (HeadKey != null && MobHeads.KilledByChargedBlast(transform.position)) MobHeads.ServerDropHead(HeadKey, at);
        ModItems.LootingBonus = 0;
        // Only a player's kill gives XP, to the player who hit last.
        if (!KilledByPlayer) return;
        int xp = Xp;
        // Example: Equipment 1 and two worn armor pieces add three rolls of 1 to 3 on top of Xp.
        for (int i = 0, n = Equipment + WornArmor.Count(w => w >= 0); i < n; i++) xp += Random.Range(1, 4);
        if (xp > 0) BlockNet.ServerXp(lastHitBy.actualClientId, xp, at);
    }

    /// <summary>
    /// The highest looting level on the held tool, or 0 when there is none.
    /// </summary>
    private static int LootingOf(PlayerControllerB p) =>
        p != null && p.currentlyHeldObjectServer is ToolItem t
            ? Enchants.Unpack(t.Ench).Where(e => e.k == EnchKind.Looting).Select(e => e.l).DefaultIfEmpty(0).Max()
            : 0;

    /// <summary>Its held item drops 8.5% of the time (1% more per looting level), worn down.</summary>
    protected void ServerDropEquipment(string key, int maxUses, Vector3 at)
    {
        // Looting 2 lifts the chance from 0.085 to 0.105.
        if (key == null || Random.value >= 0.085f + 0.01f * ModItems.LootingBonus) return;
        int wear = CrossbowData.DroppedWear(maxUses, Random.value, Random.value);
        ModItems.ServerSpawnPlainKeyed(Anvils.Items.Make(key, wear, 0), at);
        EquipmentDropped++;
    }

    public void ServerDropEquipmentPublic(string key, int maxUses, Vector3 at) => ServerDropEquipment(key, maxUses, at);

    // ---------------------------------------------------------------- use, feeding, breeding, leads

    public virtual string UseTip(string heldKey)
    {
        if (heldKey == "lead")
        {
            // Without a network manager no client id matches, so only the tie hint can show.
            ulong me = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : NoLeash;
            if (LeashedTo == me) return "Take the lead off";
            return Passive && LeashedTo == NoLeash ? "Put it on a lead" : null;
        }
        if (heldKey != null && heldKey.StartsWith(AnimalCare.EggPrefix))
            return heldKey == AnimalCare.EggPrefix + SpawnEggs.HashOf(enemyType) && AnimalCare.BabyOf.ContainsKey(enemyType) ? "Spawn a baby" : null;
        // A baby always takes food; an adult in love does not.
        return heldKey != null && Foods.Contains(heldKey) && (IsBaby || !InLove) ? "Feed" : null;
    }

    public virtual void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        // Its own kind's spawn egg brings out one of its young beside it.
        if (held is SpawnEggItem egg)
        {
            // The egg must be this type's own, and the type must have a baby form.
            if (egg.EnemyHash != SpawnEggs.HashOf(enemyType) || !AnimalCare.BabyOf.TryGetValue(enemyType, out EnemyType baby)) return;
            // Opens the one-second code-spawn window so the baby skips the Start filters.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(transform.position, Random.Range(0f, 360f), -1, baby);
            if (!GameModes.IsCreative(p)) BlockNet.ServerTakeHeld(egg);
            return;
        }
        StackItem s = held as StackItem;
        string key = s != null && s.Count > 0 ? s.ItemKey : null;
        if (key == "lead")
        {
            // Using a lead on a mob you already lead takes it off and drops the lead.
            if (LeashedTo == p.actualClientId) { ServerUnleash(true); return; }
            if (!Passive || LeashedTo != NoLeash) return;
            s.ServerUseUp(p, 1);
            LeashedTo = p.actualClientId;
            // Clients get the holder's player index, and ReceiveCommon maps it back to a client
            // id.
            BlockNet.ServerMobState(NetworkObjectId, StateLeash, (byte)p.playerClientId);
            BlockNet.ServerSound(transform.position + Vector3.up, "lead.tie", 0.7f);
            return;
        }
        if (key != null && Foods.Contains(key)) ServerFeedToBreed(p, s);
    }

    /// <summary>Feeds it: a young one grows a tenth sooner, a grown one falls in love and breeds
    /// at once with a partner in love nearby. Uses up the item when taken.</summary>
    public void ServerFeedToBreed(PlayerControllerB p, StackItem held)
    {
        // A baby eats any time, and each bite takes a tenth off its remaining grow time: 100 s
        // left becomes 90.
        if (held == null || isEnemyDead) return;
        if (IsBaby)
        {
            held.ServerUseUp(p, 1);
            grownAt -= (grownAt - Time.time) * 0.1f;
            return;
        }
        // An adult already in love, or within five minutes of breeding, leaves the food in hand.
        if (InLove || Time.time < breedAgain) return;
        held.ServerUseUp(p, 1);
        if (Sound != null) BlockNet.ServerSound(transform.position + Vector3.up, Sound + ".eat", 0.8f);
        InLove = true;
        loveUntil = Time.time + 30f;
        // The first partner in love within 8 blocks that passes CanMate both ways breeds with it,
        // and both leave love.
        foreach (MinecraftMobAI m in RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>())
        {
            if (m == this || m.isEnemyDead || !m.InLove || m.IsBaby || !CanMate(m) || !m.CanMate(this)
                || Vector3.Distance(m.transform.position, transform.position) > 8f * BlockWorld.S) continue;
            InLove = m.InLove = false;
            // Five minutes before either breeds again.
            breedAgain = m.breedAgain = Time.time + 300f;
            AnimalCare.ServerBreed(this, m, p);
            return;
        }
    }

    /// <summary>Brings a baby closer to grown, by game ticks of food.</summary>
    protected void AgeUp(int ticks) => grownAt -= ticks / 20f * AnimalCare.GrowSeconds / 1200f;

    public void ServerUnleash(bool dropLead)
    {
        // Calling this with no lead does nothing, so repeated calls drop at most one lead.
        if (LeashedTo == NoLeash) return;
        LeashedTo = NoLeash;
        LeashMob = null;
        if (dropLead) ModItems.ServerSpawnPlainKeyedOrStack("lead", transform.position + Vector3.up * 0.5f);
        // 255 decodes to NoLeash in ReceiveCommon while there are fewer than 256 player slots.
        BlockNet.ServerMobState(NetworkObjectId, StateLeash, 255);
    }

    // ---------------------------------------------------------------- looks and sync

    public void SetLook(ulong look)
    {
        LookId = look;
        ApplyLook();
    }

    /// <summary>Health for a look-dependent health stat (in block-game points, 5 to one of ours).</summary>
    protected void LookHealth(int baseHp, int mcHealth)
    {
        // Current health keeps its share of the new maximum: 4 of 4 at base becomes 6 of 6 when
        // mcHealth is 30.
        int before = LookHp > 0 ? LookHp : baseHp;
        LookHp = Mathf.Max(1, Mathf.RoundToInt(mcHealth / 5f));
        enemyHP = Mathf.Clamp(Mathf.RoundToInt(enemyHP * (float)LookHp / before), 1, LookHp);
    }

    /// <summary>A horse-like health stat, 15 to 30, fixed by the look.</summary>
    protected static int McHealthOf(ulong look)
    {
        // The multiply spreads the look's bits so two slices give independent parts: 15 + 0..7 +
        // 0..8, a range of 15 to 30.
        ulong h = look * 0x9E3779B97F4A7C15UL;
        return 15 + (int)((h >> 16) % 8) + (int)((h >> 40) % 9);
    }

    public virtual void ReceiveState(byte kind, byte value) { }

    /// <summary>
    /// The states every mob shares (its lead, and its armor where it wears any), taken before
    /// the kind's own; false for the kind's own states.
    /// </summary>
    public bool ReceiveCommon(byte kind, byte value)
    {
        // Player-held leads arrive as an index into allPlayerScripts and are stored as that
        // player's client id.
        if (kind == StateLeash)
        {
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            LeashedTo = value < all.Length && all[value] != null ? all[value].actualClientId : NoLeash;
        }
        else if (kind == StateFence) LeashedTo = TiedToFence;
        else if (kind == StateTrader) LeashedTo = TraderLeash;
        else if (ArmorRule != 0 && kind >= MobArmor.StateBase && kind < MobArmor.StateBase + 4) MobArmor.Receive(this, kind - MobArmor.StateBase, value);
        else return false;
        return true;
    }

    public virtual void ServerSyncTo(ulong client)
    {
        // Sends a joining client the lead state; a player lead goes only while that player is
        // still found.
        if (LeashedTo == TiedToFence) BlockNet.ServerMobState(NetworkObjectId, StateFence, 0, client);
        else if (LeashedTo == TraderLeash) BlockNet.ServerMobState(NetworkObjectId, StateTrader, 0, client);
        else if (LeashedTo != NoLeash && ServerLogic.PlayerFor(LeashedTo) is PlayerControllerB p)
            BlockNet.ServerMobState(NetworkObjectId, StateLeash, (byte)p.playerClientId, client);
    }

    // Legs swing with the pace; arms swing too unless held forward.
    private void Animate()
    {
        // The walk phase grows with distance covered, so legs cycle with ground speed; the swing
        // reaches 40 degrees at 2 blocks per second and shrinks when slower.
        float dt = Mathf.Max(Time.deltaTime, 1e-4f);
        float pace = Vector3.Distance(transform.position, lastPos) / dt;
        lastPos = transform.position;
        walk += pace * dt * 4f / BlockWorld.S;
        float swing = Mathf.Sin(walk) * 40f * Mathf.Clamp01(pace / (2f * BlockWorld.S));
        // Diagonal pairs swing together: front left with back right, front right with back left.
        if (legL != null) legL.localRotation = Quaternion.Euler(swing, 0f, 0f);
        if (legR != null) legR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        if (legBL != null) legBL.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        if (legBR != null) legBR.localRotation = Quaternion.Euler(swing, 0f, 0f);
        if (armR != null) armR.localRotation = Quaternion.Euler(ArmsForward ? -90f : swing, 0f, 0f);
        if (armL != null) armL.localRotation = Quaternion.Euler(ArmsForward ? -90f : -swing, 0f, 0f);
    }

    // The lead, drawn from its neck to whatever holds it.
    private void ShowLead()
    {
        // A fence lead is drawn only where the world is known, on the server; player leads need
        // the player found by client id.
        Vector3? to = null;
        if (LeashedTo == TiedToFence) { if (IsServer && BlockWorld.Instance != null) to = BlockWorld.Instance.WorldCenter(TiedFence); }
        else if (LeashedTo == TraderLeash) { if (LeashMob != null) to = LeashMob.transform.position + Vector3.up; }
        else if (LeashedTo != NoLeash && StartOfRound.Instance != null)
        {
            PlayerControllerB p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == LeashedTo);
            if (p != null) to = p.transform.position + Vector3.up * 1.2f;
        }
        // With no holder to draw to, the line is hidden and kept for later.
        if (to == null) { if (lead != null) lead.enabled = false; return; }
        if (lead == null)
        {
            // The line renderer is made on first need as a child of the mob, so it goes when the
            // mob goes.
            GameObject g = new GameObject("LMC_Lead");
            g.transform.SetParent(transform, false);
            lead = g.AddComponent<LineRenderer>();
            lead.sharedMaterial = AnimalCare.LeashMaterial;
            lead.widthMultiplier = 0.05f;
            lead.positionCount = 2;
            lead.useWorldSpace = true;
        }
        lead.enabled = true;
        lead.SetPosition(0, eye != null ? eye.position : transform.position + Vector3.up);
        lead.SetPosition(1, to.Value);
    }

    // ---------------------------------------------------------------- models

    /// <summary>A two-legged body of the block game's rig, k world units per model pixel: Head,
    /// Body, and ArmR/ArmL/LegR/LegL pivots each holding its Arm or Leg. hand gets the right arm.</summary>
    public static void Biped(Transform parent, float k, Material m, int limb, (int, int) head, (int, int) body,
        (int, int) armR, (int, int) armL, (int, int) legR, (int, int) legL, Action<Transform> hand = null)
    {
        // Coordinates are in model pixels from the feet, turned into world units by k.
        EntityModels.Part(parent, "Head", new Vector3(0, 28, 0), new Vector3(8, 8, 8), head.Item1, head.Item2, k, m);
        EntityModels.Part(parent, "Body", new Vector3(0, 18, 0), new Vector3(8, 12, 4), body.Item1, body.Item2, k, m);
        Transform Limb(string pivot, Vector3 at, Vector3 centre, (int, int) uv, string part)
        {
            Transform t = new GameObject(pivot) { layer = parent.gameObject.layer }.transform;
            t.SetParent(parent, false);
            t.localPosition = at * k;
            EntityModels.Part(t, part, centre, new Vector3(limb, 12, limb), uv.Item1, uv.Item2, k, m);
            return t;
        }
        // Arms hang from the shoulders beside the body; thin arms sit a pixel closer in.
        float off = 1f - limb / 2f;
        Transform right = Limb("ArmR", new Vector3(-5, 22, 0), new Vector3(off, -4, 0), armR, "Arm");
        Limb("ArmL", new Vector3(5, 22, 0), new Vector3(-off, -4, 0), armL, "Arm");
        Limb("LegR", new Vector3(-2, 12, 0), new Vector3(0, -6, 0), legR, "Leg");
        Limb("LegL", new Vector3(2, 12, 0), new Vector3(0, -6, 0), legL, "Leg");
        hand?.Invoke(right);
    }

    // ---------------------------------------------------------------- registration

    private static Transform prefabs;

    /// <summary>Registers every mob; each checks its own config.</summary>
    public static void Register()
    {
        // Registration order follows this list.
        ChickenAI.Register();           // first: the jockeys ride chickens
        CowAI.Register();
        PigAI.Register();
        SheepAI.Register();
        RabbitAI.Register();
        HorseAI.Register();
        WolfAI.Register();
        CatAI.Register();
        ParrotAI.Register();
        SquidAI.Register();
        ZombieAI.Register();
        SkeletonAI.Register();
        SpiderAI.Register();
        CreeperAI.Register();
        EndermanAI.Register();
        EndermiteAI.Register();
        WitchAI.Register();
        SlimeAI.Register();
        PhantomAI.Register();
        PillagerAI.Register();
        WanderingTraderAI.Register();
        ZombifiedPiglinAI.Register();
        PiglinAI.Register();
        PiglinBruteAI.Register();
        HoglinAI.Register();
        GhastAI.Register();
        MagmaCubeAI.Register();
        BlazeAI.Register();
        WitherSkeletonAI.Register();
        IronGolemAI.Register();
        SnowGolemAI.Register();
        BoatAI.Register();
        MinecartAI.Register();
        PrimedTntAI.Register();
    }

    /// <summary>
    /// Makes the mob's type and prefab and registers them; rarity 0 or less keeps it out of the
    /// levels' spawn lists (it is spawned by code). hp in the game's points, height and size
    /// (width) in world units, speed its walking speed; outside picks the outdoor list, anywhere
    /// puts it in both.
    /// </summary>
    public static EnemyType Register<T>(string id, string name, string description, int rarity, int hp, float height,
        int maxCount, float speed, Action<Transform> build, bool outside = false, float size = 0.8f, bool anywhere = false)
        where T : MinecraftMobAI
    {
        // The shared holder is made on first registration and lives across scene loads.
        if (prefabs == null)
        {
            // Kept inactive so the prefabs never run; their copies do.
            GameObject root = new GameObject("LMC_MobPrefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            prefabs = root.transform;
        }
        GameObject go = new GameObject("LMC_" + id) { layer = 19 };
        go.transform.SetParent(prefabs, false);
        go.AddComponent<NetworkObject>();
        // The agent's height and radius come from the mob's size; width size gives radius size /
        // 2.
        NavMeshAgent agent = go.AddComponent<NavMeshAgent>();
        agent.speed = speed;
        agent.height = height;
        agent.radius = size * 0.5f;
        agent.angularSpeed = 360f;
        agent.acceleration = 12f;
        T mob = go.AddComponent<T>();

        Transform model = new GameObject("Model") { layer = 19 }.transform;
        model.SetParent(go.transform, false);
        build?.Invoke(model);

        // The hit box is a trigger size wide and deep and height tall, its bottom at the feet.
        GameObject body = new GameObject("Collision") { layer = 19 };
        body.transform.SetParent(go.transform, false);
        BoxCollider box = body.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(size, height, size);
        box.center = Vector3.up * (height * 0.5f);
        body.AddComponent<EnemyAICollisionDetect>().mainScript = mob;

        // The eye at 85% of height is where sight lines and the lead start.
        Transform eye = new GameObject("Eye").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = Vector3.up * (height * 0.85f);

        GameObject scan = new GameObject("ScanNode") { layer = 22 };
        scan.transform.SetParent(go.transform, false);
        scan.transform.localPosition = Vector3.up * (height * 0.5f);
        scan.AddComponent<BoxCollider>().isTrigger = true;
        ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = name;
        node.subText = description;
        // Passive mobs scan as type 0, the rest as 1.
        node.nodeType = mob.Passive ? 0 : 1;
        node.maxRange = 20;

        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = id;
        type.enemyName = name;
        type.enemyPrefab = go;
        // MaxCount is at least 1 even when 0 or less is passed.
        type.MaxCount = Mathf.Max(1, maxCount);
        type.isOutsideEnemy = outside;
        type.canDie = true;
        // The body stays after death, and KillEnemy plays the fall.
        type.destroyOnDeath = false;

        mob.enemyType = type;
        mob.enemyHP = hp;
        mob.agent = agent;
        mob.eye = eye;
        mob.WalkSpeed = speed;
        mob.Size = size;
        // AI runs every 0.2 s; Housekeeping's water timer counts in these steps.
        mob.AIIntervalTime = 0.2f;
        mob.enemyBehaviourStates = new[]
        {
            new EnemyBehaviourState { name = "Normal", parameterString = "normal" },
            new EnemyBehaviourState { name = "Chasing", parameterString = "chasing" },
        };

        // Every type becomes a network prefab and gets a spawn egg, whether or not it spawns by
        // itself.
        NetworkPrefabs.RegisterNetworkPrefab(go);
        SpawnEggs.Know(type);
        // With anywhere, a second entry puts the same type in the other spawn list at the same
        // rarity.
        if (rarity > 0)
        {
            Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.All, outside ? Enemies.SpawnType.Outside : Enemies.SpawnType.Default);
            if (anywhere) Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.All, outside ? Enemies.SpawnType.Default : Enemies.SpawnType.Outside);
        }
        return type;
    }

    /// <summary>The young of an adult type: never spawns by itself, grows into the adult, and is
    /// what the adults breed. size 0 takes half the adult's.</summary>
    public static EnemyType RegisterBaby<T>(EnemyType adult, string id, string name, int hp, float height, float speed,
        Action<Transform> build, bool outside = true, float size = 0f) where T : MinecraftMobAI
    {
        // The baby shares the adult's scan text and MaxCount, registers with rarity 0, and is
        // linked both ways for growing and breeding.
        MinecraftMobAI grown = adult.enemyPrefab.GetComponent<MinecraftMobAI>();
        ScanNodeProperties scan = adult.enemyPrefab.GetComponentInChildren<ScanNodeProperties>(true);
        EnemyType baby = Register<T>(id, name, scan != null ? scan.subText : adult.enemyName, 0, hp, height, adult.MaxCount, speed,
            build, outside, size > 0f ? size : grown.Size * 0.5f);
        baby.enemyPrefab.GetComponent<T>().IsBaby = true;
        AnimalCare.BabyOf[adult] = baby;
        AnimalCare.AdultOf[baby] = adult;
        return baby;
    }

    /// <summary>
    /// The short form registers a single still mob: at most one per level, speed 0, listed indoors
    /// when its rarity is above 0.
    /// </summary>
    public static EnemyType Register<T>(string id, string name, string description, int rarity, int hp,
        float height, float size, Action<Transform> build) where T : MinecraftMobAI
        => Register<T>(id, name, description, rarity, hp, height, 1, 0f, build, false, size);
}
