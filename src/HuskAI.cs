/*
 * Defines the husk, drowned, baby zombie, baby husk, baby drowned, chicken jockey, stray and
 * bogged, each as a subclass of ZombieAI or SkeletonAI that overrides a few properties and the
 * drop hook. Each class with a Register method stores the EnemyType returned by
 * MinecraftMobAI.Register in static fields. Other variants read those fields from ReplaceWith and
 * DrownsInto, so those hooks return null for any type whose Register has not run yet. Registration
 * is skipped when the matching rarity setting is zero or below.
 */
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The husk is a zombie that lost its skin to the desert: it walks the
/// same way, and what it leaves behind is hunger rather than sickness.
/// </summary>
public class HuskAI : ZombieAI
{
    /// <summary>
    /// Both fields stay null when Register returns early, and ReplaceWith then yields null even on
    /// a hit of the five percent roll.
    /// </summary>
    public static EnemyType Type;
    public static EnemyType BabyType;

    protected override string HeadKey => null; // husks do not burn
    protected override string Sound => "husk";

    protected override void OnHitPlayer(GameNetcodeStuff.PlayerControllerB p)
    {
        // Only the client whose own player was hit applies the hunger effect, so the effect is
        // given once and not on every client.
        if (p == GameNetworkManager.Instance?.localPlayerController)
            Potions.GiveEffect(Potions.Effect.Hunger, 1, 7f);
    }

    /// <summary>
    /// Returns the baby husk type about one time in twenty and null otherwise. BabyHuskAI overrides
    /// this with null, so a baby cannot roll into another baby.
    /// </summary>
    protected override EnemyType ReplaceWith() =>
        Random.value < 0.05f ? BabyType : null;

    /// <summary>
    /// A baby husk maps to the baby zombie type and an adult husk to the adult zombie type, so the
    /// size is kept.
    /// </summary>
    protected override EnemyType DrownsInto =>
        this is BabyHuskAI ? BabyZombieAI.BabyType : ZombieAI.Type;

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0) return;
        var yellowish = new Color(0.55f, 0.5f, 0.35f);
        // The adult and the baby share one texture and tint. The adult passes 17/16 to
        // BuildZombie, while the baby passes 0.5 and the baby flag.
        Type = MinecraftMobAI.Register<HuskAI>("Husk", "Husk",
            "A desert zombie: its hit makes you hungry", 0, 4, 2.7f, 3, 1.6f,
            b => ZombieAI.BuildZombie(b, "entity/zombie/husk", yellowish, 17f / 16f));
        BabyType = MinecraftMobAI.Register<BabyHuskAI>("BabyHusk", "Baby Husk",
            "A baby husk: fast", 0, 4, 1.3f, 3, 1.6f,
            b => ZombieAI.BuildZombie(b, "entity/zombie/husk", yellowish, 0.5f, baby: true));
    }
}

/// <summary>A drowned zombie: the water-dwelling one, in sea green.</summary>
public class DrownedAI : ZombieAI
{
    public static EnemyType Type;
    public static EnemyType BabyType;

    // The water does not carry it along; it just walks there.
    protected override bool FloatsInWater => false;
    // It was born in the water; it has nowhere to drown.
    protected override EnemyType DrownsInto => null;
    public override int ArmorRule => 0;
    protected override string HeadKey => null; // water puts the fire out
    protected override string Sound => "drowned";

    protected override EnemyType ReplaceWith() =>
        Random.value < 0.05f ? BabyType : null;

    protected override void ServerDrops(Vector3 at)
    {
        // Random.Range with integers excludes the upper bound, so this gives 0, 1 or 2 rotten
        // flesh, and a roll of 0 spawns nothing.
        int n = Random.Range(0, 3);
        if (n > 0 && ModItems.ByKey.TryGetValue("rotten_flesh", out var r)) ModItems.ServerSpawnStack(r, n, at);
        // The copper ingot needs a player kill. Its chance grows by two points per looting level,
        // for example 0.11 + 0.02 × 3 = 0.17 at level 3.
        if (KilledByPlayer && Random.value < 0.11f + 0.02f * ModItems.LootingBonus
            && ModItems.ByKey.TryGetValue("copper_ingot", out var c))
        {
            // LootingBonus is set to zero for this one spawn and then restored. Whatever
            // ServerSpawnStack reads from it sees zero for the ingot, and later drops see the
            // original value.
            int l = ModItems.LootingBonus;
            ModItems.LootingBonus = 0;
            ModItems.ServerSpawnStack(c, 1, at);
            ModItems.LootingBonus = l;
        }
    }

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0) return;
        var seagreen = new Color(0.3f, 0.55f, 0.55f);
        Type = MinecraftMobAI.Register<DrownedAI>("Drowned", "Drowned",
            "A drowned zombie", 0, 4, 2.5f, 3, 1.6f,
            b => ZombieAI.BuildZombie(b, "entity/zombie/drowned", seagreen, 1f, "entity/zombie/drowned_outer_layer"));
        BabyType = MinecraftMobAI.Register<BabyDrownedAI>("BabyDrowned", "Baby Drowned",
            "A baby drowned: fast", 0, 4, 1.3f, 3, 1.6f,
            b => ZombieAI.BuildZombie(b, "entity/zombie/drowned", seagreen, 0.5f, "entity/zombie/drowned_outer_layer", baby: true));
    }
}

/// <summary>Baby zombie: a small, fast zombie.</summary>
public class BabyZombieAI : ZombieAI
{
    public static EnemyType BabyType;

    protected override float ChaseSpeed => 6.4f;
    protected override int Xp => 12;

    /// <summary>
    /// Rolls a chicken jockey one time in twenty. This is null when ChickenJockeyAI.Register
    /// skipped because the chicken rarity is zero or below.
    /// </summary>
    protected override EnemyType ReplaceWith() =>
        Random.value < 0.05f ? ChickenJockeyAI.Type : null;

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0) return;
        BabyType = MinecraftMobAI.Register<BabyZombieAI>("BabyZombie", "Baby Zombie",
            "A baby zombie: fast", 0, 4, 1.3f, 3, 1.6f,
            b => ZombieAI.BuildZombie(b, "entity/zombie/zombie", new Color(0.25f, 0.45f, 0.3f), 0.5f, baby: true));
    }
}

/// <summary>Baby husk: the fast desert zombie.</summary>
public class BabyHuskAI : HuskAI
{
    protected override float ChaseSpeed => 6.4f;
    protected override int Xp => 12;
    /// <summary>
    /// Null, so a baby husk is never swapped for another type.
    /// </summary>
    protected override EnemyType ReplaceWith() => null;
}

/// <summary>Baby drowned: the fast water zombie.</summary>
public class BabyDrownedAI : DrownedAI
{
    protected override float ChaseSpeed => 6.4f;
    // Born in the water: it has nowhere to drown.
    protected override EnemyType DrownsInto => null;
    protected override int Xp => 12;
    protected override EnemyType ReplaceWith() => null;
}

/// <summary>A baby zombie riding a chicken. Kill it and a chicken
/// runs off.</summary>
public class ChickenJockeyAI : BabyZombieAI
{
    public static EnemyType Type;
    public static int LavaChickenDiscs; // dev: lava discs jockeys have dropped

    protected override EnemyType DrownsInto => null;
    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        // The baby zombie's own drops come first, and the disc and chicken are added on top.
        base.ServerDrops(at);
        if (KilledByPlayer)
        {
            // Killed by a player, it drops a lava-chicken record.
            ModItems.ServerSpawnPlainKeyedOrStack("music_disc_lava_chicken", at);
            LavaChickenDiscs++;
        }
        if (ChickenAI.Type == null) return;
        // Opens a one-second window before the spawn call. Variants.Replace does the same for
        // spawns that are not natural.
        MobSpawns.DevSpawnUntil = Time.time + 1f;
        // The chicken appears where the jockey died, facing a random yaw between 0 and 360
        // degrees.
        RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, ChickenAI.Type);
    }

    public static void Register()
    {
        // A jockey needs both the zombie and the chicken to be enabled, because it is built from
        // both models.
        if (Plugin.ZombieRarity.Value <= 0 || Plugin.ChickenRarity.Value <= 0) return;
        Type = MinecraftMobAI.Register<ChickenJockeyAI>("ChickenJockey", "Chicken Jockey",
            "A baby zombie on a chicken", 0, 4, 1.6f, 2, 1.6f, BuildJockey);
    }

    private static void BuildJockey(Transform parent)
    {
        ChickenAI.BuildModel(parent);
        var rider = new GameObject("Rider").transform;
        rider.SetParent(parent, false);
        // k is one sixteenth of BlockWorld.S, so the rider sits six model pixels above the chicken
        // root and half a pixel back.
        float k = 0.0625f * BlockWorld.S;
        rider.localPosition = new Vector3(0, 6 * k, -0.5f * k);
        // The rider is built as a baby zombie, and Sitting then bends its legs forward and raises
        // its arms.
        ZombieAI.BuildZombie(rider, "entity/zombie/zombie", new Color(0.25f, 0.45f, 0.3f), 0.5f, baby: true);
        Variants.Sitting(rider);
    }
}

/// <summary>
/// The stray: the cold-climate skeleton. It shoots slowness.
/// </summary>
public class StrayAI : SkeletonAI
{
    public static EnemyType Type;

    protected override string HeadKey => null;
    protected override string Sound => "stray";
    protected override Potions.Effect ArrowEffect => Potions.Effect.Slowness;

    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        base.ServerDrops(at);
        // This adds a slowness arrow on half of player kills. If the item key is not registered,
        // that arrow is simply skipped.
        if (KilledByPlayer && Random.value < 0.5f && ModItems.ByKey.TryGetValue("arrow_slowness", out var a))
            ModItems.ServerSpawnStack(a, 1, at);
    }

    public static void Register()
    {
        if (Plugin.SkeletonRarity.Value <= 0) return;
        var pale = new Color(0.7f, 0.75f, 0.78f);
        Type = MinecraftMobAI.Register<StrayAI>("Stray", "Stray", "A snowy skeleton: its arrows slow you",
            0, 4, 2.5f, 3, 1.8f,
            b => SkeletonAI.BuildSkeleton(b, "entity/skeleton/stray", pale, "entity/skeleton/stray_overlay"));
    }
}

/// <summary>
/// The bogged: the swamp skeleton. It shoots poison.
/// </summary>
public class BoggedAI : SkeletonAI
{
    public static EnemyType Type;

    protected override string HeadKey => null;
    protected override string Sound => "bogged";
    protected override Potions.Effect ArrowEffect => Potions.Effect.Poison;

    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        base.ServerDrops(at);
        // This adds a poison arrow on half of player kills. If the item key is not registered,
        // that arrow is skipped.
        if (KilledByPlayer && Random.value < 0.5f && ModItems.ByKey.TryGetValue("arrow_poison", out var a))
            ModItems.ServerSpawnStack(a, 1, at);
    }

    public static void Register()
    {
        if (Plugin.SkeletonRarity.Value <= 0) return;
        var mossy = new Color(0.45f, 0.5f, 0.35f);
        Type = MinecraftMobAI.Register<BoggedAI>("Bogged", "Bogged", "A swamp skeleton: its arrows poison",
            0, 4, 2.5f, 3, 1.8f,
            b => SkeletonAI.BuildSkeleton(b, "entity/skeleton/bogged", mossy, "entity/skeleton/bogged_overlay"));
    }
}
