/*
 * Defines three piglin variants. A baby that is faster and does no damage, a crossbow piglin, and
 * a brute registered as its own enemy type. The crossbow piglin's server side runs in two parts:
 * DoAIInterval decides whether to retreat, approach or stand still, and CrossbowTicks runs a
 * 20-per-second charge, wait and fire cycle. That cycle reports the arm pose through SetPose. The
 * pose travels to peers as mob state key 2 and is applied in ReceiveState. Every peer then runs
 * Animate from that pose and its local start time to place the arms and pick the crossbow sprite.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

public class BabyPiglinAI : PiglinAI
{
    public static EnemyType BabyType;

    protected override float ChaseSpeed => 5.6f;
    protected override float RoamSpeed => 2.2f;
    protected override int Damage => 0;

    /// <summary>
    /// Returns false for every player, and together with zero damage this gives the baby no player
    /// it wants.
    /// </summary>
    protected override bool Wants(PlayerControllerB p) => false;
    protected override EnemyType ReplaceWith() => null;
}

public class CrossbowPiglinAI : PiglinAI
{
    public static EnemyType CrossbowType;
    /// <summary>
    /// Static, so it counts shots from all crossbow piglins in this process; only Shoot increments
    /// it.
    /// </summary>
    public static int Shots;

    /// <summary>
    /// The cycle runs Uncharged, Charging, Charged, Ready, and back to Uncharged after a shot.
    /// </summary>
    private enum Bow : byte { Uncharged, Charging, Charged, Ready }
    private Bow bow;
    /// <summary>
    /// Positive values count consecutive ticks with line of sight and negative values count
    /// consecutive ticks without it.
    /// </summary>
    private int seeTicks;
    private int attackDelay;
    private int chargeTicks;
    private float tickAcc;

    private byte pose;          // server-driven, broadcast; 1 charging, 2 charged
    private float poseSince;    // local clock
    /// <summary>
    /// Starts at -2, outside the -1..3 frames ShowCrossbow receives, so the first call always sets
    /// a mesh.
    /// </summary>
    private int shownFrame = -2;
    private MeshFilter crossbowMesh;
    protected override int Damage => 0;
    protected override bool ArmsForward => false;
    protected override EnemyType ReplaceWith() => null;
    public override void Start()
    {
        base.Start();
        var wpn = transform.Find("Model/ArmR/Weapon");
        crossbowMesh = wpn != null ? wpn.GetComponentInChildren<MeshFilter>() : null;
    }

    // Backs off when too close, closes in while out of range or out of sight,
    // otherwise stands still to shoot.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (!IsServer || isEnemyDead) return;
        // Without state 1 or a target, a half-drawn bow is abandoned, but a fully charged one is
        // kept for later.
        if (currentBehaviourStateIndex != 1 || targetPlayer == null)
        {
            if (bow != Bow.Charged) bow = Bow.Uncharged;
            seeTicks = 0;
            if (pose == 1) SetPose(0);
            return;
        }
        float d = Vector3.Distance(transform.position, targetPlayer.transform.position);
        movingTowardsTargetPlayer = false;
        // Closer than 5 blocks, it backs off 2 blocks directly away at 75% of chase speed.
        if (d < 5f * BlockWorld.S)
        {
            var away = transform.position - targetPlayer.transform.position;
            away.y = 0f;
            agent.speed = ChaseSpeed * 0.75f;
            SetDestinationToPosition(transform.position + away.normalized * 2f * BlockWorld.S);
        }
        else if ((d > PillagerAI.AttackRadius || seeTicks < 5) && attackDelay == 0)
        {
            // Once the bow is no longer uncharged, it approaches at half speed.
            agent.speed = bow == Bow.Uncharged ? ChaseSpeed : ChaseSpeed * 0.5f;
            SetDestinationToPosition(targetPlayer.transform.position);
        }
        else if (agent.isOnNavMesh)
        {
            agent.ResetPath();
            agent.velocity = Vector3.zero;
        }
    }

    // Turns to face the target while standing still.
    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        if (IsServer) CrossbowTicks();
        // Turning only happens without a path, which is while it stands to shoot.
        if (currentBehaviourStateIndex == 1 && targetPlayer != null
            && (agent == null || !agent.hasPath))
        {
            var to = targetPlayer.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(to), 360f * Time.deltaTime);
        }
        Animate();
    }

    private void CrossbowTicks()
    {
        tickAcc += Time.deltaTime;
        // Runs fixed 1/20 s ticks whatever the frame rate. For example, a 0.12 s frame runs two
        // ticks and carries 0.02 s forward.
        while (tickAcc >= 1f / 20f)
        {
            tickAcc -= 1f / 20f;
            if (currentBehaviourStateIndex != 1 || targetPlayer == null) continue;
            bool s = !Physics.Linecast(eye.position, targetPlayer.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);
            // When sight flips, the count restarts. For example, at 3 with sight lost, it becomes
            // 0 and then -1.
            if (s != seeTicks > 0) seeTicks = 0;
            seeTicks += s ? 1 : -1;
            bool closingIn = (Vector3.Distance(transform.position, targetPlayer.transform.position) > PillagerAI.AttackRadius || seeTicks < 5) && attackDelay == 0;
            switch (bow)
            {
                case Bow.Uncharged:
                    // Charging starts only once it stops closing in: within attack range, with at
                    // least 5 ticks of sight, and no pending delay.
                    if (closingIn) break;
                    bow = Bow.Charging; chargeTicks = 0;
                    SetPose(1);
                    break;
                case Bow.Charging:
                    if (++chargeTicks < CrossbowData.ChargeTicks(0)) break;
                    bow = Bow.Charged;
                    // The integer Range excludes its upper bound, so the wait is 20 to 39 ticks,
                    // about 1 to 1.95 s.
                    attackDelay = 20 + UnityEngine.Random.Range(0, 20);
                    SetPose(2);
                    BlockNet.ServerSound(transform.position + Vector3.up, "crossbow.load_end",
                        1f / (UnityEngine.Random.value * 0.5f + 1f) + 0.2f, 0.8f);
                    break;
                case Bow.Charged:
                    if (--attackDelay > 0) break;
                    attackDelay = 0;
                    bow = Bow.Ready;
                    break;
                case Bow.Ready:
                    // A ready bow is held until the target is visible, then fired.
                    if (s) { Shoot(targetPlayer); bow = Bow.Uncharged; SetPose(0); }
                    break;
            }
        }
    }

    private void Shoot(PlayerControllerB t)
    {
        var from = eye.position + transform.forward * 0.5f - Vector3.up * 0.15f;
        var to = t.transform.position + Vector3.up * 0.6f;
        var v = Arrow.Aim(from, to);
        // Each axis gets a random offset scaled by the bow spread times 6. The direction is
        // renormalized while the speed stays the magnitude from Arrow.Aim.
        var dir = (v.normalized + new Vector3(
            UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
            UnityEngine.Random.Range(-1f, 1f)) * LethalMinecraft.Bow.Spread * 6f).normalized;
        BlockNet.ServerArrow(from, dir * v.magnitude, NoLeash, 0, Arrow.Flags(0, true, true));
        BlockNet.ServerSound(from, "crossbow.shoot", 1f, 1f);
        Shots++;
    }

    private void SetPose(byte p)
    {
        if (pose == p) return;
        pose = p; poseSince = Time.time;
        // Key 2 is the one ReceiveState reads on the other side.
        BlockNet.ServerMobState(NetworkObjectId, 2, p);
    }
    public override void ReceiveState(byte k, byte v)
    {
        // The receiver starts poseSince on its own clock, so peers time the draw animation from
        // when the message arrives.
        if (k == 2) { pose = v; poseSince = Time.time; return; }
        base.ReceiveState(k, v);
    }

    private void Animate()
    {
        if (armR == null || armL == null || currentBehaviourStateIndex == 2) return;
        if (pose == 1)
        {
            // t rises from 0 to 1 over the charge duration, which is in ticks divided by 20. Frame
            // 0 shows while t is below 0.58, frame 1 until full, and frame 2 at full.
            float t = Mathf.Clamp01((Time.time - poseSince) / (CrossbowData.ChargeTicks(0) / 20f));
            armR.localRotation = PillagerAI.McRot(-Mathf.PI / 2f + 0.6f, -0.8f, 0f);
            armL.localRotation = PillagerAI.McRot(Mathf.Lerp(-Mathf.PI / 2f + 0.6f, -Mathf.PI / 2f, t),
                Mathf.Lerp(0.4f, 0.85f, t), 0f);
            ShowCrossbow(t < 0.58f ? 0 : t < 1f ? 1 : 2);
        }
        else if (pose == 2)
        {
            armR.localRotation = PillagerAI.McRot(-Mathf.PI / 2f + 0.1f, -0.3f, 0f);
            armL.localRotation = PillagerAI.McRot(-1.5f, 0.6f, 0f);
            ShowCrossbow(3);
        }
        else ShowCrossbow(-1);
    }

    private void ShowCrossbow(int f)
    {
        if (crossbowMesh == null || f == shownFrame) return;
        shownFrame = f;
        var name = f == 3 ? "item_crossbow_arrow" : f < 0 ? "item_crossbow_standby" : "item_crossbow_pulling_" + f;
        // If the sprite is absent, the old mesh stays, but shownFrame still records the new frame,
        // so it is not retried.
        if (Atlas.Tiles.ContainsKey(name)) crossbowMesh.sharedMesh = MeshBuilder.ExtrudedSprite(name);
    }
}

public class PiglinBruteAI : MinecraftMobAI
{
    public const string Name = "Piglin Brute";
    public static EnemyType Type;

    protected override string Sound => "brute";
    protected override float ChaseSpeed => 5f;
    protected override float RoamSpeed => 1.8f;
    protected override int Damage => 35;
    protected override bool ArmsForward => currentBehaviourStateIndex == 1;
    protected override void ServerDrops(Vector3 at) => ServerDropEquipment("golden_axe", 32, at);
    /// <summary>
    /// The integer Range gives 1 to 3, so XP is 21 to 23.
    /// </summary>
    protected override int Xp => 20 + UnityEngine.Random.Range(1, 4);

    private static Material sharedMat;
    public static void Register()
    {
        // When the config option is off, nothing is registered and Type stays null.
        if (!Plugin.NetherPiglins.Value) return;
        Type = Register<PiglinBruteAI>("PiglinBrute", Name, "The bastion's guard: always angry",
            0, 10, 2.5f, 4, 1.8f, parent =>
            {
                // The material is built once and reused by every model this builder creates.
                if (sharedMat == null) sharedMat = EntityModels.Material("LMC_PiglinBrute", "entity/piglin/piglin_brute", new Color(.75f, .5f, .45f), false);
                PiglinAI.BuildPiglin(parent, sharedMat, "item_golden_axe", false);
            }, false, 0.8f, false);
    }
}
