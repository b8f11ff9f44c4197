/*
 * Runs an Enderman enemy that stays calm until a player looks into its eyes or hits it, then
 * chases only the players it is angry at. On the server, ServerMoods, ServerBlockThought and
 * ServerTeleport run from each AI interval. They share the angry set, the anger deadline and the
 * Carrying id, and they broadcast sounds, block changes and carry state through BlockNet. On every
 * instance, Update wobbles the head while chasing and raises the arms while holding a block.
 * CheckStare tests whether the local camera is aimed at the eyes and sends a provoke request.
 * ShowCarried builds the visual of the held block, and Register with BuildModel sets up the enemy
 * type and its model.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

/// <summary>
/// Behaviour state 1 is the chase; leaving anger drops it back to state 0.
/// </summary>
public class EndermanAI : MinecraftMobAI
{
    public const string Name = "Enderman";
    public static EnemyType Type;
    /// <summary>
    /// Caps the distance for a stare check and is also the outer radius of idle teleports.
    /// </summary>
    public const float StareRange = 24f;
    public const float Scale = 0.75f;
    /// <summary>
    /// Counts down by frame time; a stare sets it to 1.5 s, so a held gaze asks for a provoke at
    /// most once every 1.5 s from this client.
    /// </summary>
    float provokeCooldown;
    /// <summary>
    /// Phase of the head wobble; it grows by 40 per second while chasing and resets to 0 otherwise.
    /// </summary>
    float shake;
    Transform head;
    public static int Provoked, Teleports;
    /// <summary>
    /// Client ids it chases; the set empties all at once when angryUntil passes.
    /// </summary>
    readonly HashSet<ulong> angry = new();
    /// <summary>
    /// angryUntil is the time when all anger lapses; idleTp and miteCheck count down by
    /// AIIntervalTime and restart at 1 s.
    /// </summary>
    float angryUntil, nextBlink = 4f, idleTp, miteCheck;
    public static int Dodged, IdleTeleports, AngerGone;
    protected override bool WaterHurts => true;
    protected override void OnWaterHurt() => ServerTeleport(transform.position, 8f, 16f);
    protected override string Sound => "enderman";
    protected override float ChaseSpeed => 6f;
    protected override float RoamSpeed => 1.8f;
    protected override int Damage => 30;
    protected override float SightRange => 32f;
    protected override float TallBlocks => 2.9f;
    /// <summary>
    /// Model size of one texture pixel: a sixteenth of a block, scaled by 0.75; if BlockWorld.S
    /// were 1, K would be 0.046875.
    /// </summary>
    static float K => 0.0625f * BlockWorld.S * Scale;
    /// <summary>
    /// 42 pixels up, the same height BuildModel gives the head.
    /// </summary>
    static float HeadHeight => (14f + 28f) * K;
    // Only the players it is angry at.
    protected override bool Wants(PlayerControllerB p) => angry.Contains(p.actualClientId);

    /// <summary>
    /// Caches Model/Head for the wobble; if either is missing, head stays null and Update skips it.
    /// </summary>
    public override void Start()
    {
        base.Start();
        var m = transform.Find("Model");
        head = m != null ? m.Find("Head") : null;
    }
    /// <summary>
    /// Blinks 8 to 16 units away from where it stands and counts only a successful jump.
    /// </summary>
    public void ServerDodge()
    {
        if (!isEnemyDead && ServerTeleport(transform.position, 8f, 16f)) Dodged++;
    }

    /// <summary>
    /// Runs on the server before the base AI logic, so an expired anger and the switch back to
    /// state 0 are in place before base behaviour runs.
    /// </summary>
    void ServerMoods()
    {
        if (angry.Count > 0 && Time.time > angryUntil) { angry.Clear(); AngerGone++; targetPlayer = null; movingTowardsTargetPlayer = false; if (currentBehaviourStateIndex == 1) SwitchToBehaviourState(0); }
        // Not angry, outside and before seven in the evening: now and then teleport somewhere nearby.
        if (angry.Count == 0 && isOutside && (idleTp -= AIIntervalTime) <= 0f)
        {
            idleTp = 1f;
            var tod = TimeOfDay.Instance;
            // Elapsed day fraction times 60 and numberOfHours gives minutes, and 360 shifts that
            // to a clock starting at 6:00; with 18 hours and half the day gone, 540 + 360 = 900,
            // which is under 1140 (19:00). When it passes, there is a 25% chance each second.
            if (tod != null && tod.normalizedTimeOfDay * 60f * tod.numberOfHours + 360f < 1140f
                && UnityEngine.Random.value < 0.25f && ServerTeleport(transform.position, 8f, StareRange)) IdleTeleports++;
        }
        // Turn on a nearby Endermite.
        if ((miteCheck -= AIIntervalTime) <= 0f)
        {
            // Checked once a second; only the first live Endermite found within 16 blocks is
            // targeted per check.
            miteCheck = 1f;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e is EndermiteAI m && !m.isEnemyDead && Vector3.Distance(m.transform.position, transform.position) < 16f * BlockWorld.S)
                { ServerAngerAt(m); break; }
            }
        }
    }
    /// <summary>
    /// Sets the deadline before any early return, so a player already in the set keeps the anger
    /// going 20 to 40 s longer. An unknown client id changes nothing else. A new player triggers a
    /// scream at head height, ends any running search and becomes the target, and the first blink
    /// comes 2 to 4 s later.
    /// </summary>
    public void ServerProvoke(ulong client)
    {
        angryUntil = Time.time + Random.Range(20f, 40f);
        if (isEnemyDead || angry.Contains(client)) return;
        PlayerControllerB p = ServerLogic.PlayerFor(client);
        if (p == null) return;
        angry.Add(client);
        Provoked++;
        BlockNet.ServerSound(transform.position + Vector3.up * HeadHeight, "enderman.scream");
        if (currentSearch.inProgress) base.StopSearch(currentSearch);
        targetPlayer = p;
        agent.speed = ChaseSpeed;
        SwitchToBehaviourState(1);
        nextBlink = Time.time + Random.Range(2f, 4f);
    }

    // Blocks it picks up and sets down again. Server-only, when not chasing.
    public static readonly HashSet<string> Holdable = new() { "grass", "grass_block", "podzol", "mycelium",
        "dirt", "coarse_dirt", "rooted_dirt", "mud", "muddy_mangrove_roots", "moss_block", "pale_moss_block",
        "sand", "red_sand", "gravel", "brown_mushroom", "red_mushroom", "tnt", "cactus", "cactus_flower",
        "clay", "pumpkin", "carved_pumpkin", "melon", "crimson_fungus", "crimson_nylium", "crimson_roots",
        "warped_fungus", "warped_nylium", "warped_roots", "dandelion", "open_eyeblossom", "poppy",
        "blue_orchid", "allium", "azure_bluet", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip",
        "oxeye_daisy", "cornflower", "lily_of_the_valley", "wither_rose", "torchflower", "closed_eyeblossom",
        "golden_dandelion" };
    /// <summary>
    /// Id of the held block; 0 means empty hands. The server sets it here, and every instance sets
    /// it through ShowCarried.
    /// </summary>
    public ushort Carrying;
    /// <summary>
    /// The visual object built by ShowCarried, destroyed and rebuilt on each change.
    /// </summary>
    Transform carried;
    public static int PickedUp, PutDown, PutOnFloor;
    // Shortens the wait between block actions.
    public static bool DevBlockHaste;
    /// <summary>
    /// Compared against Time.time, so no block action happens before 5 s of game time.
    /// </summary>
    float nextBlockThought = 5f;
    /// <summary>
    /// Runs at most once per 6 to 14 s (a tenth of that with haste). With empty hands it takes the
    /// nearest holdable block within 3.5 units of a point one unit above its feet. While holding,
    /// it places the block in the first free spot around it, or failing that on the floor. Each
    /// change is broadcast as an op, followed by the new carry id.
    /// </summary>
    void ServerBlockThought()
    {
        if (DevBlockHaste && nextBlockThought > Time.time + 1.5f) nextBlockThought = Time.time + 0.5f; // lower an existing wait
        if (Time.time < nextBlockThought) return;
        nextBlockThought = Time.time + Random.Range(6f, 14f) * (DevBlockHaste ? 0.1f : 1f);
        BlockWorld w = BlockWorld.Instance;
        if (w == null) return;
        if (Carrying == 0)
        {
            // Without haste, only half the thoughts try a pickup.
            if (!DevBlockHaste && Random.value > 0.5f) return;
            BlockKey best = default; float bd = 3.5f; bool found = false;
            foreach (var e in w.Blocks)
            {
                BlockDef d = e.Value.Data.Def;
                // Only blocks in frame 0 whose state has bit 0x80 clear qualify.
                if (d == null || !Holdable.Contains(d.Key) || e.Key.Frame != 0 || (e.Value.Data.State & 0x80) != 0) continue;
                float dist = Vector3.Distance(w.WorldCenter(e.Key), transform.position + Vector3.up);
                if (dist < bd) { bd = dist; best = e.Key; found = true; }
            }
            if (!found) return;
            BlockDef def = w.Get(best).Data.Def;
            BlockNet.ServerBroadcastOp(Op.Remove(best));
            Redstone.MarkDirty(); Gravity.MarkDirty();
            Carrying = def.Id; PickedUp++;
            BlockNet.ServerEndermanCarry(NetworkObjectId, Carrying);
        }
        else
        {
            // Without haste, 35% of thoughts try to put the block down.
            if (!DevBlockHaste && Random.value > 0.35f) return;
            // Forward is flattened; when it points nearly straight up or down, world forward is
            // used instead.
            Vector3 f = transform.forward; f.y = 0; f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            Vector3 rt = transform.right; rt.y = 0; rt = rt.normalized;
            // Four points 1.6 out along the axes and four diagonals; 1.13 × √2 ≈ 1.6, so all eight
            // lie about 1.6 units away.
            Vector3[] c = { f*1.6f, -f*1.6f, rt*1.6f, -rt*1.6f, (f+rt)*1.13f, (f-rt)*1.13f, (-f+rt)*1.13f, (-f-rt)*1.13f };
            // Around him, at his level or one block up or down, on something solid.
            foreach (Vector3 p in c)
                foreach (int dy in new[] {0, 1, -1})
                {
                    // Height offsets are tried in the order level, one up, one down, for each
                    // point in turn.
                    Vector3Int cell = Ground.CellOf(transform.position + p + Vector3.up * 0.3f) + new Vector3Int(0, dy, 0);
                    BlockKey k = Ground.KeyOf(cell);
                    Vector3Int below = cell + Vector3Int.down;
                    // The cell must hold no world block and be air, the cell below must be a block
                    // or solid, and the space must not be obstructed.
                    if (w.Has(k) || !Ground.IsAirCell(cell)) continue;
                    if (!w.Has(Ground.KeyOf(below)) && !Ground.IsSolidCell(below)) continue;
                    if (ServerLogic.Obstructed(k, .9f)) continue;
                    w.FrameRoot(0); BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(Carrying, 1)));
                    Redstone.MarkDirty(); Gravity.MarkDirty();
                    Carrying = 0; PutDown++;
                    BlockNet.ServerEndermanCarry(NetworkObjectId, 0);
                    return;
                }
            // Nothing around him: set it on the floor.
            foreach (Vector3 p in c)
            {
                // Casts down 2.6 from 1.2 above each point, finding a surface between 1.2 above
                // and 1.4 below its feet.
                if (!Physics.Raycast(transform.position + p + Vector3.up * 1.2f, Vector3.down, out RaycastHit fh, 2.6f,
                    33556737, QueryTriggerInteraction.Ignore)) continue;
                // normal.y below 0.8 rejects surfaces steeper than about 37°, and enemies and
                // players are never used as floor.
                if (fh.normal.y < .8f || fh.collider.GetComponentInParent<EnemyAI>() || fh.collider.GetComponentInParent<PlayerControllerB>()) continue;
                w.FrameRoot(0);
                Vector3 fl = w.ToFrameLocal(0, fh.point) / BlockWorld.S; // back to block-grid units
                int iy = Mathf.FloorToInt(fl.y);
                // Whole grid cell from x, y and z, with the fractional height in thousandths as
                // the key's second field; fl.y = 3.25 gives row 3 and 250.
                BlockKey k = new(0, (short)Mathf.Clamp(Mathf.RoundToInt((fl.y - iy) * 1000f), 0, 999),
                    new Vector3Int(Mathf.FloorToInt(fl.x), iy, Mathf.FloorToInt(fl.z)));
                if (w.Has(k) || ServerLogic.Obstructed(k, .9f)) continue;
                BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(Carrying, 1)));
                Redstone.MarkDirty(); Gravity.MarkDirty();
                Carrying = 0; PutDown++; PutOnFloor++;
                BlockNet.ServerEndermanCarry(NetworkObjectId, 0);
                return;
            }
        }
    }
    /// <summary>
    /// Records the id and replaces any previous visual; an id of 0 or an unknown id just clears it.
    /// The block is a 10-pixel cube placed 30 pixels up and 7 pixels forward in the model.
    /// </summary>
    public void ShowCarried(ushort id)
    {
        Carrying = id;
        if (carried != null) { Destroy(carried.gameObject); carried = null; }
        BlockDef d = id != 0 ? Blocks.Get(id) : null;
        if (d == null) return;
        Transform m = transform.Find("Model");
        if (m == null) return;
        var g = new GameObject("Carried");
        g.transform.SetParent(m, false);
        g.transform.localPosition = new Vector3(0, 30f, 7f) * K; // square, out in front
        g.transform.localScale = Vector3.one * ((0f + 16 - 6f) * K);
        g.layer = BlockWorld.Layer;
        g.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(d);
        var mr = g.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
        Atlas.NoDecals(mr);
        carried = g.transform;
    }

    /// <summary>
    /// Block thoughts run only outside the chase; blinking runs only while chasing a target.
    /// </summary>
    public override void DoAIInterval()
    {
        if (IsServer && !isEnemyDead) ServerMoods();
        base.DoAIInterval();
        if (!isEnemyDead && IsServer && currentBehaviourStateIndex != 1) ServerBlockThought();
        if (isEnemyDead || !IsServer || currentBehaviourStateIndex != 1 || targetPlayer == null) return;
        // Blinking is how they close the distance.
        if (Time.time >= nextBlink)
        {
            // The next blink is scheduled even when the target is within 5 units or the teleport
            // fails.
            nextBlink = Time.time + Random.Range(4f, 8f);
            if (Vector3.Distance(transform.position, targetPlayer.transform.position) > 5f)
                ServerTeleport(targetPlayer.transform.position, 2.5f, 5f);
        }
    }

    // Server only.
    bool ServerTeleport(Vector3 around, float min, float max)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
        for (int i = 0; i < 12; i++)
        {
            Vector2 o = Random.insideUnitCircle.normalized * Random.Range(min, max);
            if (!NavMesh.SamplePosition(around + new Vector3(o.x, 0, o.y), out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
            if (Mathf.Abs(hit.position.y - around.y) > 2.5f) continue;
            var p = new NavMeshPath();
            if (!agent.CalculatePath(hit.position, p) || p.status != NavMeshPathStatus.PathComplete) continue;
            BlockNet.ServerSound(transform.position + Vector3.up, "enderman.portal", 1f, 0.8f);
            agent.Warp(hit.position);
            serverPosition = hit.position;
            BlockNet.ServerSound(hit.position + Vector3.up, "enderman.portal", 1f, 0.8f);
            Teleports++;
            return true;
        }
        return false;
    }

    // Hit: get angry at the hitter and blink away six times out of ten.
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // The base hit runs first, so a killing blow skips the provoke and the blink.
        if (isEnemyDead || !IsServer) return;
        if (playerWhoHit != null) ServerProvoke(playerWhoHit.actualClientId);
        if (Random.value < 0.6f)
            ServerTeleport(transform.position, 6f, 12f);
    }

    /// <summary>
    /// Runs on every instance. While chasing, the head sits one pixel higher and sways sideways by
    /// 0.4 pixel.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        bool isChasing = currentBehaviourStateIndex == 1;
        shake = isChasing ? shake + Time.deltaTime * 40f : 0f;
        if (head != null) head.localPosition = new Vector3(isChasing ? Mathf.Sin(shake) * 0.4f * K : 0f, (isChasing ? 43f : 42f) * K, 0f);
        CheckStare();
        // Arms held at -35° while carrying; this runs after the base update.
        if (Carrying != 0 && armR != null && armL != null) { armR.localRotation = Quaternion.Euler(-35, 0, 0); armL.localRotation = Quaternion.Euler(-35, 0, 0); }
    }

    /// <summary>
    /// Only the local player's camera is tested, and nothing is sent while that player is already
    /// the chase target.
    /// </summary>
    void CheckStare()
    {
        provokeCooldown -= Time.deltaTime;
        if (provokeCooldown > 0f) return;
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Wearing a carved pumpkin in armour slot 0 stops the check before anything else.
        if (ItemData.Is(Armor.Local[0], "carved_pumpkin")) return;
        if (me == null || me.isPlayerDead || (currentBehaviourStateIndex == 1 && targetPlayer == me)) return;
        Transform cam = me.gameplayCamera.transform;
        Vector3 eye = transform.position + Vector3.up * HeadHeight;
        Vector3 to = eye - cam.position;
        float dist = to.magnitude;
        if (dist > StareRange || dist < .5f) return;
        // The view must point within a cone that narrows with distance: if S were 1, at 10 units
        // the dot must exceed 0.997, about 4.4°.
        if (Vector3.Dot(cam.forward, to / dist) < 1f - 0.03f * BlockWorld.S / dist) return;
        if (Physics.Linecast(cam.position, eye, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) return; // bars, blocks between

        provokeCooldown = 1.5f;
        Sounds.Play2D("enderman.stare", 0.7f, 1f);
        BlockNet.RequestProvoke(NetworkObjectId);
    }

    /// <summary>
    /// Drops the held block as an item when one maps to its key, and an ender pearl half the time.
    /// </summary>
    protected override void ServerDrops(Vector3 at)
    {
        BlockDef d = Carrying != 0 ? Blocks.Get(Carrying) : null;
        if (d != null && ModItems.ByKey.TryGetValue(d.Key, out Item held)) ModItems.ServerSpawnStack(held, 1, at);
        if (Random.value < .5f && ModItems.ByKey.TryGetValue("ender_pearl", out Item p))
            ModItems.ServerSpawnStack(p, 1, at);
    }

    /// <summary>
    /// A rarity of 0 or less leaves Type unset, so no Enderman type is registered.
    /// </summary>
    public static void Register()
    {
        if (Plugin.EndermanRarity.Value <= 0) return;
        EndermanAI.Type = Register<EndermanAI>(Name, Name, "Don't look it in the eyes", Plugin.EndermanRarity.Value,
            8, 46f * K, 2, 1.8f, BuildModel, false, 0.8f, false);
    }

    /// <summary>
    /// One-line debug summary of the counters, followed by each live Enderman's position, state,
    /// target name, anger count and held block.
    /// </summary>
    public static string Describe()
    {
        var es = RoundManager.Instance != null
            ? RoundManager.Instance.SpawnedEnemies.OfType<EndermanAI>().Where(e => !e.isEnemyDead).ToList()
            : new List<EndermanAI>();
        return $"endermen={es.Count} provoked={Provoked} teleports={Teleports} picked={PickedUp} put={PutDown} onFloor={PutOnFloor} " +
               string.Join(" ; ", es.Select(e => $"{e.transform.position.x:F1},{e.transform.position.y:F1},{e.transform.position.z:F1} state={e.currentBehaviourStateIndex} target={(e.targetPlayer != null ? e.targetPlayer.playerUsername : "-")} angry={e.angry.Count} carrying={(e.Carrying != 0 ? Blocks.Get(e.Carrying)?.Key : "-")}"));
    }

    /// <summary>
    /// Shared by all models; a null eyes material is retried on the next build.
    /// </summary>
    static Material sharedMat, eyesMat;
    /// <summary>
    /// Parts are placed in pixel units scaled by K. The head centre sits at 42 pixels. Each arm has
    /// a pivot at 37 pixels with a 30-pixel part hanging below it, and each leg a pivot at 29
    /// pixels.
    /// </summary>
    static void BuildModel(Transform parent)
    {
        float K = 0.0625f * BlockWorld.S * Scale;
        sharedMat = sharedMat ? sharedMat : EntityModels.Material("LMC_Enderman", "entity/enderman/enderman", new Color(0.06f, 0.06f, 0.08f));
        EntityModels.Part(parent, "Head", new Vector3(0, 28 + 14, 0), new Vector3(8, 8, 8), 0, 0, K, sharedMat, BlockWorld.Layer);
        eyesMat = eyesMat ? eyesMat : EyesMaterial(); // emissive: showing through the dark is the point
        // Eyes emissive - dark skin out of torchlight is a void with nothing to look at.
        if (eyesMat != null)
            EntityModels.Part(parent.Find("Head"), "Eyes", new Vector3(0, 0, 0.02f), new Vector3(8.04f, 8.04f, 8.04f), 0, 0, K, eyesMat, BlockWorld.Layer);
        EntityModels.Part(parent, "Body", new Vector3(0, 16 + 16, 0), new Vector3(8, 12, 4), 32, 16, K, sharedMat, BlockWorld.Layer);
        foreach (var (n, x) in new[] { ("ArmR", -5f), ("ArmL", 5f) })
        {
            var t = new GameObject(n).transform; t.SetParent(parent, false); t.localPosition = new Vector3(x, 21f + 16f, 0) * K;
            EntityModels.Part(t, "Arm", new Vector3(0, -7f - 7f, 0), new Vector3(2, 30, 2), 56, 0, K, sharedMat, BlockWorld.Layer);
        }
        foreach (var (n, x) in new[] { ("LegL", 2f), ("LegR", -2f) })
        {
            var t = new GameObject(n).transform; t.SetParent(parent, false); t.localPosition = new Vector3(x, 0 + 12 + 17, 0) * K;
            EntityModels.Part(t, "Leg", new Vector3(0, -7f - 7.5f, 0), new Vector3(2, 30, 2), 56, 0, K, sharedMat, BlockWorld.Layer);
        }
    }

    // Emissive eyes, or null when the texture is missing.
    static Material EyesMaterial()
    {
        if (McAssets.LoadTexture("entity/enderman/enderman_eyes") == null) return null;
        var m = EntityModels.Material("LMC_EndermanEyes", "entity/enderman/enderman_eyes", new Color(0, 0, 0, 0)); // mask only; the emissive intensity carries the colour
        UnityEngine.Rendering.HighDefinition.HDMaterial.SetEmissiveIntensity(m, ArmorModels.AmbientEV + 7f, UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
        return m;
    }
}
