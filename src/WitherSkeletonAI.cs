using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The wither skeleton, a Nether fortress guard: tall and dark, it swings a stone sword whose
/// cut withers. Now and then it drops its skull.
/// </summary>
public class WitherSkeletonAI : MinecraftMobAI
{
    public static EnemyType Type;
    private static Material sharedMat;

    protected override string Sound => "wskel";
    protected override float ChaseSpeed => 4.6f;
    protected override float RoamSpeed => 1.8f;
    protected override int Damage => 40;
    protected override bool HatesLight => false;
    protected override string HeadKey => "wither_skeleton_skull";
    protected override int Equipment => 1;

    protected override void OnHitPlayer(PlayerControllerB p)
    {
        // The hit player's own client gives the effect, so it lands once.
        if (p == GameNetworkManager.Instance?.localPlayerController) Potions.GiveEffect(Potions.Effect.Wither, 1, 10f);
    }

    protected override void ServerDrops(Vector3 at)
    {
        if (Random.value < 0.33f && ModItems.ByKey.TryGetValue("coal", out Item coal)) ModItems.ServerSpawnStack(coal, 1, at);
        int bones = Random.Range(0, 3);
        if (bones > 0 && ModItems.ByKey.TryGetValue("bone", out Item bone)) ModItems.ServerSpawnStack(bone, bones, at);
        if (KilledByPlayer && Random.value < 0.025f + 0.01f * ModItems.LootingBonus)
            ModItems.ServerSpawnPlainKeyedOrStack("wither_skeleton_skull", at);
        ServerDropEquipment("stone_sword", 131, at);
    }

    public static void Register()
    {
        Type = Register<WitherSkeletonAI>("WitherSkeleton", "Wither Skeleton", "A fortress guard: its blade withers you",
            0, 4, 3f, 3, 1.8f, BuildModel);
    }

    private static void BuildModel(Transform parent)
    {
        // The skeleton's thin rig, a fifth taller.
        float k = 0.0625f * BlockWorld.S * 1.2f;
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_WitherSkeleton", "entity/skeleton/wither_skeleton", new Color(0.2f, 0.2f, 0.2f));
        Biped(parent, k, sharedMat, 2, (0, 0), (16, 16), (40, 16), (40, 16), (0, 16), (0, 16),
            arm => EntityModels.HeldWeapon(arm, k, "item_stone_sword", "Weapon"));
    }
}
