using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The zombie: walks at you arms out and bites. On desert moons it comes as a husk, on swampy
/// ones as a drowned, and one in twenty is a baby. Kept under water, it turns into a drowned.
/// </summary>
public class ZombieAI : MinecraftMobAI
{
    public static EnemyType Type;
    /// <summary>Seconds under water before it drowns into its water form.</summary>
    public const float DrownSeconds = 15f;

    private float underwater;
    private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

    public override int ArmorRule => 1;
    protected override string Sound => "zombie";
    protected override float ChaseSpeed => 4.8f;
    protected override float RoamSpeed => 1.6f;
    protected override int Damage => 15;
    protected override string HeadKey => "zombie_head";
    protected override bool ArmsForward => true;
    /// <summary>What it turns into after drowning; null never drowns.</summary>
    protected virtual EnemyType DrownsInto => this is BabyZombieAI ? DrownedAI.BabyType : DrownedAI.Type;

    protected override EnemyType ReplaceWith()
    {
        if (Variants.Desert && Random.value < 0.8f) return HuskAI.Type;
        if (Variants.Swampy && Random.value < 0.8f) return DrownedAI.Type;
        return Random.value < 0.05f ? BabyZombieAI.BabyType : null;
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (!IsServer || isEnemyDead || DrownsInto == null) return;
        // The head under water counts; surfacing starts the count again.
        bool under = eye != null && WaterSwim.WaterCellAt(eye.position, out _);
        underwater = under ? underwater + AIIntervalTime : 0f;
        if (underwater >= DrownSeconds) Variants.Replace(this, DrownsInto);
    }

    protected override void ServerDrops(Vector3 at)
    {
        // 0 to 2 rotten flesh; a player's kill now and then drops iron, a carrot or a potato.
        int n = Random.Range(0, 3);
        if (n > 0 && ModItems.ByKey.TryGetValue("rotten_flesh", out Item flesh)) ModItems.ServerSpawnStack(flesh, n, at);
        if (KilledByPlayer && Random.value < 0.025f + 0.01f * ModItems.LootingBonus)
        {
            string[] rare = { "iron_ingot", "carrot", "potato" };
            if (ModItems.ByKey.TryGetValue(rare[Random.Range(0, rare.Length)], out Item item)) ModItems.ServerSpawnStack(item, 1, at);
        }
    }

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0) return;
        Type = Register<ZombieAI>("Zombie", "Zombie", "Slow, but it never stops coming", Plugin.ZombieRarity.Value, 4, 2.5f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/zombie", new Color(0.25f, 0.45f, 0.3f), 1f));
        HuskAI.Register();
        DrownedAI.Register();
        BabyZombieAI.Register();
        ChickenJockeyAI.Register();
    }

    /// <summary>The zombie-family body at a scale: a skin, an optional outer layer, a baby's head.</summary>
    public static void BuildZombie(Transform parent, string texture, Color fallback, float scale, string overlay = null, bool baby = false)
    {
        // One model pixel is a sixteenth of a block.
        float k = 0.0625f * BlockWorld.S * scale;
        Biped(parent, k, MaterialOf(texture, fallback), 4, (0, 0), (16, 16), (40, 16), (32, 48), (0, 16), (16, 48));
        if (overlay != null && McAssets.LoadTexture(overlay) != null)
            Variants.Overlay(parent, k, MaterialOf(overlay, new Color(0, 0, 0, 0)), 4, (0, 0), (16, 16), (40, 16), (32, 48), (0, 16), (16, 48));
        if (baby) Variants.Babyish(parent, k);
    }

    private static Material MaterialOf(string texture, Color fallback)
    {
        if (!mats.TryGetValue(texture, out Material m))
            mats[texture] = m = EntityModels.Material("LMC_" + texture.Replace('/', '_'), texture, fallback);
        return m;
    }
}
