using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The blaze, a Nether fortress mob: floats on its spinning rods and throws small fireballs,
/// three at a time. Water and snowballs hurt it; it drops blaze rods.
/// </summary>
public class BlazeAI : MinecraftMobAI
{
    public static EnemyType Type;
    public const float ShootRange = 16f;
    public static int Shots;

    private int volley;
    private float nextShot;
    private Transform rods;
    private static Material sharedMat;

    protected override string Sound => "blaze";
    protected override float ChaseSpeed => 2.6f;
    protected override float RoamSpeed => 1.4f;
    protected override int Damage => 30;
    protected override int Xp => 10;
    protected override bool HatesLight => false;
    protected override bool WaterHurts => true;

    public override void Start()
    {
        base.Start();
        rods = transform.Find("Model/Rods");
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead || rods == null) return;
        rods.localRotation = Quaternion.Euler(0f, Time.time * 90f, 0f);
        rods.localPosition = Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.1f);
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (!IsServer || isEnemyDead || targetPlayer == null || currentBehaviourStateIndex != (int)State.Chasing) return;
        Vector3 aim = targetPlayer.gameplayCamera.transform.position + Vector3.down * 0.5f;
        if (Time.time < nextShot || Vector3.Distance(eye.position, aim) > ShootRange * BlockWorld.S
            || Physics.Linecast(eye.position, aim, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
            return;
        // Three shots 0.3 s apart, then a rest of 3 s.
        nextShot = Time.time + (++volley % 3 == 0 ? 3f : 0.3f);
        Vector3 from = eye.position + transform.forward * 0.5f;
        BlockNet.ServerFireball(from, (aim - from).normalized + Random.insideUnitSphere * 0.05f, false);
        Shots++;
    }

    protected override void ServerDrops(Vector3 at)
    {
        // Only a player's kill drops rods: none or one, more with looting.
        if (!KilledByPlayer) return;
        // ServerSpawnStack adds the looting bonus to the roll itself.
        if (ModItems.ByKey.TryGetValue("blaze_rod", out Item rod)) ModItems.ServerSpawnStack(rod, Random.Range(0, 2), at);
    }

    public static void Register()
    {
        Type = Register<BlazeAI>("Blaze", "Blaze", "Throws fireballs. Water and snow hurt it", 0, 4, 2.3f, 3, 1.4f, BuildModel);
    }

    // a head over three rings of rods that spin about it
    private static void BuildModel(Transform parent)
    {
        float k = 0.0625f * BlockWorld.S;
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Blaze", "entity/blaze", new Color(0.95f, 0.7f, 0.2f));
        EntityModels.Part(parent, "Head", new Vector3(0, 24, 0), new Vector3(8, 8, 8), 0, 0, k, sharedMat);
        Transform rods = new GameObject("Rods") { layer = parent.gameObject.layer }.transform;
        rods.SetParent(parent, false);
        foreach ((int count, float radius, float y) in new[] { (4, 9f, 20f), (4, 7f, 12f), (4, 5f, 4f) })
            for (int i = 0; i < count; i++)
            {
                float a = (i + y / 8f) * Mathf.PI * 2f / count;
                EntityModels.Part(rods, "Rod", new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius), new Vector3(2, 8, 2), 0, 16, k, sharedMat);
            }
    }
}
