using HarmonyLib;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

/// <summary>
/// The squid: a passive mob of lakes, rivers and seas. It drifts between random points in
/// the body of water it spawned in and drops ink sacs when killed.
/// </summary>
[HarmonyPatch]
public class SquidAI : MinecraftMobAI
{
    public static EnemyType Type;
    public static int Spawned;

    protected override string Sound => "squid";
    protected override bool Passive => true;
    protected override bool Swims => true;

    private Bounds water;
    private readonly Transform[] tentacles = new Transform[8];
    private Vector3 goal;
    private float pulse;
    private float nextGoal;
    private static Material sharedMat;

    public override void Start()
    {
        base.Start();
        // the volume this squid was spawned in (falls back to a small box around it)
        foreach (var q in Object.FindObjectsOfType<QuicksandTrigger>())
        {
            var c = q.GetComponent<Collider>();
            if (!q.isWater || c == null) continue;
            if (c.bounds.Contains(transform.position)) { water = c.bounds; break; }
        }
        // Bounds stay zero-sized when no volume contains the squid.
        if (water.size == Vector3.zero)
            water = new Bounds(transform.position, Vector3.one * 4f);
        var model = transform.Find("Model");
        // Looks up the names BuildModel gives. Missing parts stay null and are skipped when
        // animating.
        for (int i = 0; i < 8 && model != null; i++) tentacles[i] = model.Find("Tentacle" + i);
    }

    /// <summary>Pick a new point to drift towards in the water. Owner only.</summary>
    protected override void SwimAI()
    {
        // A new goal is picked only when the timer runs out or the squid is within 0.5 of the
        // current goal.
        if (Time.time < nextGoal && Vector3.Distance(transform.position, goal) > 0.5f) return;
        nextGoal = Time.time + Random.Range(3f, 8f);
        // stay comfortably inside the volume (above its floor, below its surface)
        Vector3 lo = water.min + Vector3.one * 0.6f, hi = water.max - new Vector3(0.6f, 0.9f, 0.6f);
        goal = new Vector3(
            Random.Range(lo.x, Mathf.Max(lo.x, hi.x)),
            Random.Range(lo.y, Mathf.Max(lo.y, hi.y)),
            Random.Range(lo.z, Mathf.Max(lo.z, hi.z)));
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Pulse cycles per second: 1.1 normally, 2.2 when panicking.
        pulse += Time.deltaTime * (Panicking ? 2.2f : 1.1f);
        float s = Mathf.Sin(pulse * Mathf.PI * 2f);   // contract to swim, relax over the glide
        // Tentacle tilt swings between −37° and +7°. Each tilts about its own axis, 45° apart
        // around the ring.
        for (int i = 0; i < 8; i++)
            if (tentacles[i] != null)
                tentacles[i].localRotation = Quaternion.AngleAxis(-15f - s * 22f,
                    Quaternion.Euler(0f, i * 45f, 0f) * Vector3.right);
        // Every client animates, but only the owner moves the squid.
        if (!IsOwner) return;
        Vector3 to = goal - transform.position;
        if (to.sqrMagnitude > 0.01f)
        {
            // thrust only on the contraction (s < 0), glide over the relax
            float speed = (Panicking ? 2.2f : 0.7f) * Mathf.Max(0f, -s);
            Vector3 step = Vector3.ClampMagnitude(to, speed * Time.deltaTime);
            Vector3 at = transform.position + step;
            // A step that would leave the volume is dropped, and the squid waits for its next
            // goal.
            if (water.Contains(at)) transform.position = at;
            // Turn only about the vertical axis, at up to 60° per second.
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(flat), 60f * Time.deltaTime);
        }
        SyncPositionToClients();
    }

    protected override void ServerDrops(Vector3 at)
    {
        // The int Range upper bound is exclusive, giving 1–3 ink sacs. Nothing drops if ink_sac is
        // not registered.
        if (ModItems.ByKey.TryGetValue("ink_sac", out var item))
            ModItems.ServerSpawnStack(item, Random.Range(1, 4), at);
    }

    public static void Register()
    {
        // When disabled, Type stays null and Landed spawns nothing.
        if (!Plugin.Squid.Value) return;
        Type = Register<SquidAI>(
            id: "Squid", name: "Squid", description: "Lives in the water. Drops ink sacs",
            rarity: 0, hp: 2, height: 1.2f, maxCount: 12, speed: 0.7f,
            build: BuildModel, outside: true);
    }

    // ----- spawning: squids in every natural water body ------------

    private static float landed = -100f;

    [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    private static void Landed(RoundManager __instance)
    {
        if (Type == null || !BlockNet.IsServer || TerrainCarver.AtCompany || !Landing.Once(ref landed)) return;
        __instance.StartCoroutine(SpawnLater());
    }

    // The squids are spawned a few seconds after landing
    private static IEnumerator SpawnLater()
    {
        yield return new WaitForSeconds(8f);
        int n = ServerPopulate();
        if (n > 0) Plugin.Log.LogInfo($"[squid] {n} in the moon's water");
    }

    /// <summary>A few squids for every water volume large enough to swim in.</summary>
    public static int ServerPopulate(int perVolume = -1)
    {
        int made = 0;
        foreach (var q in Object.FindObjectsOfType<QuicksandTrigger>())
        {
            var c = q.GetComponent<Collider>();
            if (!q.isWater || c == null) continue;
            var b = c.bounds;
            if (b.size.x < 4f || b.size.z < 4f || b.size.y < 1.8f) continue;   // not swimmable, or a puddle
            // One squid per 300 square units of surface, clamped to 1–4. For example, 20×30 = 600
            // gives 2, and 40×40 gives 4.
            int count = perVolume >= 0 ? perVolume : Mathf.Clamp(Mathf.RoundToInt(b.size.x * b.size.z / 300f), 1, 4);
            for (int i = 0; i < count; i++)
            {
                // Inset 1 on the sides, 0.6 above the floor and 1 below the top. The size
                // thresholds keep every range non-empty (4 − 2 = 2, 1.8 − 1.6 = 0.2).
                var at = new Vector3(Random.Range(b.min.x + 1f, b.max.x - 1f),
                    Random.Range(b.min.y + 0.6f, b.max.y - 1f), Random.Range(b.min.z + 1f, b.max.z - 1f));
                if (!c.bounds.Contains(at)) continue;
                MobSpawns.DevSpawnUntil = Time.time + 1f;
                RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, Type);
                made++;
                Spawned++;
            }
        }
        return made;
    }

    /// <summary>The squid model: a dark blue body with eight tentacles in a ring under it.</summary>
    private static void BuildModel(Transform parent)
    {
        const float PX = 0.0625f * BlockWorld.S * 0.7f;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_Squid", "entity/squid/squid", new Color(0.2f, 0.3f, 0.5f), false);
        EntityModels.Part(parent, "Body", new Vector3(0, 17, 0), new Vector3(12, 16, 12), 0, 0, PX, sharedMat, 19, 1f);
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            var pivot = new GameObject("Tentacle" + i).transform;
            pivot.SetParent(parent, false);
            // Pivots sit on a ring of radius 5 px at a height of 9 px, 45° apart. The names must
            // match Start's lookup.
            pivot.localPosition = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 5f * PX + new Vector3(0, 9f * PX, 0);
            EntityModels.Part(pivot, "Arm", new Vector3(0, -9, 0), new Vector3(2, 18, 2), 48, 0,
                PX, sharedMat, 19);
        }
    }
}
