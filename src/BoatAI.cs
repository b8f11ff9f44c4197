/*
 * Runs a rideable boat entity whose physics the server advances in fixed 0.05 s ticks from Update.
 * Each tick reads the hull's surroundings (water cells, water trigger volumes, ground below or
 * air) to choose drag and buoyancy, applies the steering input last sent for the first seat, then
 * moves with a sphere sweep. Seat, yaw and chest-open changes travel as small byte states through
 * BlockNet.ServerMobState and are applied on every peer in ReceiveState. Register creates a plain
 * and a chest enemy type per non-Nether wood and records them in Kinds, which TypeFor, Kind and
 * the item keys all rely on.
 */
namespace LethalMinecraft;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The Minecraft boat: two seats (first seat steers) or chest boat with one seat and storage.
/// Physics modelled on 1.12 boats, scaled and networked.</summary>
public class BoatAI : MinecraftMobAI
{
    /// <summary>
    /// Filled by Register and read by TypeFor and Kind; a type missing from it is treated as a
    /// plain oak boat.
    /// </summary>
    public static readonly Dictionary<EnemyType, (Blocks.WoodKind Wood, bool Chest)> Kinds = new();
    /// <summary>
    /// Server-side counters: Placed grows per successful ServerPlace, Rowed per paddle sound played
    /// while steering.
    /// </summary>
    public static int Placed, Rowed;

    /// <summary>
    /// Velocity in blocks per tick; Tick multiplies it by BlockWorld.S to get a world-space move.
    /// </summary>
    private Vector3 vel;
    /// <summary>
    /// deltaRot is yaw in degrees added each tick and damped by the same drag as velocity; tickAcc
    /// holds time not yet spent on ticks.
    /// </summary>
    private float deltaRot, tickAcc, waterLevel;
    private enum Status { InWater, UnderWater, OnLand, InAir }
    private Status status;
    /// <summary>
    /// inputAt starts 10 s in the past so no steering happens before the first input arrives.
    /// </summary>
    private float landFriction = 0.6f, inputAt = -10f, sentYaw = -999f;
    private bool inUp, inDown, inLeft, inRight;
    /// <summary>
    /// Hit count on the server; two accumulated hits break the boat.
    /// </summary>
    private int hits;
    private Transform paddleL, paddleR;
    private float rowL, rowR, groundY;
    private Vector3 lastPos;
    private float rowAnim;
    /// <summary>
    /// Next Time.time at which the server rechecks seat occupants.
    /// </summary>
    private float seatCheck;
    // ---------------- networking ----------------
    /// <summary>Seat assignment by player client id; <see cref="Nobody"/> = empty.</summary>
    public readonly ulong[] Seats = { Nobody, Nobody };
    public const ulong Nobody = ulong.MaxValue;

    /// <summary>
    /// Linear search over Kinds; yields null when no registered kind produces the given item key.
    /// </summary>
    public static EnemyType TypeFor(string itemKey) => Kinds.FirstOrDefault(kv => ItemKey(kv.Value.Wood, kv.Value.Chest) == itemKey).Key;
    public static string ItemKey(Blocks.WoodKind w, bool chest) => BoatKeys.ItemKey(w, chest);

    public (Blocks.WoodKind Wood, bool Chest) Kind => Kinds.TryGetValue(enemyType, out var k) ? k : (Blocks.Oak, false);
    /// <summary>
    /// Uses the low 24 bits of the network object id, so id 70000 gives x = 70000.
    /// </summary>
    public BlockKey StorageKey => new(250, 0, new Vector3Int((int)(NetworkObjectId & 0xFFFFFF), 27, 1));
    public override BlockKey? Storage => Kind.Chest ? StorageKey : null;

    protected override string Sound => "boat";
    protected override bool Passive => true;
    protected override bool Swims => true;
    protected override int Xp => 0;
    public override bool GnawsBlocks => false;

    // ---------------- setup ----------------
    public override void Start()
    {
        SetEnemyOutside(transform.position.y > -100f);
        base.Start();
        paddleL = transform.Find("Model/Mc/left_paddle");
        paddleR = transform.Find("Model/Mc/right_paddle");
    }

    /// <summary>
    /// Left empty so swimming AI does not move the boat; its motion comes from Tick.
    /// </summary>
    protected override void SwimAI() { }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Paddles animate on every peer, but the physics below run on the server only.
        Animate();
        if (!IsServer) return;
        if (Time.time >= seatCheck)
        {
            seatCheck = Time.time + 0.5f;
            ServerFreeSeats();
        }
        tickAcc += Time.deltaTime;
        int max = 4;
        // Fixed 20 Hz steps capped at four per frame, e.g. a 0.3 s frame runs four ticks and
        // carries 0.1 s into the next frame.
        while (tickAcc >= 0.05f && max-- > 0) { tickAcc -= 0.05f; Tick(); }
        SyncPositionToClients();
    }

    // ---------------- physics (1.12 EntityBoat, scaled) ----------------
    private void Tick()
    {
        float s = BlockWorld.S;
        float surface;
        status = GetStatus(out surface);
        // waterLevel keeps the last surface height seen while floating; it is not updated in the
        // other states.
        if (status == Status.InWater) waterLevel = surface;
        float grav = -0.04f * 1f; // blocksPerTick
        float push = 0f, drag = 0.05f;
        switch (status)
        {
            case Status.InWater:
                // Buoyancy grows with depth below the surface, e.g. sitting 0.5625 blocks under
                // waterLevel gives push = 1; above the surface it is negative and ignored.
                push = (waterLevel - transform.position.y) / s / 0.5625f;
                drag = 0.9f;
                break;
            case Status.UnderWater: push = 0.01f; drag = 0.45f; break;
            case Status.InAir: drag = 0.9f; break;
            case Status.OnLand: drag = landFriction; break;
        }
        vel = new(vel.x * drag, vel.y + grav, vel.z * drag);
        if (status is Status.InWater or Status.UnderWater)
            vel += WaterFlow.FlowAt(transform.position + Vector3.down * 0.1f * s) * 0.014f;
        // Resting on land cancels downward velocity so gravity cannot push the hull into the
        // ground.
        if (status == Status.OnLand && vel.y < 0) vel.y = 0;
        deltaRot *= drag;
        if (push > 0)
        {
            // With push = 1 and vel.y = -0.04 this gives (-0.04 + 0.0615) * 0.75 ≈ 0.016, a gentle
            // rise.
            vel.y = (vel.y + push * 0.06153846f) * 0.75f;
        }

        // Steering while the first seat is held and its input is fresh.
        if (Seats[0] != Nobody && Time.time - inputAt < 0.5f)
        {
            float f = 0f;
            if (inLeft) deltaRot -= 1f;
            if (inRight) deltaRot += 1f;
            // Turning in place without forward or back keys adds a small forward push.
            if (inRight != inLeft && !inUp && !inDown) f += 0.005f;
            // Holding left in water makes deltaRot settle where d = 0.9d - 1, i.e. about -10
            // degrees per tick.
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + deltaRot, 0f);
            if (inUp) f += 0.04f;
            if (inDown) f -= 0.005f;
            vel += transform.forward * f;
            rowL = (inRight && !inLeft) || inUp ? rowL + Mathf.PI / 8f : rowL;
            rowR = (inLeft && !inRight) || inUp ? rowR + Mathf.PI / 8f : rowR;
            // Plays a paddle sound roughly once per second while a steering key is held.
            if ((inUp || inLeft || inRight) && Time.time % 1f < 0.05f)
            {
                Rowed++;
                BlockNet.ServerSound(transform.position, status == Status.InWater ? "boat.paddle_water" : "boat.paddle_land", 1f, 0.6f);
            }
        }
        else
        {
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + deltaRot, 0f);
        }
        // Move with a sphere sweep; block/terrain contact damps the boat.
        Vector3 mov = vel * s;
        if (Physics.SphereCast(transform.position + Vector3.up * 0.5f * s, 0.45f * s, mov.normalized,
            out var hit, mov.magnitude, ServerLogic.WorldGeometryMask | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
        {
            Vector3 slide = Vector3.ProjectOnPlane(mov, hit.normal);
            // Stops 0.02 short of the contact and keeps half of the motion along the surface, so
            // the boat slides along walls.
            mov = mov.normalized * Mathf.Max(0, hit.distance - 0.02f) + slide * 0.5f;
            // Normals with y above 0.6, within about 53 degrees of straight up, count as floor and
            // only stop falling; steeper contacts halve horizontal speed.
            if (hit.normal.y > 0.6f)
            {
                vel.y = Mathf.Max(0, vel.y);
            }
            else
            {
                vel.x *= 0.5f;
                vel.z *= 0.5f;
            }
        }
        transform.position += mov;
        // Keeps the hull from sinking below the ground point found by GetStatus.
        if (status == Status.OnLand && transform.position.y < groundY)
            transform.position = new Vector3(transform.position.x, groundY, transform.position.z);

        // Yaw changes matter because the whole model rotates with them.
        float yaw = transform.eulerAngles.y;
        // The yaw is rebroadcast only after drifting more than 1.5 degrees from the last sent
        // value, to limit traffic.
        if (Mathf.Abs(Mathf.DeltaAngle(yaw, sentYaw)) > 1.5f)
        {
            sentYaw = yaw;
            // Packs yaw into one byte, e.g. 90 degrees becomes 64; clients unpack it in
            // ReceiveState.
            BlockNet.ServerMobState(NetworkObjectId, 230, (byte)Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) / 360f * 256f));
        }
    }

    /// <summary>Developer aid for in-game diagnosis: physics status + every trigger volume touching the hull.</summary>
    public string Describe()
    {
        Status s = GetStatus(out float surface);
        var sb = new StringBuilder($"boat {V3(transform.position)} status={s} surface={surface:F2} waterLevel={waterLevel:F2} vel={V3(vel)} |");
        foreach (Collider c in Physics.OverlapSphere(transform.position, 3f, ~0, QueryTriggerInteraction.Collide))
        {
            var q = c.GetComponent<QuicksandTrigger>();
            if (q == null) continue;
            // Uses the same 0.3-block radius as GetStatus, so the flag shows which triggers the
            // physics would see.
            bool touching = Physics.OverlapSphere(transform.position, 0.3f * BlockWorld.S, ~0, QueryTriggerInteraction.Collide).Contains(c);
            sb.Append($" {c.name} {c.GetType().Name} water={q.isWater} top={c.bounds.max.y:F2} closest={V3(c.ClosestPoint(transform.position))} touching={touching};");
        }
        return sb.ToString();
    }
    private static string V3(Vector3 v) => $"{v.x:F2},{v.y:F2},{v.z:F2}";

    /// <summary>1.12 ethos: water reads as <i>water block</i>, or the bare-floor box (QuicksandTrigger.isWater).
    /// Solid ground just below = land. Also finds the surface level.</summary>
    private Status GetStatus(out float surface)
    {
        // Checks run in order: water cells, then water trigger volumes, then ground below,
        // otherwise air.
        surface = 0f;
        float s = BlockWorld.S;
        Vector3 p = transform.position;
        if (WaterSwim.WaterCellAt(p + Vector3.up * 0.05f * s, out var wc) || WaterSwim.WaterCellAt(p - Vector3.up * 0.2f * s, out wc))
        {
            // Surface is set 0.4 blocks above the water cell's object, or at the boat's own height
            // if that object is missing.
            surface = wc.Go != null ? wc.Go.transform.position.y + 0.4f * s : p.y;
            // A third probe 0.6 blocks up decides between floating and submerged.
            return WaterSwim.WaterCellAt(p + Vector3.up * 0.6f * s, out _) ? Status.UnderWater : Status.InWater;
        }
        foreach (Collider c in Physics.OverlapSphere(p, 0.3f * s, ~0, QueryTriggerInteraction.Collide))
        {
            var q = c.GetComponent<QuicksandTrigger>();
            if (q == null || !q.isWater) continue;
            surface = c.bounds.max.y;
            // More than 0.6 blocks below the trigger's top counts as underwater.
            return p.y < surface - 0.6f * s ? Status.UnderWater : Status.InWater;
        }
        // The ray starts 0.2 blocks up and is 0.35 long, so it finds ground at most 0.15 blocks
        // below the boat.
        if (Physics.Raycast(p + Vector3.up * 0.2f * s, Vector3.down, out var hit, 0.35f * s, ServerLogic.WorldGeometryMask | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
        {
            var br = hit.collider.GetComponentInParent<BlockRef>();
            BlockDef def = br != null ? BlockWorld.Instance?.DefAt(br.Key) : null;
            // Ice keeps almost all speed per tick (0.98); any other ground keeps 0.6.
            landFriction = def == Blocks.Ice ? 0.98f : 0.6f;
            groundY = hit.point.y;
            return Status.OnLand;
        }
        return Status.InAir;
    }

    /// <summary>
    /// Key bits: 1 forward, 2 back, 4 left, 8 right; e.g. 5 means forward while turning left.
    /// </summary>
    public void ServerInput(ulong sender, byte keys)
    {
        if (Seats[0] != sender) return; // only the steering seat
        inUp = (keys & 1) != 0;
        inDown = (keys & 2) != 0;
        inLeft = (keys & 4) != 0;
        inRight = (keys & 8) != 0;
        inputAt = Time.time;
    }

    private void Animate()
    {
        if (paddleL == null || paddleR == null) return;
        Vector3 v = transform.position - lastPos;
        lastPos = transform.position;
        // Rowing is shown whenever seat 0 is taken and the boat moved more than 0.002 since the
        // last frame, which also works on clients from synced positions.
        bool rowing = Seats[0] != Nobody && v.magnitude > 0.002f;
        // Advances the stroke phase by 20·π/8, about 7.85 radians per second.
        if (rowing) rowAnim += Time.deltaTime * 20f * Mathf.PI / 8f;
        float time = rowing ? rowAnim : 0f;
        Paddle(paddleL, time, 0, -9f);
        Paddle(paddleR, time, 1, -9f);
    }
    private static void Paddle(Transform paddle, float time, int side, float a)
    {
        // Sweeps the first angle between -60 and -15 degrees and the second between ±45 degrees
        // one radian out of phase; the right paddle mirrors the second.
        float a1 = Mathf.Lerp(-Mathf.PI / 3f, -Mathf.PI / 12f, (Mathf.Sin(-time) + 1f) / 2f);
        float a2 = Mathf.Lerp(-Mathf.PI / 4f, Mathf.PI / 4f, (Mathf.Sin(-time + 1) + 1f) / 2f);
        if (side == 1) a2 = Mathf.PI - a2;
        paddle.localRotation = BoatModel.McRotation(a1, a2, Mathf.PI / 16f) * BoatModel.ToOurs;
    }

    // ---------------- seats / use ----------------
    public override string UseTip(string heldKey)
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        // Crouching at a chest boat offers its storage instead of a seat.
        if (Kind.Chest && me != null && me.isCrouching) return "Open";
        // Only the first SeatCount seats count, so a chest boat offers seat 0 alone.
        return Seats.Take(SeatCount).Contains(Nobody) ? "Get in" : null;
    }
    public int SeatCount => Kind.Chest ? 1 : 2;

    private void ServerFreeSeats()
    {
        for (int i = 0; i < Seats.Length; i++)
        {
            if (Seats[i] == Nobody) continue;
            var p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == Seats[i] && x.isPlayerControlled);
            // Seats held by players who left, lost control or died are cleared and the empty value
            // 255 is broadcast.
            if (p == null || p.isPlayerDead)
            {
                Seats[i] = Nobody;
                BlockNet.ServerMobState(NetworkObjectId, (byte)(220 + i), 255);
            }
        }
    }

    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        if (Kind.Chest && p.isCrouching)
        {
            // Broadcast to everyone, but only the client whose playerClientId matches opens the
            // chest UI.
            BlockNet.ServerMobState(NetworkObjectId, 212, (byte)p.playerClientId);
            return;
        }
        // Using the boat while seated in it leaves that seat.
        int cur = Array.IndexOf(Seats, p.actualClientId);
        if (cur >= 0) { Seats[cur] = Nobody; BlockNet.ServerMobState(NetworkObjectId, (byte)(220 + cur), 255); return; }
        // Takes the first free seat; if none is free the use does nothing.
        for (int i = 0; i < SeatCount; i++)
            if (Seats[i] == Nobody) { Seats[i] = p.actualClientId; BlockNet.ServerMobState(NetworkObjectId, (byte)(220 + i), (byte)p.playerClientId); return; }
    }

    public override void ReceiveState(byte state, byte a)
    {
        if (state == 212)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me != null && a == (byte)me.playerClientId) ChestUI.Open(StorageKey);
            return;
        }
        if (state == 230) // yaw
        {
            // The server already owns the real rotation, so only clients apply the packed yaw.
            if (!IsServer) transform.rotation = Quaternion.Euler(0f, a / 256f * 360f, 0f);
            return;
        }
        if (state < 220 || state > 221) return;
        int seat = state - 220;
        // The byte is an index into allPlayerScripts; 255 or an index out of range means the seat
        // is empty.
        var p = a < 255 && a < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[a] : null;
        Seats[seat] = p != null ? p.actualClientId : Nobody;
        var me2 = GameNetworkManager.Instance?.localPlayerController;
        // Updates the local riding state when this client enters, or leaves if someone else now
        // holds its seat.
        if (p != null && p == me2) { BoatRiding.Boat = this; BoatRiding.Seat = seat; }
        else if (BoatRiding.Boat == this && BoatRiding.Seat == seat && p != me2) BoatRiding.GetOut();
    }

    // ---------------- breaking ----------------
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        // Riders cannot break the boat they sit in.
        if (playerWhoHit != null && Seats.Contains(playerWhoHit.actualClientId)) return;
        Sounds.Play("dig.wood", transform.position, 0.7f, UnityEngine.Random.Range(0.9f, 1.1f), 16f);
        if (!IsServer) return;
        // Each hit counts at least 1, so two weak hits or one hit with force 2 breaks it.
        hits += Mathf.Max(1, force);
        if (hits < 2) return;
        if (ModItems.ByKey.TryGetValue(ItemKey(Kind.Wood, Kind.Chest), out var item))
            ModItems.ServerSpawnStack(item, 1, transform.position + Vector3.up * 0.5f);
        if (Kind.Chest)
        {
            var chest = Chests.Of(StorageKey);
            // Chest contents spill out and the storage entry is removed before the boat dies.
            if (chest != null) { Chests.SpawnContents(chest, transform.position + Vector3.up * 0.5f); Chests.All.Remove(StorageKey); }
        }
        // Empties the seats on every client so riders are dismounted.
        for (int i = 0; i < 2; i++) if (Seats[i] != Nobody) BlockNet.ServerMobState(NetworkObjectId, (byte)(220 + i), 255);
        KillEnemyOnOwnerClient(true);
    }
    /// <summary>
    /// The dropped boat item is spawned in HitEnemy, so nothing is added here.
    /// </summary>
    protected override void ServerDrops(Vector3 at) { }

    // ---------------- registration ----------------
    public static void ServerPlace(ulong sender, string itemKey, Vector3 at, float yaw)
    {
        var p = ServerLogic.PlayerFor(sender);
        var type = TypeFor(itemKey);
        // An unknown player, an unknown item key or a spot more than 8 blocks plus 3 units from
        // the camera refunds the item instead.
        if (p == null || type == null || Vector3.Distance(p.gameplayCamera.transform.position, at) > 8f * BlockWorld.S + 3f)
        {
            Inventory.ServerSpawnFor(sender, itemKey, 1);
            return;
        }
        MobSpawns.DevSpawnUntil = Time.time + 1f;
        RoundManager.Instance.SpawnEnemyGameObject(at, yaw, -1, type);
        Placed++;
    }

    public static void Register()
    {
        // Every non-Nether wood gets two types, plain and chest.
        foreach (var w in Blocks.Woods.Where(x => !x.Nether))
        foreach (bool chest in new[] { false, true })
        {
            var type = Register<BoatAI>($"{(chest ? "ChestBoat_" : "Boat_")}{w.Key}", $"{w.Name}{(chest ? " Boat with Chest" : " Boat")}", chest ? "A boat with a chest" : "A boat for two",
                0, 2, 0.6f, 20, 0f, m => BoatModel.Build(m, w.Key, chest), true, 1.4f, false);
            // Types that Register does not return are left out of Kinds.
            if (type != null) Kinds[type] = (w, chest);
        }
    }
}

public static class BoatKeys
{
    /// <summary>
    /// E.g. a wood keyed "oak" gives "oak_boat" or "oak_chest_boat".
    /// </summary>
    public static string ItemKey(Blocks.WoodKind w, bool chest) => $"{w.Key}{(chest ? "_chest_boat" : "_boat")}";
}
