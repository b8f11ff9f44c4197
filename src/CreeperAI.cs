/*
 * Drives the creeper on the server: BusyAI runs on each AI step, burning the fuse, fleeing nearby
 * cats, or lighting the fuse once a chased player is close. When the fuse reaches FuseSeconds the
 * creeper is killed first, and then the blocks, the blast and the noise follow at its position.
 * Whether it is charged and whether its fuse is lit reach clients as small state codes through
 * BlockNet. On each client, ReceiveState notes when the fuse was lit, and Update swells the model
 * from that time.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

/// <summary>
/// The creeper: creeps up, hisses and blows up. Lightning charges it (a bigger blast, and what
/// it kills drops its head); flint and steel lights it; it keeps away from cats.
/// </summary>
public class CreeperAI : MinecraftMobAI
{
    public static EnemyType Type;
    /// <summary>
    /// Time from lighting to the blast, counted on the server in AI steps and on clients in real
    /// time.
    /// </summary>
    public const float FuseSeconds = 1.5f;
    // State codes: charged, and the fuse (1 lit, 0 out).
    private const byte StateCharged = 1, StateFuse = 2;

    public bool Charged;
    /// <summary>
    /// Counters of blasts and flint lightings, kept for all creepers together.
    /// </summary>
    public static int Exploded, Ignited;
    /// <summary>
    /// A fuse below zero means unlit; litAt is the client's time the fuse was lit, or below zero
    /// when out.
    /// </summary>
    private float fuse = -1f, litAt = -1f;
    /// <summary>
    /// ignited marks a fuse lit by flint and steel, which never goes out; exploded stops any
    /// further AI once the blast has gone off.
    /// </summary>
    private bool ignited, exploded, discDropped;
    private static Material sharedMat;

    protected override string Sound => "creeper";
    protected override float ChaseSpeed => 3.2f;
    protected override float RoamSpeed => 1.6f;
    protected override int Damage => 0;
    protected override string HeadKey => "creeper_head";

    public void Charge()
    {
        Charged = true;
        // Only the server sends the state, so clients learn of the charge from it.
        if (IsServer) BlockNet.ServerMobState(NetworkObjectId, StateCharged, 1);
    }

    /// <summary>True the first time only: a creeper gives one disc.</summary>
    public bool ServerDiscOnce()
    {
        if (discDropped) return false;
        discDropped = true;
        return true;
    }

    public override string UseTip(string heldKey) =>
        heldKey == "flint_and_steel" && fuse < 0f ? "Light it" : base.UseTip(heldKey);

    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        if (held is ToolItem t && t.ItemKey == "flint_and_steel" && fuse < 0f)
        {
            // The tool's own use runs first, then the creeper is lit.
            t.ServerUse();
            ignited = true;
            Ignited++;
            Light();
            return;
        }
        base.ServerUse(p, held);
    }

    private void Light()
    {
        fuse = 0f;
        // Clients get the fuse state so they can start the swell from their own clock.
        BlockNet.ServerMobState(NetworkObjectId, StateFuse, 1);
        BlockNet.ServerSound(transform.position + Vector3.up, "creeper.primed", 1f);
    }

    protected override bool BusyAI()
    {
        // Returning false when not the server or already exploded gives every step back to the
        // base behaviour.
        if (!IsServer || exploded) return false;
        if (fuse >= 0f)
        {
            // A lit fuse goes out when the target gets 7 blocks away, unless it was lit by hand.
            bool near = targetPlayer != null && Vector3.Distance(targetPlayer.transform.position, transform.position) < 7f * BlockWorld.S;
            if (!ignited && !near)
            {
                fuse = -1f;
                BlockNet.ServerMobState(NetworkObjectId, StateFuse, 0);
                return false;
            }
            // The creeper stands still while the fuse burns.
            if (agent.hasPath) agent.ResetPath();
            // The fuse grows by one AI interval per call: at 0.2 seconds an interval it blows on
            // the eighth step.
            fuse += AIIntervalTime;
            if (fuse >= FuseSeconds) Explode();
            return true;
        }
        // With the fuse out, a cat within 6 blocks takes priority over any target.
        CatAI cat = CatAI.Near(transform.position, 6f * BlockWorld.S);
        if (cat != null)
        {
            Vector3 away = transform.position - cat.transform.position; away.y = 0f;
            // The escape point is 6 blocks straight away from the cat on the ground plane, snapped
            // to the nav mesh within 3 blocks; when none is found it keeps its current path, yet
            // the step still counts as handled.
            if (NavMesh.SamplePosition(transform.position + away.normalized * (6f * BlockWorld.S), out NavMeshHit hit, 3f * BlockWorld.S, agent.areaMask))
            {
                agent.speed = ChaseSpeed;
                SetDestinationToPosition(hit.position);
            }
            return true;
        }
        // Only a chasing creeper within 3 blocks of its target lights itself.
        if (targetPlayer != null && currentBehaviourStateIndex == (int)State.Chasing
            && Vector3.Distance(targetPlayer.transform.position, transform.position) < 3f * BlockWorld.S)
        {
            Light();
            return true;
        }
        return false;
    }

    private void Explode()
    {
        exploded = true;
        Exploded++;
        // A charged creeper's blast has twice the radius: 6 blocks against 3.
        float r = (Charged ? 6f : 3f) * BlockWorld.S;
        // The blast centre is half a block above its feet.
        Vector3 at = transform.position + Vector3.up * (0.5f * BlockWorld.S);
        if (Charged) MobHeads.ServerChargedBlast(at, r);
        PetDeaths.BlastBy(enemyType.enemyName);
        // Gone before its blast, which so spares it.
        KillEnemyOnOwnerClient(true);
        // The same radius serves for the blocks broken, the clients' explosion effect and, at 40,
        // a much wider noise.
        ServerLogic.ExplodeBlocks(at, r, 0, true);
        BlockNet.ServerExplosion(at, r);
        ServerLogic.Noise(at, 40f, 1f);
    }

    public override void ReceiveState(byte kind, byte value)
    {
        if (kind == StateCharged) Charged = value != 0;
        else if (kind == StateFuse) litAt = value != 0 ? Time.time : -1f;
        else base.ReceiveState(kind, value);
    }

    public override void ServerSyncTo(ulong client)
    {
        base.ServerSyncTo(client);
        // A player who joins late is told the creeper is charged on top of the base state.
        if (Charged) BlockNet.ServerMobState(NetworkObjectId, StateCharged, 1, client);
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // It swells while the fuse burns.
        Transform model = transform.Find("Model");
        if (model == null) return;
        // t runs 0 to 1 over the fuse and the swell goes with t²: halfway, t = 0.5 scales the
        // model by 1.0625, and at the end by 1.25.
        float t = litAt >= 0f ? Mathf.Clamp01((Time.time - litAt) / FuseSeconds) : 0f;
        model.localScale = Vector3.one * (1f + t * t * 0.25f);
    }

    protected override void ServerDrops(Vector3 at)
    {
        // The upper bound is exclusive, so 0, 1 or 2 gunpowder drop.
        int n = Random.Range(0, 3);
        if (n > 0 && ModItems.ByKey.TryGetValue("gunpowder", out Item gp)) ModItems.ServerSpawnStack(gp, n, at);
    }

    public static void Register()
    {
        Type = Register<CreeperAI>("Creeper", "Creeper", "Sneaks up and explodes. Cats scare it", (int)Plugin.ZombieRarity.DefaultValue, 4, 2.2f, 3, 1.6f, BuildModel);
    }

    private static void BuildModel(Transform parent)
    {
        // One model unit is a sixteenth of a block.
        float k = 0.0625f * BlockWorld.S;
        // The material is built once and shared by every creeper model.
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Creeper", "entity/creeper/creeper", new Color(0.35f, 0.65f, 0.3f));
        EntityModels.Part(parent, "Head", new Vector3(0, 22, 0), new Vector3(8, 8, 8), 0, 0, k, sharedMat);
        EntityModels.Part(parent, "Body", new Vector3(0, 12, 0), new Vector3(8, 12, 4), 16, 16, k, sharedMat);
        foreach ((string n, float x, float z) in new[] { ("LegL", 2f, 4f), ("LegR", -2f, 4f), ("LegBL", 2f, -4f), ("LegBR", -2f, -4f) })
        {
            // Each leg hangs from its own pivot object at hip height, set on the parent's layer.
            Transform leg = new GameObject(n) { layer = parent.gameObject.layer }.transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(x, 6, z) * k;
            EntityModels.Part(leg, "Leg", new Vector3(0, -3, 0), new Vector3(4, 6, 4), 0, 16, k, sharedMat);
        }
    }
}
