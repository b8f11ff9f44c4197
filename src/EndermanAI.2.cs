/*
 * Runs an enderman mob that stays calm toward each player until that player provokes it, then
 * chases and blinks toward them. Each client checks whether its local player is staring at the
 * eyes and reports it with BlockNet.RequestProvoke; ServerProvoke records the client in the angry
 * set, which Wants consults, and switches to chasing. While chasing, the server's AI interval
 * teleports it toward the target now and then. While calm, the server sometimes lifts a nearby
 * holdable block or sets the carried one down, broadcasting both the world change and the carried
 * id, and ShowCarried draws the held block. Static counters from every instance feed Describe.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

public class EndermanAI : MinecraftMobAI
{
    public const string Name = "Enderman";
    public static EnemyType Type;
    public const float StareRange = 24f;
    public const float Scale = 0.75f;
    /// <summary>
    /// Client ids of players who provoked this enderman; no code here ever removes an entry, so
    /// anger lasts for its lifetime.
    /// </summary>
    private readonly HashSet<ulong> angry = new();
    /// <summary>
    /// Both are Time.time deadlines except provokeCooldown, which counts down by frame time in
    /// CheckStare.
    /// </summary>
    private float provokeCooldown, nextBlink = 4f;
    private float shake;
    private Transform head;
    /// <summary>
    /// Shared by all endermen and only ever incremented, so they total the whole session for
    /// Describe.
    /// </summary>
    public static int Provoked, Teleports;

    // Block carrying. The carried block: 0 empty.
    public static readonly HashSet<string> Holdable = new()
        { "grass", "dirt", "sand", "gravel", "tnt", "jack_o_lantern", "netherrack",
          "crimson_nylium", "warped_nylium", "soul_sand", "soul_soil" };
    public ushort Carrying;
    private Transform carried;
    private float nextBlockThought = 5f;
    public static int PickedUp, PutDown;
    public static bool DevBlockHaste;   // faster thoughts, sure actions

    protected override string Sound => "enderman";
    protected override float ChaseSpeed => 6f;
    protected override float RoamSpeed => 1.8f;
    protected override int Damage => 30;
    protected override float SightRange => 32f;
    protected override float TallBlocks => 2.9f;
    /// <summary>
    /// Model units are pixels: K = 0.0625 * 0.75 * BlockWorld.S = 0.046875 * BlockWorld.S, so
    /// HeadHeight at 42 pixels is 1.96875 * BlockWorld.S.
    /// </summary>
    private static float K => 0.0625f * BlockWorld.S * Scale;
    private static float HeadHeight => 42f * K;

    /// <summary>
    /// Only players in the angry set count as wanted targets; all others are left alone.
    /// </summary>
    protected override bool Wants(PlayerControllerB p) => angry.Contains(p.actualClientId);

    public override void Start()
    {
        base.Start();
        var model = transform.Find("Model");
        // Head stays null if the model lacks it, and Update then skips the head shake.
        head = model != null ? model.Find("Head") : null;
    }

    public void ServerProvoke(ulong client)
    {
        // An early return on a known client means the scream plays and Provoked counts once per
        // player.
        if (isEnemyDead || angry.Contains(client)) return;
        var player = ServerLogic.PlayerFor(client);
        if (player == null) return;
        angry.Add(client);
        Provoked++;
        BlockNet.ServerSound(transform.position + Vector3.up * HeadHeight, "enderman.scream", 1f, 1f);
        // A running search is stopped first so it does not fight the new chase target.
        if (currentSearch.inProgress) StopSearch(currentSearch);
        targetPlayer = player;
        agent.speed = ChaseSpeed;
        SwitchToBehaviourState((int)State.Chasing);
        // The first blink comes 2 to 4 seconds after provocation, sooner than the 4 to 8 second
        // gap used afterwards.
        nextBlink = Time.time + Random.Range(2f, 4f);
    }

    // ---------------- Block carrying ----------------
    private void ServerBlockThought()
    {
        // With haste on, any wait more than 1.5 seconds away is cut to 0.5 seconds.
        if (DevBlockHaste && nextBlockThought > Time.time + 1.5f) nextBlockThought = Time.time + 0.5f;
        if (Time.time < nextBlockThought) return;
        // Normal gap is 6 to 14 seconds; haste scales it to 0.6 to 1.4.
        nextBlockThought = Time.time + Random.Range(6f, 14f) * (DevBlockHaste ? 0.1f : 1f);
        var world = BlockWorld.Instance;
        if (world == null) return;

        if (Carrying == 0)
        {
            // Without haste, only about half of due thoughts try a pickup.
            if (!DevBlockHaste && Random.value > 0.5f) return;
            BlockKey found = default;
            // Picks the nearest holdable block whose centre is under 3.5 units from a point one
            // unit above the feet; if none qualifies, nothing happens.
            float best = 3.5f;
            bool any = false;
            foreach (var kv in world.Blocks)
            {
                var def = kv.Value.Data.Def;
                if (def == null || !Holdable.Contains(def.Key) || kv.Key.Frame != 0) continue;
                if ((kv.Value.Data.State & 128) != 0) continue;
                float dist = Vector3.Distance(world.WorldCenter(kv.Key), transform.position + Vector3.up);
                if (dist < best) { best = dist; found = kv.Key; any = true; }
            }
            if (!any) return;
            var def2 = world.Get(found).Data.Def;
            // The block is removed for everyone before Carrying is set, and the carried id is then
            // sent so clients can call ShowCarried.
            BlockNet.ServerBroadcastOp(Op.Remove(found));
            Redstone.MarkDirty(); Gravity.MarkDirty();
            Carrying = def2.Id;
            PickedUp++;
            BlockNet.ServerEndermanCarry(NetworkObjectId, Carrying);
            return;
        }

        // Carrying: put down a short way ahead, on a spot that's empty with ground under it.
        if (!DevBlockHaste && Random.value > 0.35f) return;
        // Forward is flattened; if it was nearly vertical it falls back to world forward so the
        // offsets stay horizontal.
        var f = transform.forward; f.y = 0; f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        var side = transform.right; side.y = 0; side = side.normalized;
        // Four straight offsets at 1.6 and four diagonals; f + side has length about 1.414, and
        // 1.414 * 1.13 is about 1.6, so all eight sit about the same distance away.
        var offsets = new[]
        {
            f * 1.6f, -f * 1.6f, side * 1.6f, -side * 1.6f,
            (f + side) * 1.13f, (f - side) * 1.13f, (-f + side) * 1.13f, (-f - side) * 1.13f
        };
        foreach (var off in offsets)
        {
            // Each offset tries the same level first, then one cell up, then one down.
            foreach (int dy in new[] { 0, 1, -1 })
            {
                var c = Ground.CellOf(transform.position + off + Vector3.up * 0.3f) + new Vector3Int(0, dy, 0);
                var key = Ground.KeyOf(c);
                var below = c + Vector3Int.down;
                // A cell qualifies only if it holds no block, is air, has a block or solid cell
                // under it and is not obstructed.
                if (world.Has(key) || !Ground.IsAirCell(c)) continue;
                if (!world.Has(Ground.KeyOf(below)) && !Ground.IsSolidCell(below)) continue;
                if (ServerLogic.Obstructed(key, 0.9f)) continue;
                world.FrameRoot(0, true);
                BlockNet.ServerBroadcastOp(Op.Set(key, new BlockData(Carrying, 1)));
                Redstone.MarkDirty(); Gravity.MarkDirty();
                // The first qualifying cell wins; if none does, the block stays carried until a
                // later thought.
                Carrying = 0;
                PutDown++;
                BlockNet.ServerEndermanCarry(NetworkObjectId, 0);
                return;
            }
        }
    }

    /// <summary>
    /// Rebuilds the held block from scratch each call; id 0 or an id with no definition just clears
    /// it.
    /// </summary>
    public void ShowCarried(ushort id)
    {
        Carrying = id;
        if (carried != null) { Destroy(carried.gameObject); carried = null; }
        var def = id != 0 ? Blocks.Get(id) : null;
        if (def == null) return;
        var model = transform.Find("Model");
        if (model == null) return;
        var g = new GameObject("Carried");
        g.transform.SetParent(model, false);
        // Placed 30 pixels up and 7 forward in model space, scaled to 10 pixels across.
        g.transform.localPosition = new Vector3(0, 30f, 7f) * K;
        g.transform.localScale = Vector3.one * (10f * K);
        g.layer = 19;
        g.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(def);
        var mr = g.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
        Atlas.NoDecals(mr);
        carried = g.transform;
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Block handling runs only while not chasing, and blinking only while chasing, so the two
        // never overlap in one interval.
        if (!isEnemyDead && IsServer && currentBehaviourStateIndex != (int)State.Chasing)
            ServerBlockThought();
        if (isEnemyDead || !IsServer || currentBehaviourStateIndex != (int)State.Chasing || targetPlayer == null) return;
        if (Time.time >= nextBlink)
        {
            nextBlink = Time.time + Random.Range(4f, 8f);
            // Blinks only when more than 5 units away, landing 2.5 to 5 units from the target.
            if (Vector3.Distance(transform.position, targetPlayer.transform.position) > 5f)
                ServerTeleport(targetPlayer.transform.position, 2.5f, 5f);   // blink toward you
        }
    }

    /// <summary>
    /// Makes up to 12 random tries at a distance between min and max; returns false when none lands
    /// within 2 units of the NavMesh, within 2.5 units of the height of around, and with a complete
    /// path from the agent.
    /// </summary>
    private bool ServerTeleport(Vector3 around, float min, float max)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
        for (int i = 0; i < 12; i++)
        {
            var offset = Random.insideUnitCircle.normalized * Random.Range(min, max);
            var dest = around + new Vector3(offset.x, 0, offset.y);
            if (!NavMesh.SamplePosition(dest, out var hit, 2f, NavMesh.AllAreas)) continue;
            if (Mathf.Abs(hit.position.y - around.y) > 2.5f) continue;   // not up the side of a building
            // It has to be somewhere the agent can actually reach, not just on the mesh.
            var blinkPath = new NavMeshPath();
            if (!agent.CalculatePath(hit.position, blinkPath) || blinkPath.status != NavMeshPathStatus.PathComplete) continue;
            BlockNet.ServerSound(transform.position + Vector3.up, "enderman.portal", 1f, 0.8f);
            agent.Warp(hit.position);
            // serverPosition is updated along with the warp, and the portal sound plays at both
            // the old and new spots.
            serverPosition = hit.position;
            BlockNet.ServerSound(hit.position + Vector3.up, "enderman.portal", 1f, 0.8f);
            Teleports++;
            return true;
        }
        return false;
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // The base hit runs first, so a killing blow returns here before any provocation or
        // teleport.
        if (isEnemyDead || !IsServer) return;
        // Hurting one is an unforgivable provocation: it turns on you and comes.
        if (playerWhoHit != null) ServerProvoke(playerWhoHit.actualClientId);
        // Six times in ten, it flees to a spot 6 to 12 units from where it stood.
        if (Random.value < 0.6f) ServerTeleport(transform.position, 6f, 12f);
    }

    // ---------------- Client ----------------

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Any chase counts as angry for visuals, whichever player is targeted.
        bool angryNow = currentBehaviourStateIndex == (int)State.Chasing;
        // The phase grows by 40 radians per second and resets when calm; the head swings 0.4
        // pixels side to side and rises from 42 to 43 pixels.
        shake = angryNow ? shake + Time.deltaTime * 40f : 0f;
        if (head != null)
            head.localPosition = new Vector3(angryNow ? Mathf.Sin(shake) * 0.4f * K : 0f,
                (angryNow ? 43f : 42f) * K, 0f);

        CheckStare();

        // Set after base.Update each frame while a block is held.
        if (Carrying != 0 && armR != null && armL != null)
        {
            // Arms out holding it.
            armR.localRotation = Quaternion.Euler(-35, 0, 0);
            armL.localRotation = Quaternion.Euler(-35, 0, 0);
        }
    }

    /// <summary>
    /// Runs on every client for the local player only; a counted stare starts a 1.5 second cooldown
    /// before the next.
    /// </summary>
    private void CheckStare()
    {
        provokeCooldown -= Time.deltaTime;
        if (provokeCooldown > 0) return;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (ItemData.Base(Armor.Local[0]) == "carved_pumpkin") return;   // can't see eyes under it
        // A player this enderman is already chasing cannot provoke it again.
        if (player == null || player.isPlayerDead || (currentBehaviourStateIndex == (int)State.Chasing && targetPlayer == player)) return;
        var cam = player.gameplayCamera.transform;
        var eyes = transform.position + Vector3.up * HeadHeight;
        Vector3 to = eyes - cam.position;
        float dist = to.magnitude;
        if (dist > StareRange || dist < 0.5f) return;
        // The allowed cone narrows with distance: cos angle must reach 1 - 0.03 * BlockWorld.S /
        // dist, so at dist = 3 * BlockWorld.S it needs 0.99, about 8 degrees.
        if (Vector3.Dot(cam.forward, to / dist) < 1f - 0.03f * BlockWorld.S / dist) return;
        // Anything on the collider masks or the solid block layer between the camera and the eyes
        // blocks the stare.
        if (Physics.Linecast(cam.position, eyes,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) return;
        provokeCooldown = 1.5f;
        Sounds.Play2D("enderman.stare", 0.7f, 1f);
        BlockNet.RequestProvoke(NetworkObjectId);
    }

    protected override void ServerDrops(Vector3 at)
    {
        // A carried block drops as an item only if an item shares its key; an ender pearl drops
        // half the time.
        if (Carrying != 0 && Blocks.Get(Carrying) is { } held && ModItems.ByKey.TryGetValue(held.Key, out var it))
            ModItems.ServerSpawnStack(it, 1, at);
        if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("ender_pearl", out var pearl))
            ModItems.ServerSpawnStack(pearl, 1, at);
    }

    // ---------------- Registration ----------------

    public static void Register()
    {
        // With rarity zero or below it is not registered and Type stays null.
        if (Plugin.EndermanRarity.Value <= 0) return;
        Type = Register<EndermanAI>(Name, Name, "Don't look it in the eyes",
            Plugin.EndermanRarity.Value, 8, 46f * (0.0625f * BlockWorld.S * Scale), 2, 1.8f, BuildModel, false, 0.8f, false);
    }

    /// <summary>
    /// Cached across all instances; eyesMat stays null and is retried on each build while the eyes
    /// texture is unavailable.
    /// </summary>
    private static Material sharedMat, eyesMat;

    private static void BuildModel(Transform parent)
    {
        float k = K;
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Enderman", "entity/enderman/enderman", new Color(0.06f, 0.06f, 0.08f), false);
        EntityModels.Part(parent, "Head", new Vector3(0, 42, 0), new Vector3(8, 8, 8), 0, 0, k, sharedMat, layer: 19);
        if (eyesMat == null) eyesMat = EyesMaterial();
        if (eyesMat != null)   // glowing eyes: own emissive texture
            EntityModels.Part(parent.Find("Head"), "Eyes", new Vector3(0, 0, 0.02f), new Vector3(8.04f, 8.04f, 8.04f), 0, 0, k, eyesMat, layer: 19);
        EntityModels.Part(parent, "Body", new Vector3(0, 32, 0), new Vector3(8, 12, 4), 32, 16, k, sharedMat, layer: 19);
        // Each arm hangs from a pivot at shoulder height 37, so rotating the pivot swings the
        // whole arm from the shoulder.
        foreach (var (n, x) in new[] { ("ArmR", -5f), ("ArmL", 5f) })
        {
            var pivot = new GameObject(n).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = new Vector3(x, 37, 0) * k;
            EntityModels.Part(pivot, "Arm", new Vector3(0, -14, 0), new Vector3(2, 30, 2), 56, 0, k, sharedMat, layer: 19);
        }
        foreach (var (n, x) in new[] { ("LegL", 2f), ("LegR", -2f) })
        {
            var pivot = new GameObject(n).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = new Vector3(x, 29, 0) * k;
            EntityModels.Part(pivot, "Leg", new Vector3(0, -14.5f, 0), new Vector3(2, 30, 2), 56, 0, k, sharedMat, layer: 19);
        }
    }

    // Emissive layer for the eyes, from its own texture.
    private static Material EyesMaterial()
    {
        // Returns null when the texture cannot be loaded, and the model is then built without
        // eyes.
        if (McAssets.LoadTexture("entity/enderman/enderman_eyes") == null) return null;
        var m = EntityModels.Material("LMC_EndermanEyes", "entity/enderman/enderman_eyes", new Color(0, 0, 0, 0), false);
        UnityEngine.Rendering.HighDefinition.HDMaterial.SetEmissiveIntensity(m,
            (ArmorModels.AmbientEV + 7f), UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
        return m;
    }

    /// <summary>
    /// Counts only living endermen and adds per instance its position, state, target, angry count
    /// and held block key.
    /// </summary>
    public static string Describe()
    {
        var list = RoundManager.Instance != null
            ? RoundManager.Instance.SpawnedEnemies.OfType<EndermanAI>().Where(e => !e.isEnemyDead).ToList()
            : new List<EndermanAI>();
        return $"endermen={list.Count} provoked={Provoked} teleports={Teleports} picked={PickedUp} put={PutDown} " +
            string.Join(" ; ", list.Select(e =>
            $"{e.transform.position.x:F1},{e.transform.position.y:F1},{e.transform.position.z:F1} state={e.currentBehaviourStateIndex} target={(e.targetPlayer != null ? e.targetPlayer.playerUsername : "-")} angry={e.angry.Count} carrying={(e.Carrying != 0 ? Blocks.Get(e.Carrying)?.Key : "-")}"));
    }
}
