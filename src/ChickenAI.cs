using System;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// Chicken: passive mob that roams, panics when hit, drops feathers and raw chicken,
/// and lays eggs.
public class ChickenAI : MinecraftMobAI
{
    public const string Name = "Chicken";
    public static EnemyType Type;
    public static int Laid, DevLayGen;
    public static float DevLayIn = -1f;
    /// <summary>Seconds until this hen's next egg. -1 = not rolled yet (first spawn).</summary>
    private float eggIn = -1f;
    /// <summary>
    /// Starts at 0, so a hen spawned after DevLayGen was bumped still sees a mismatch on its first
    /// update and takes the shortened timer.
    /// </summary>
    private int devLaySeen;

    protected override string Sound => "chicken";
    protected override bool Passive => true;
    protected override string Tempt => "wheat_seeds";
    protected override string[] Foods => new[] { "wheat_seeds", "melon_seeds", "pumpkin_seeds",
        "beetroot_seeds", "torchflower_seeds", "pitcher_pod" };
    protected override float RoamSpeed => 1.2f;
    protected override float PanicSpeed => 4.5f;

    /// <summary>0-2 feathers + 1 raw chicken.</summary>
    protected override void ServerDrops(Vector3 at)
    {
        // The int overload excludes its upper bound, so this gives 0 to 2 feathers.
        int feathers = UnityEngine.Random.Range(0, 3);
        if (feathers > 0 && ModItems.ByKey.TryGetValue("feather", out var f))
            ModItems.ServerSpawnStack(f, feathers, at);
        if (ModItems.ByKey.TryGetValue("raw_chicken", out var rc))
            ModItems.ServerSpawnStack(rc, 1, at);
    }

    public override void Update()
    {
        base.Update();
        // base.Update runs on every peer. Egg timing runs only on the server, so Laid counts
        // server-side lays only.
        if (!IsServer || isEnemyDead || IsBaby) return;       // babies don't lay

        // Each grown, living hen has its OWN egg timer (5-10 min). Server only.
        if (eggIn < 0f) eggIn = UnityEngine.Random.Range(300f, 600f);  // first roll on spawn
        // Dev "lay now": any hen sees a new generation and shortens its timer.
        if (devLaySeen != DevLayGen) { devLaySeen = DevLayGen; eggIn = Mathf.Min(eggIn, DevLayIn); }
        // The timer counts down by frame time, and the egg comes on the first frame it reaches
        // zero or below.
        eggIn -= Time.deltaTime;
        if (eggIn > 0f) return;

        // The timer is re-rolled before spawning, so laying goes on even when no "egg" item is
        // registered. Laid still counts that lay.
        eggIn = UnityEngine.Random.Range(300f, 600f);         // 5-10 min to the next
        BlockNet.ServerSound(transform.position + Vector3.up * 0.3f, "chicken.plop",
            UnityEngine.Random.Range(0.8f, 1.2f), 1f);
        if (ModItems.ByKey.TryGetValue("egg", out var egg))
            ModItems.ServerSpawnStack(egg, 1, transform.position + Vector3.up * 0.2f);
        Laid++;
    }

    /// <summary>Registers the chicken and its baby variant, unless disabled in config.</summary>
    public static void Register()
    {
        // When this returns early, Type stays null.
        if (Plugin.ChickenRarity.Value <= 0) return;          // config-disabled
        Type = Register<ChickenAI>(Name, "Chicken", "Bawk. Drops feathers",
            Plugin.ChickenRarity.Value, 1, 0.8f, 5, 1.2f, BuildModel, true, 0.7f, false);
        RegisterBaby<ChickenAI>(Type, "BabyChicken", "Chick", 1, 0.4f, 1.2f,
            b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, true, 0.5f);
    }

    private static Material sharedMat;

    /// <summary>Block-style chicken: upright body, head with beak and wattle, two side
    /// wings and two legs on their own pivots.</summary>
    public static void BuildModel(Transform parent)
    {
        // Offsets and sizes below are in sixteenths of a block, so 8 becomes half of BlockWorld.S.
        float s = 0.0625f * BlockWorld.S;
        // One material is shared by every chicken and chick.
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Chicken",
            PigAI.Tex("entity/chicken/temperate_chicken", "entity/chicken"), new Color(0.95f, 0.95f, 0.95f), false);
        var body = EntityModels.Part(parent, "Body", new Vector3(0, 8, 0), new Vector3(6, 8, 6), 0, 9, s, sharedMat, 19, 1f);
        body.transform.localRotation = Quaternion.Euler(90, 0, 0);
        EntityModels.Part(parent, "Head", new Vector3(0, 12, 4.5f), new Vector3(4, 6, 3), 0, 0, s, sharedMat, 19, 1f);
        EntityModels.Part(parent, "Beak", new Vector3(0, 12, 7), new Vector3(4, 2, 2), 14, 0, s, sharedMat, 19, 1f);
        EntityModels.Part(parent, "Wattle", new Vector3(0, 10, 6), new Vector3(2, 2, 2), 14, 4, s, sharedMat, 19, 1f);
        EntityModels.Part(parent, "WingR", new Vector3(-3.5f, 9, 0), new Vector3(1, 4, 6), 24, 13, s, sharedMat, 19, 1f);
        EntityModels.Part(parent, "WingL", new Vector3(3.5f, 9, 0), new Vector3(1, 4, 6), 24, 13, s, sharedMat, 19, 1f);
        foreach (var (name, sx) in new[] { ("LegL", 1.5f), ("LegR", -1.5f) })
        {
            var leg = new GameObject(name).transform;
            leg.SetParent(parent, false);
            // The leg pivot sits at hip height and the part hangs 2.5 below it, so rotating the
            // pivot swings the leg from the hip.
            leg.localPosition = new Vector3(sx, 5, 0.5f) * s;
            EntityModels.Part(leg, "Leg", new Vector3(0, -2.5f, 0), new Vector3(3, 5, 3), 26, 0, s, sharedMat, 19, 1f);
        }
    }
}
