using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEditor.Rendering.HighDefinition;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft;

/// <summary>
/// Phantom: circles high over a player outdoors in the evening, screeches, then dives straight at them if
/// nothing is in the way. A Pro Flashlight or Laser Pointer aimed at it mid-dive blinds it; a nearby Cat
/// scares it off.
/// </summary>
[HarmonyPatch]
public class PhantomAI : MinecraftMobAI
{
    public new static EnemyType Type;
    public static int Spawned, Dives, Blinded, Screeches, Bumps, Skipped, CatScared;

    public static float DevChance = -1f;
    public static float DevCircle = -1f;           // seconds flying the circle before screeching
    public const float CircleHeight = 22f, CircleRadius = 11f, CircleSpeed = 7f, DiveSpeed = 15f;
    public const float ScreechAhead = 2.2f;        // visible shriek before the dive (so peek-dodge works)

    private enum Phase { Circle, Screech, Dive, Climb, Blind }
    private Phase phase = Phase.Circle;
    private float phaseUntil;
    private float angle;                            // around the circle
    private PlayerControllerB prey;
    private Vector3 diveAt;
    private Transform wingL, wingR;
    private float catCheck;
    private static float nextRoll;

    protected override string Sound => "phantom";
    protected override bool Swims => true;
    protected override int Damage => 20;
    protected override bool HatesLight => false;   // an aimed light blinds it mid-dive instead (Lit)
    public string State => phase.ToString();
    protected override int Xp => 5;

    public override void Start()
    {
        base.Start();
        var model = transform.Find("Model");
        if (model != null)
        {
            wingL = model.Find("WingL");
            wingR = model.Find("WingR");
        }
        angle = Random.value * 360f;
        // First circle lasts 10–20 s, later ones 8–16 s. DevCircle of 0 or more replaces both.
        phaseUntil = Time.time + (DevCircle >= 0f ? DevCircle : Random.Range(10f, 20f));
    }

    protected override void SwimAI()
    {
        // Only the server runs the phase machine. Update moves the owner's copy.
        if (!IsServer) return;
        // Re-pick the nearest outdoor player once the prey is gone. If nobody is outdoors, prey
        // stays null: Circle and Screech then wait, while a dive still runs on to its stored
        // diveAt.
        if (prey == null || prey.isPlayerDead || prey.isInsideFactory || !prey.isPlayerControlled)
            prey = Outdoors().OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();

        switch (phase)
        {
            case Phase.Circle when prey != null && Time.time > phaseUntil:
                phase = Phase.Screech; phaseUntil = Time.time + ScreechAhead; Screeches++;
                // A called-out sound, so a prepared player can move first.
                BlockNet.ServerSound(transform.position, "phantom.swoop", volume: 1f, pitch: Random.Range(0.9f, 1.1f));
                break;
            case Phase.Screech when Time.time > phaseUntil && prey != null:
                // Aim at chest height. diveAt is fixed here and not tracked during the dive, so a
                // player who steps aside after the screech is missed.
                Vector3 at = prey.transform.position + Vector3.up * 1.2f;
                if (Blocked(transform.position, at - transform.position, 1.2f))
                {
                    phase = Phase.Circle; phaseUntil = Time.time + Random.Range(4f, 8f); Skipped++;
                }
                else if (ScaredOfCats())
                {
                    phase = Phase.Circle; phaseUntil = Time.time + Random.Range(4f, 8f); CatScared++;
                }
                else
                {
                    phase = Phase.Dive; phaseUntil = Time.time + 3f; diveAt = at; Dives++;
                    // Behaviour state 1 is set only for the dive. Every way out of the dive (cat,
                    // light, timeout, arrival, bump) sets it back to 0.
                    SwitchToBehaviourState(1);
                }
                break;
            case Phase.Dive:
                // Cats are scanned about once per second of AI ticks. catCheck starts at 0, so the
                // first dive tick checks at once.
                if ((catCheck -= AIIntervalTime) <= 0f)
                {
                    catCheck = 1f;
                    if (ScaredOfCats())
                    {   // it sees the Cat over your shoulder mid-dive and pulls up - not just before a screech
                        CatScared++;
                        phase = Phase.Climb; phaseUntil = Time.time + 3f; SwitchToBehaviourState(0);
                        // Leaving the switch here skips the light check for this tick.
                        break;
                    }
                }
                // Light wins over reaching the target. Blind lasts 10 s, a plain climb 3 s.
                if (Lit())
                {
                    phase = Phase.Blind; phaseUntil = Time.time + 10f; Blinded++;
                    SwitchToBehaviourState(0);
                    BlockNet.ServerSound(transform.position, "phantom.hurt", volume: 1f, pitch: 1.3f);
                }
                else if (Time.time > phaseUntil || Vector3.Distance(transform.position, diveAt) < 1.2f)
                {
                    phase = Phase.Climb; phaseUntil = Time.time + 3f;
                    SwitchToBehaviourState(0);
                }
                break;
            case Phase.Climb or Phase.Blind when Time.time > phaseUntil:
                phase = Phase.Circle;
                phaseUntil = Time.time + (DevCircle >= 0f ? DevCircle : Random.Range(8f, 16f));
                break;
        }
    }

    private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << BlockWorld.SolidLayer;

    /// <summary>True if a 0.45m sphere swept along <paramref name="move"/> hits terrain - so the flying Phantom
    /// can't phase through hills. Ignores itself/players/items (swept cast starts in overlaps.)</summary>
    private static bool Blocked(Vector3 from, Vector3 move, float spare)
    {
        // The sweep stops short of the target by spare, so the prey at the end of the path doesn't
        // count as blocking. A zero or negative length is never blocked.
        float len = move.magnitude - spare;
        if (len <= 0.001f) return false;
        RaycastHit[] hits = Physics.SphereCastAll(from, 0.45f, move.normalized, len, Mask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            // SphereCastAll reports colliders that already overlap the start with distance 0. Skip
            // them, or a Phantom touching anything could never move.
            if (h.distance <= 0) continue;
            if (h.collider.GetComponentInParent<EnemyAI>() != null) continue;
            if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
            if (h.collider.GetComponentInParent<GrabbableObject>() != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>A light the Phantom shies from: a Pro Flashlight or a Laser Pointer, switched on, aimed at it
    /// from close enough and with nothing in between.</summary>
    private bool Lit()
    {
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory) continue;
            if (p.currentlyHeldObjectServer is not FlashlightItem f || !f.isBeingUsed || f.itemProperties == null) continue;
            string item = f.itemProperties.itemName.ToLower();
            bool laser = item.Contains("laser"), pro = item.Contains("pro");
            // Any held FlashlightItem whose name contains "laser" or "pro" counts. If the name has
            // both, the laser's reach and angle apply.
            if (!(laser || pro)) continue;                                 // plain flashlights don't scare it
            // From your camera: a Pro Flashlight reaches only so far, a Laser Pointer farther.
            Transform cam = p.gameplayCamera.transform;
            Vector3 dir = transform.position - cam.position;
            if (dir.magnitude > (laser ? 60f : 35f)) continue;
            // A Laser Pointer is exact - slightly tighter spot; flashlights a touch more forgiving.
            if (Vector3.Angle(cam.forward, dir) > (laser ? 6f : 14f)) continue;
            // Line of sight - a wall between you and it doesn't count
            if (Physics.Linecast(cam.position, transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault
                | 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore)) continue;
            return true;
        }
        return false;
    }

    /// <summary>Debug: what the Phantom sees of us right now.</summary>
    public string LightDebug(PlayerControllerB p)
    {
        var f = p.currentlyHeldObjectServer as FlashlightItem;
        var cam = p.gameplayCamera.transform;
        var dir = transform.position - cam.position;
        bool wall = Physics.Linecast(cam.position, transform.position,
            out RaycastHit hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault | 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore);
        return $"light={(f == null ? "-" : $"{f.itemProperties.itemName}{(f.isBeingUsed ? " on" : " off")}")} angle={Vector3.Angle(cam.forward, dir):F0} dist={dir.magnitude:F0} blocked={(wall ? $"{hit.collider.name}" : "-")}";
    }

    private static IEnumerable<PlayerControllerB> Outdoors() =>
        StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead
            && !p.isInsideFactory && !BlockWorld.InShip(p.transform.position));

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Flap the wings (WingL/WingR parts under Model; BuildModel names the parts). Slow and narrow in
        // the dive, wide otherwise. Client-side and cheap.
        float flap = Mathf.Sin(Time.time * (phase == Phase.Dive ? 4f : 7f)) * (phase == Phase.Dive ? 8f : 25f);
        if (wingL != null) wingL.localRotation = Quaternion.Euler(0f, 0f, flap);
        if (wingR != null) wingR.localRotation = Quaternion.Euler(0f, 0f, -flap);
        // Wing flapping runs on every instance. Movement runs only on the owner, which then syncs
        // its position out.
        if (!IsOwner) return;

        Vector3 target;
        float speed;
        // With no prey it circles the ship elevator instead.
        Vector3 preyAt = prey != null ? prey.transform.position : StartOfRound.Instance.elevatorTransform.position;
        switch (phase)
        {
            case Phase.Dive:
                target = diveAt; speed = DiveSpeed;
                break;
            case Phase.Climb or Phase.Blind:
                // This only sets a direction: the step below is capped at speed * deltaTime, so
                // the point 10 m up is never reached in one step.
                target = transform.position + Vector3.up * 10f + transform.forward * 4f;
                speed = phase == Phase.Blind ? 9f : 7f;
                // Stop gaining height once it is above circle height over the prey, and keep
                // drifting forward.
                if (transform.position.y > preyAt.y + CircleHeight) target.y = transform.position.y;
                break;
            default:
                // Angular speed is speed / radius in radians per second, turned into degrees. 7 /
                // 11 is about 0.64 rad/s, or 36.5 degrees/s, so one lap takes about 10 s.
                angle += CircleSpeed / CircleRadius * Time.deltaTime * 180f / Mathf.PI;   // rad->deg
                target = preyAt + Quaternion.Euler(0, angle, 0) * Vector3.forward * CircleRadius + Vector3.up * CircleHeight;
                speed = CircleSpeed;
                break;
        }

        var delta = target - transform.position;
        // Skip when already at the target. LookRotation of a near-zero vector would have no
        // direction.
        if (delta.sqrMagnitude > 0.0001f)
        {
            // The step is capped per frame: at 15 m/s and 60 fps, 0.25 m.
            var move = Vector3.ClampMagnitude(delta, speed * Time.deltaTime);
            if (Blocked(transform.position, move, 0f))
            {       // it'd phase through a hill, so pull up and slide off instead
                Bumps++;
                if (phase == Phase.Dive && IsServer)
                {
                    phase = Phase.Climb; phaseUntil = Time.time + 3f;
                    SwitchToBehaviourState(0);
                }
                var up = Vector3.up * speed * Time.deltaTime;
                // If straight up is blocked as well, it holds still this frame.
                move = Blocked(transform.position, up, 0f) ? Vector3.zero : up;
            }
            transform.position += move;
            // Face the intended direction (delta), not the slide it actually took.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta.normalized), 4f * Time.deltaTime);
        }
        SyncPositionToClients();
    }

    protected override void ServerDrops(Vector3 at)
    {
        // 50% drop, only on a player kill and only if the item is registered.
        if (KilledByPlayer && Random.value < 0.5f && ModItems.ByKey.TryGetValue("phantom_membrane", out Item mem))
            ModItems.ServerSpawnStack(mem, 1, at);
    }

    /// <summary>A Cat among us scatters a hostile Phantom. Hisses at it too.</summary>
    private bool ScaredOfCats()
    {
        bool scared = false;
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            if (e is CatAI cat && !cat.isEnemyDead && Vector3.Distance(cat.transform.position, transform.position) < 16f * BlockWorld.S)
            { cat.ServerHiss(); scared = true; }
        return scared;
    }

    // -- Server spawner -------------------------------------------------------

    public static void ServerTick()
    {
        if (Type == null || !BlockNet.IsServer || Time.time < nextRoll) return;
        // The 20 s timer is set before the checks below, so a failed check also waits for the next
        // roll.
        nextRoll = Time.time + 20f;
        var round = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        if (round == null || tod == null || round.inShipPhase || !round.shipHasLanded) return;
        if (TerrainCarver.AtCompany || MobSpawns.DevNoNatural) return;
        // Only from 18:00 on. Low base rate, spiked during an eclipse or a storm.
        if (tod.normalizedTimeOfDay * 60f * tod.numberOfHours + 360f < 1080f) return;
        var outside = Outdoors().ToList();
        if (outside.Count == 0) return;
        bool stormy = tod.currentLevelWeather == LevelWeatherType.Eclipsed || tod.currentLevelWeather == LevelWeatherType.Stormy;
        // At most 3 alive at once (6 during an eclipse or a storm).
        if (RoundManager.Instance.SpawnedEnemies.Count(e => e is PhantomAI && !e.isEnemyDead) >= (stormy ? 6 : 3)) return;
        // Chance per 20 s roll. A storm multiplies it by 4, so 0.1 becomes 0.4. DevChance of 0 or
        // more replaces it and ignores the weather.
        float chance = DevChance >= 0f ? DevChance : Plugin.PhantomChance.Value * (stormy ? 4f : 1f);
        if (Random.value >= chance) return;
        var p = outside[Random.Range(0, outside.Count)];
        ServerSpawnOver(p);
        Plugin.Log.LogInfo($"[phantom] one over {p.playerUsername} at {Clock()}{(stormy ? " (eclipsed/stormy)" : "")}");
    }

    /// <summary>Game clock as HH:MM.</summary>
    public static string Clock()
    {
        var tod = TimeOfDay.Instance;
        if (tod == null) return "-";
        // Same conversion as the spawn gate. 1095 minutes prints "18:15".
        int min = (int)(tod.normalizedTimeOfDay * 60f * tod.numberOfHours) + 360;
        return $"{min / 60:00}:{min % 60:00}";
    }

    public static void ServerSpawnOver(PlayerControllerB p)
    {
        // Spawn already on its circle: 22 m up and 11 m out from the player, at a random bearing.
        Vector3 pos = p.transform.position + Vector3.up * CircleHeight + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * CircleRadius;
        MobSpawns.DevSpawnUntil = Time.time + 1f;
        RoundManager.Instance.SpawnEnemyGameObject(pos, Random.Range(0f, 360f), -1, Type);
        Spawned++;
    }

    public static void Register()
    {
        if (!Plugin.Phantoms.Value) return;
        Type = Register<PhantomAI>("Phantom", "Phantom", "Circles over you at night, then dives. Hates bright light",
            rarity: 0, hp: 4, height: 0.8f, maxCount: 6, speed: 7f,
            build: BuildModel, outside: false, size: 1.5f);
    }

    // -- Model: built on the entity/phantom skin layout. All parts share one material; each
    // part takes its own spot in the texture.
    private static Material sharedMat;

    private static Material eyesMat;

    private static void BuildModel(Transform parent)
    {
        // One model unit is 1/16 of a block, so part sizes read as texels.
        float u = 0.0625f * BlockWorld.S;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_Phantom", "entity/phantom",
                new Color(0.30f, 0.35f, 0.50f));
        EntityModels.Part(parent, "Body",   new Vector3(0, 0, 0),    new Vector3(5, 3, 9),   0,  8, u, sharedMat, 0x13);
        EntityModels.Part(parent, "Head",   new Vector3(0, 0.5f, 6.5f), new Vector3(7, 3, 5), 0, 0, u, sharedMat, 0x13);

        // Emissive eyes: a second texture laid over the head, only when that texture is there.
        if (eyesMat == null && McAssets.LoadTexture("entity/phantom_eyes") != null)
        {
            eyesMat = EntityModels.Material("LMC_PhantomEyes", "entity/phantom_eyes", new Color(0, 0, 0, 0));
            HDMaterial.SetEmissiveIntensity(eyesMat, ArmorModels.AmbientEV + 7f,
                EmissiveIntensityUnit.EV100);
        }
        if (eyesMat != null)
            EntityModels.Part(parent, "Eyes", new Vector3(0, 0.5f, 6.52f), new Vector3(7.04f, 3.04f, 5.04f), 0, 0, u, eyesMat, 0x13);
        var tail = EntityModels.Part(parent, "Tail", new Vector3(0, 0, -7.5f), new Vector3(3, 2, 6), 3, 20, u, sharedMat, 0x13);
        EntityModels.Part(tail.transform, "TailTip", new Vector3(0, 0, -6f), new Vector3(1, 1, 6), 4, 29, u, sharedMat, 0x13);
        // These names must match the WingL/WingR lookups in Start, or the wings won't flap.
        foreach (var (name, side) in new[] { ("WingL", 1f), ("WingR", -1f) })
        {
            var g = new GameObject(name).transform;
            g.SetParent(parent, false);
            // Each wing hangs from a pivot 2.5 units out to its side. Update's flap rotates that
            // pivot about z.
            g.localPosition = new Vector3(2.5f * side, 1f, 0) * u;
            EntityModels.Part(g, "Base", new Vector3(3f * side, 0, 0), new Vector3(6, 2, 9), 23, 12, u, sharedMat, 0x13);
            EntityModels.Part(g, "Tip", new Vector3(12.5f * side, 0, 0), new Vector3(13, 1, 9), 16, 24, u, sharedMat, 0x13);
        }
    }
}
