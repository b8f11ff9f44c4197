using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Primed TNT: a block-shaped mob with a lit fuse that, when the fuse runs out,
// blows a crater of radius 3.6 blocks. Custom kinematic mover: gravity, water
// flow and wall collisions.
public class PrimedTntAI : MinecraftMobAI
{
    const byte StLit = 1;

    public static EnemyType Type;
    public Vector3 Vel;
    public int Fuse = 80; // 80 ticks = 4 seconds
    public int Frame;     // frame the block belonged to; passed on to the blast
    int shownFuse = 80;   // last fuse count the host sent; extrapolated locally for the swell and flash
    float shownFuseAt;
    float tickAcc;
    bool done;

    public static int Spawned, Exploded, Flung, Wet;

    protected override string Sound => "tnt";
    protected override bool Passive => true;
    protected override bool Swims => true;
    protected override int Xp => 0;
    public override bool GnawsBlocks => false;
    protected override bool HatesLight => false;
    protected override void SwimAI() { }
    protected override void ServerDrops(Vector3 at) { } // no meat off a block

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);

    // ---- host ----

    // Swap the block-tnt cell for the mob and light it.
    public static bool ServerPrime(BlockKey k, int fuse)
    {
        var world = BlockWorld.Instance;
        if (Type == null || world == null || RoundManager.Instance == null) return false;
        // Spawns at the cell centre moved half a block down along the frame's up, which is the
        // cell floor. The model is raised 0.5 block above the root to match.
        var c = world.WorldCenter(k) - world.FrameDirToWorld(k.Frame, Vector3.up) * (0.5f * BlockWorld.S);
        BlockNet.ServerBroadcastOp(Op.Remove(k, false));
        MobSpawns.DevSpawnUntil = Time.time + 1f;
        var o = RoundManager.Instance.SpawnEnemyGameObject(c, 0f, -1, Type);
        if (!o.TryGet(out var no) || no.GetComponent<PrimedTntAI>() is not { } tnt) return false;
        float a = Random.value * Mathf.PI * 2f;
        // Velocity is in blocks per tick: 0.2 up and 0.02 outward on a random heading.
        tnt.Vel = new Vector3(-Mathf.Sin(a) * 0.02f, 0.2f, -Mathf.Cos(a) * 0.02f); // pops up and out
        tnt.Fuse = fuse;
        tnt.Frame = k.Frame;
        // Clients get the fuse clamped into a byte. A fuse above 255 shows as 255 there while the
        // host counts the real value.
        BlockNet.ServerMobState(tnt.NetworkObjectId, StLit, (byte)Mathf.Clamp(fuse, 0, 255));
        BlockNet.ServerSound(c, "fuse", 1f, 1f);
        ServerLogic.Noise(c, 12f, 0.6f);
        Spawned++;
        return true;
    }

    public override void ReceiveState(byte kind, byte value)
    {
        if (kind == StLit) { shownFuse = value; shownFuseAt = Time.time; }
        else base.ReceiveState(kind, value);
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        Look();
        if (!IsServer || done) return;
        tickAcc += Time.deltaTime;
        int n = 0;
        // Runs fixed 0.05 s ticks, at most 4 per frame. A 0.12 s frame runs 2 ticks and keeps 0.02
        // s. After a long stall the surplus stays in tickAcc and drains 4 ticks per frame.
        while (tickAcc >= 0.05f && n++ < 4)
        {
            tickAcc -= 0.05f;
            Tick();
            // An exploded mob is not synced again.
            if (done) return;
        }
        SyncPositionToClients();
    }

    void Tick()
    {
        float s = BlockWorld.S;
        Vel.y -= 0.04f;                                               // a touch of gravity
        // Water flow is sampled 0.3 block above the base.
        Vel += WaterFlow.FlowAt(transform.position + Vector3.up * 0.3f * s) * 0.014f;

        var p = transform.position;
        var d = Vel * s;
        bool grounded = false;
        if (d.y < 0f)
        {
            // The ray starts 0.1 block up and reaches the full fall plus that margin, so a landing
            // within this tick snaps onto the hit point. Enemy colliders, other TNT included,
            // never stop it.
            if (Physics.Raycast(p + Vector3.up * 0.1f * s, Vector3.down, out var h, -d.y + 0.1f * s, Mask, QueryTriggerInteraction.Ignore)
                && h.collider.GetComponentInParent<EnemyAI>() == null)
            { p.y = h.point.y; grounded = true; }
            else p.y += d.y;
        }
        else if (d.y > 0f)
        {
            // The ray is cast from near the top of the 1-block body. A ceiling hit zeroes rising
            // speed without moving.
            if (Physics.Raycast(p + Vector3.up * 0.9f * s, Vector3.up, out var h, d.y + 0.05f * s, Mask, QueryTriggerInteraction.Ignore)
                && h.collider.GetComponentInParent<EnemyAI>() == null)
                Vel.y = 0f;
            else p.y += d.y;
        }
        var flat = new Vector3(d.x, 0f, d.z);
        if (flat.sqrMagnitude > 1e-8f)
        {
            // The extra 0.49 block keeps the body's half width out of walls. A hit discards the
            // whole horizontal step.
            if (Physics.Raycast(p + Vector3.up * 0.5f * s, flat.normalized, out var h, flat.magnitude + 0.49f * s, Mask, QueryTriggerInteraction.Ignore)
                && h.collider.GetComponentInParent<EnemyAI>() == null)
            { Vel.x = 0f; Vel.z = 0f; }   // block pushes back - walls hold it in place
            else p += flat;
        }
        transform.position = p;
        Vel *= 0.98f;
        // Vertical speed reverses at half. For example, -0.4 becomes -0.392 after drag, then 0.196
        // upward.
        if (grounded) Vel = new Vector3(Vel.x * 0.7f, Vel.y * -0.5f, Vel.z * 0.7f); // bounce and ground friction

        // Falling below y -1000 also detonates.
        if (p.y < -1000f || --Fuse <= 0) Explode();
    }

    void Explode()
    {
        // Set first so Update and ServerFling skip this mob from here on.
        done = true;
        float s = BlockWorld.S;
        var at = transform.position + Vector3.up * 0.0625f * s; // a breath off the floor
        const float RADIUS = 3.6f;
        float radius = RADIUS * s;

        // Touches water anywhere (deep or shallow)? No block damage; it only flings nearby primed TNT.
        if (MoonWater.Depth(at + Vector3.up * 0.3f * s) > 0.05f || WaterSwim.WaterCellAt(at + Vector3.up * 0.3f * s, out _))
        { Wet++; ServerFling(at, 4f); }
        else ServerLogic.ExplodeBlocks(at, radius, Frame, true);
        BlockNet.ServerExplosion(at, radius);
        ServerLogic.Noise(at, 40f, 1f);
        Exploded++;
        KillEnemyOnOwnerClient(true);
    }

    // Push every live primed TNT block within power*2 blocks away from here,
    // harder the closer it is.
    public static void ServerFling(Vector3 at, float power)
    {
        if (RoundManager.Instance == null) return;
        foreach (var e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e is not PrimedTntAI tnt || tnt.isEnemyDead || tnt.done) continue;
            var delta = tnt.transform.position + Vector3.up * 0.5f * BlockWorld.S - at;
            float dist = delta.magnitude / BlockWorld.S;
            // Skips TNT sitting on the blast point, where the direction is undefined. For example,
            // power 4 at 2 blocks adds 0.75 blocks per tick.
            if (dist > power * 2f || dist < 0.01f) continue;
            float scale = 1f - dist / (power * 2f);
            tnt.Vel += delta.normalized * scale;
            Flung++;
        }
    }

    // Visual only: scale swells 1-1.3x over the last 10 ticks, the center flash
    // blinks every 5. Extrapolate the remaining count from the last synced value
    // at 20 ticks per second between packets.
    void Look()
    {
        var model = transform.Find("Model");
        if (model == null) return;
        // Can go negative once the count passes zero.
        var remaining = shownFuse - (Time.time - shownFuseAt) * 20f;
        float scale = 1f;
        if (remaining < 10f)
        {
            // For example, 5 remaining gives p = 0.0625 and scale 1.019. At 0 the scale reaches
            // 1.3.
            float p = 1f - Mathf.Max(0f, remaining) / 10f;
            p *= p; p *= p; // the last ticks swell hardest
            scale = 1f + p * 0.3f;
        }
        model.localScale = Vector3.one * scale;
        var flash = model.Find("Flash");
        if (flash != null) flash.gameObject.SetActive(((int)remaining / 5) % 2 == 0);
    }

    // ---- registration ----

    public static void Register() => Type = MinecraftMobAI.Register<PrimedTntAI>("PrimedTnt", "Primed TNT", "It's about to go off", 0, 100, 1f, 40, 0f,
        parent =>
        {
            float s = BlockWorld.S;
            var g = new GameObject("Tnt");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(0, 0.5f * s, 0);
            g.layer = 19;
            g.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(Blocks.TNT);
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
            Atlas.NoDecals(mr);

            var fl = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fl.name = "Flash";
            // The flash is visual only.
            Object.Destroy(fl.GetComponent<Collider>());
            fl.transform.SetParent(parent, false);
            fl.transform.localPosition = new Vector3(0, 0.5f * s, 0);
            // Slightly larger than the block so its faces sit just outside the TNT's.
            fl.transform.localScale = Vector3.one * 1.01f * s;
            // Created once and shared by every primed TNT.
            if (flashMat == null)
            {
                flashMat = new Material(Shader.Find("HDRP/Unlit"));
                flashMat.SetColor("_UnlitColor", new Color(1, 1, 1, 0.5f));
                flashMat.SetFloat("_SurfaceType", 1f); // transparent
            }
            fl.GetComponent<MeshRenderer>().sharedMaterial = flashMat;
            fl.SetActive(false);
        }, true, 1f, false);

    static Material flashMat;
}
