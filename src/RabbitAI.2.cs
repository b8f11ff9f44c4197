/*
 * Defines a passive rabbit mob that picks a coat from its network id and the terrain, then puts
 * that coat's cached material on its model at spawn. It fakes hopping by switching its nav agent
 * between fast bursts and near-stops while bobbing the model. BuildModel assembles the mesh from
 * pivoted box parts, and Register creates adult and baby enemy types from it. ServerDrops rolls
 * loot on death. Coat materials and the brown build material are static and shared by every
 * rabbit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft;

// Rabbit: hops about in a coat picked from its id and the terrain, drops hide/meat/foot.
public class RabbitAI : MinecraftMobAI
{
    public static EnemyType Type;
    public static EnemyType BabyType;
    private float hop;
    private static Material sharedMat;
    protected override string Sound => "rabbit";
    protected override bool Passive => true;
    protected override string Tempt => "carrot";
    protected override float RoamSpeed => 1.6f;
    protected override float PanicSpeed => 5.5f;

    /// <summary>
    /// Coat materials keyed by coat name, created on first use and reused by every later rabbit
    /// with that coat.
    /// </summary>
    private static readonly Dictionary<string, Material> coats = new Dictionary<string, Material>();
    private string Coat()
    {
        // The same id gives the same coat on every machine; for example, id 1 gives 2654435761 %
        // 100 = 61, so outside snow and desert that rabbit wears "salt".
        int r = (int)((NetworkObjectId * 2654435761UL) % 100);
        // Snowy terrain is checked before desert; here r below 80 gives plain white and 80 to 99
        // gives splotched.
        if (Variants.Snowy) return r < 80 ? "white" : "white_splotched";
        if (Variants.Desert) return "gold";
        // Away from snow and desert: 0 to 49 brown, 50 to 89 salt, 90 to 99 black.
        return r < 50 ? "brown" : r < 90 ? "salt" : "black";
    }
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        string coat = Coat();
        if (!coats.TryGetValue(coat, out Material m))
        {
            // The material is stored right away, so later spawns with this coat skip creation.
            m = EntityModels.Material("LMC_Rabbit_" + coat, "entity/rabbit/" + coat, new Color(0.55f, 0.4f, 0.3f), false);
            coats[coat] = m;
        }
        Transform model = transform.Find("Model");
        // Inactive children are included, so every part of the model takes the coat, hidden or
        // not.
        if (model != null)
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Advances one full hop cycle every 0.5 seconds; p is the position within the cycle, from
        // 0 to 1.
        hop += Time.deltaTime / 0.5f;               // short hops
        float p = hop % 1f;
        // In the first half of each cycle the agent moves at 1.8 times its roam or panic speed,
        // then crawls at 0.05; only the owner rewrites the speed, and only while it is above 0.1.
        if (IsOwner && agent != null && agent.speed > 0.1f)
            agent.speed = p < 0.5f ? (Panicking ? PanicSpeed : RoamSpeed) * 1.8f : 0.05f;
        Transform model = transform.Find("Model");
        // Lifts the model along a half sine during the moving half, peaking at 0.18 when p is 0.25
        // and resting at 0 for the rest of the cycle.
        if (model != null)
            model.localPosition = Vector3.up * (p < 0.5f ? Mathf.Sin(p / 0.5f * Mathf.PI) * 0.18f : 0f);
    }

    protected override void ServerDrops(Vector3 at)
    {
        // Each drop rolls separately, so a kill can yield any mix: hide and meat at 50% each, foot
        // at 10%. A drop is skipped if its item key is not registered.
        if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("rabbit_hide", out Item h))
            ModItems.ServerSpawnStack(h, 1, at);
        if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("raw_rabbit", out Item m))
            ModItems.ServerSpawnStack(m, 1, at);
        if (Random.value < 0.1f && ModItems.ByKey.TryGetValue("rabbit_foot", out Item f))
            ModItems.ServerSpawnStack(f, 1, at);
    }

    public static void Register()
    {
        // A rarity of zero or less registers nothing and leaves Type and BabyType unset.
        if (Plugin.RabbitRarity.Value <= 0) return;
        Type = Register<RabbitAI>("Rabbit", "Rabbit", "Hops about",
            Plugin.RabbitRarity.Value, 1, 0.6f, 4, 1.6f, BuildModel, true, 0.5f, false);
        // The baby reuses the adult model and is scaled to half after it is built.
        BabyType = RegisterBaby<RabbitAI>(Type, "BabyRabbit", "Kit", 1, 0.4f, 1.6f,
            b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, true, 0.5f);
    }

    // Bunny in MC rabbit proportions, built at 0.6 scale.
    public static void BuildModel(Transform parent)
    {
        // One texture pixel in world units, shrunk to 0.6, so all offsets and sizes below are
        // given in pixels.
        float u = 0.0625f * BlockWorld.S * 0.6f;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_Rabbit", "entity/rabbit/brown", new Color(0.55f, 0.4f, 0.3f), false);
        // The body hangs from a pivot tilted 20 degrees. Head, tail and legs are parented
        // separately, so they are not moved by that tilt.
        Transform pivot = new GameObject("BodyPivot").transform;
        pivot.SetParent(parent, false);
        pivot.localPosition = new Vector3(0, 5, -8) * u; pivot.localRotation = Quaternion.Euler(-20, 0, 0);
        EntityModels.Part(pivot, "Body", new Vector3(0, -0.5f, 5), new Vector3(6, 5, 10), 0, 0, u, sharedMat, 19, 1f);
        Transform head = new GameObject("HeadPivot").transform;
        head.SetParent(parent, false);
        head.localPosition = new Vector3(0, 8, 1) * u;
        EntityModels.Part(head, "Head", new Vector3(0, 2, 2.5f), new Vector3(5, 4, 5), 32, 0, u, sharedMat, 19, 1f);
        EntityModels.Part(head, "Nose", new Vector3(0, 2, 5), new Vector3(1, 1, 1), 32, 9, u, sharedMat, 19, 1f);
        EntityModels.Part(head, "EarR", new Vector3(-1.5f, 6.5f, 0.5f), new Vector3(2, 5, 1), 52, 0, u, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(0, 15, 0);
        EntityModels.Part(head, "EarL", new Vector3(1.5f, 6.5f, 0.5f), new Vector3(2, 5, 1), 58, 0, u, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(0, -15, 0);
        EntityModels.Part(parent, "Tail", new Vector3(0, 4, -8), new Vector3(3, 3, 2), 52, 6, u, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(-20, 0, 0);
        // Each tuple holds the name, the side offset in pixels, and the texture x offsets for
        // haunch and foot.
        foreach (var (n, x, ou, fo) in new[] { ("LegBL", 3f, 30, 26), ("LegBR", -3f, 16, 8) })
        {
            Transform limb = new GameObject(n).transform;
            limb.SetParent(parent, false);
            limb.localPosition = new Vector3(x, 6.5f, -3.7f) * u;
            EntityModels.Part(limb, "Haunch", new Vector3(0, -2f, -2.5f), new Vector3(2, 4, 5), ou, 15, u, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(-20, 0, 0);
            EntityModels.Part(limb, "Foot", new Vector3(0, -6f, 0.2f), new Vector3(2, 1, 7), fo, 24, u, sharedMat, 19, 1f);
        }
        // Front legs take a name, a side offset and one texture x offset, and each is a single
        // upright box.
        foreach (var (n, x, ou) in new[] { ("LegL", 3f, 8), ("LegR", -3f, 0) })
        {
            Transform limb = new GameObject(n).transform;
            limb.SetParent(parent, false);
            limb.localPosition = new Vector3(x, 7f, 1f) * u;
            EntityModels.Part(limb, "Leg", new Vector3(0, -3.5f, 0), new Vector3(2, 7, 2), ou, 15, u, sharedMat, 19, 1f);
        }
    }
}
