/*
 * Defines desert, water, snowy, swamp, baby and jockey variants of the zombie, skeleton and spider
 * mobs. Each class overrides members of its base AI, such as sound, chase speed, xp, arrow effect,
 * the on-hit hook, drops and ReplaceWith. Static Register methods store an EnemyType built by
 * MinecraftMobAI.Register with a model-building lambda, and they return early when the governing
 * config rarity is zero or less. ReplaceWith can name another variant's static type, and a null
 * type there means no swap. Jockey drops spawn the mount or rider as a separate enemy when that
 * enemy's type is registered.
 */
using GameNetcodeStuff;

namespace LethalMinecraft;

using Unity.Netcode;
using UnityEngine;
using static Potions;

/// <summary>
/// Desert variant of the zombie: its hits make the local player hungry.
/// </summary>
public class HuskAI : ZombieAI
{
    /// <summary>
    /// Both fields stay null when ZombieRarity disables zombies, and ReplaceWith then returns null
    /// whatever the roll.
    /// </summary>
    public static EnemyType Type, BabyType;

    protected override string HeadKey => null;
    protected override string Sound => "husk";

    /// <summary>
    /// The comparison limits the effect to the client whose own player was hit, so other clients
    /// watching the same hit do nothing.
    /// </summary>
    protected override void OnHitPlayer(GameNetcodeStuff.PlayerControllerB p)
    {
        if (p == GameNetworkManager.Instance?.localPlayerController)
        {
            GiveEffect(Effect.Hunger, 1, 7f);
        }
    }

    /// <summary>
    /// Random.value lies in [0,1], so below 0.05 is a 5% chance. BabyHuskAI overrides this to null,
    /// so a baby never swaps again.
    /// </summary>
    protected override EnemyType ReplaceWith() => Random.value < 0.05f ? BabyType : null;

    public static void Register()
    {
        // Shares the zombie rarity setting, so disabling zombies removes both husk types too.
        if (Plugin.ZombieRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<HuskAI>("Husk", "Husk", "A desert zombie: its hit makes you hungry", 0, 4, 2.7f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/husk", new Color(0.55f, 0.5f, 0.35f), 1.0625f, null, false));
        BabyType = MinecraftMobAI.Register<BabyHuskAI>("BabyHusk", "Baby Husk", "A baby husk: fast", 0, 4, 1.3f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/husk", new Color(0.55f, 0.5f, 0.35f), 0.5f, null, true));
    }
}

/// <summary>
/// Drowned zombie with its own sound and textures and no on-hit effect. Its drops override the base
/// drops entirely.
/// </summary>
public class DrownedAI : ZombieAI
{
    public static EnemyType Type, BabyType;

    protected override string HeadKey => null;
    protected override string Sound => "drowned";

    protected override EnemyType ReplaceWith() => Random.value < 0.05f ? BabyType : null;

    protected override void ServerDrops(Vector3 at)
    {
        // The integer Random.Range excludes its maximum, so n is 0, 1 or 2. At 0 nothing drops.
        int n = Random.Range(0, 3);
        // When no item is registered under this key, the drowned drops nothing, because
        // base.ServerDrops is not called.
        if (n > 0 && ModItems.ByKey.TryGetValue("rotten_flesh", out Item rotten))
        {
            ModItems.ServerSpawnStack(rotten, n, at);
        }
    }

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<DrownedAI>("Drowned", "Drowned", "A drowned zombie", 0, 4, 2.5f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/drowned", new Color(0.3f, 0.55f, 0.55f), 1f, "entity/zombie/drowned_outer_layer", false));
        BabyType = MinecraftMobAI.Register<BabyDrownedAI>("BabyDrowned", "Baby Drowned", "A baby drowned: fast", 0, 4, 1.3f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/drowned", new Color(0.3f, 0.55f, 0.55f), 0.5f, "entity/zombie/drowned_outer_layer", true));
    }
}

/// <summary>
/// Baby zombies: quite fast, with a small chance to come as a chicken jockey.
/// </summary>
public class BabyZombieAI : ZombieAI
{
    public static EnemyType BabyType;

    /// <summary>
    /// The same 6.4 chase speed and 12 xp are repeated in BabyHuskAI and BabyDrownedAI.
    /// </summary>
    protected override float ChaseSpeed => 6.4f;
    protected override int Xp => 12;
    /// <summary>
    /// ChickenJockeyAI.Type is null when chickens are disabled, so the 5% roll then yields no swap.
    /// </summary>
    protected override EnemyType ReplaceWith() => Random.value < 0.05f ? ChickenJockeyAI.Type : null;

    public static void Register()
    {
        if (Plugin.ZombieRarity.Value <= 0)
        {
            return;
        }
        BabyType = MinecraftMobAI.Register<BabyZombieAI>("BabyZombie", "Baby Zombie", "A baby zombie: fast", 0, 4, 1.3f, 3, 1.6f,
            b => BuildZombie(b, "entity/zombie/zombie", new Color(0.25f, 0.45f, 0.3f), 0.5f, null, true));
    }
}

/// <summary>Baby husk: fast, and never replaced by anything else.</summary>
public class BabyHuskAI : HuskAI
{
    protected override float ChaseSpeed => 6.4f;
    protected override int Xp => 12;
    protected override EnemyType ReplaceWith() => null;
}

/// <summary>
/// Inherits DrownedAI's drops, so it too drops 0–2 rotten flesh.
/// </summary>
public class BabyDrownedAI : DrownedAI
{
    protected override float ChaseSpeed => 6.4f;
    protected override int Xp => 12;
    protected override EnemyType ReplaceWith() => null;
}

/// <summary>
/// Chicken jockey: a baby zombie riding a chicken. When it dies, the chicken is left behind.
/// </summary>
public class ChickenJockeyAI : BabyZombieAI
{
    public static EnemyType Type;

    /// <summary>
    /// Without this override the jockey would inherit BabyZombieAI's 5% roll and could turn into
    /// another jockey.
    /// </summary>
    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        // The rider's zombie drops come first, then the chicken is spawned at the same point with
        // a random yaw.
        base.ServerDrops(at);
        if (ChickenAI.Type != null)
        {
            // Sets MobSpawns.DevSpawnUntil one second ahead right before spawning. SpiderJockeyAI
            // does the same before spawning its skeleton.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, ChickenAI.Type);
        }
    }

    public static void Register()
    {
        // Needs both zombies and chickens enabled.
        if (Plugin.ZombieRarity.Value <= 0 || Plugin.ChickenRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<ChickenJockeyAI>("ChickenJockey", "Chicken Jockey", "A baby zombie on a chicken", 0, 4, 1.6f, 2, 1.6f, BuildJockey);
    }

    static void BuildJockey(Transform parent)
    {
        ChickenAI.BuildModel(parent);
        Transform rider = new GameObject("Rider").transform;
        rider.SetParent(parent, false);
        // k is one model pixel, 1/16 of BlockWorld.S. With S = 1 the rider sits 0.375 up and
        // 0.03125 back.
        float k = 0.0625f * BlockWorld.S;
        rider.localPosition = new Vector3(0, 6f * k, -0.5f * k);
        // BuildZombie must run before Sitting, which looks up the LegL, LegR, ArmL and ArmR
        // children this call creates.
        BuildZombie(rider, "entity/zombie/zombie", new Color(0.25f, 0.45f, 0.3f), 0.5f, null, true);
        // Legs and arms forward, as if riding
        Variants.Sitting(rider);
    }
}

/// <summary>Snowy variant: arrows that slow.</summary>
public class StrayAI : SkeletonAI
{
    public static EnemyType Type;

    protected override string HeadKey => null;
    protected override string Sound => "stray";
    /// <summary>
    /// Passed to the base skeleton's arrows in place of its own effect.
    /// </summary>
    protected override Effect ArrowEffect => Effect.Slowness;
    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        // Keeps the normal skeleton drops and adds a 50% chance of one slowness arrow.
        base.ServerDrops(at);
        if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("arrow_slowness", out Item arrow))
        {
            ModItems.ServerSpawnStack(arrow, 1, at);
        }
    }

    public static void Register()
    {
        if (Plugin.SkeletonRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<StrayAI>("Stray", "Stray", "A snowy skeleton: its arrows slow you", 0, 4, 2.5f, 3, 1.8f,
            b => BuildSkeleton(b, "entity/skeleton/stray", new Color(0.7f, 0.75f, 0.78f), "entity/skeleton/stray_overlay"));
    }
}

/// <summary>Swamp variant: arrows that poison.</summary>
public class BoggedAI : SkeletonAI
{
    public static EnemyType Type;

    protected override string HeadKey => null;
    protected override string Sound => "bogged";
    protected override Effect ArrowEffect => Effect.Poison;
    protected override EnemyType ReplaceWith() => null;

    protected override void ServerDrops(Vector3 at)
    {
        base.ServerDrops(at);
        if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("arrow_poison", out Item arrow))
        {
            ModItems.ServerSpawnStack(arrow, 1, at);
        }
    }

    public static void Register()
    {
        if (Plugin.SkeletonRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<BoggedAI>("Bogged", "Bogged", "A swamp skeleton: its arrows poison", 0, 4, 2.5f, 3, 1.8f,
            b => BuildSkeleton(b, "entity/skeleton/bogged", new Color(0.45f, 0.5f, 0.35f), "entity/skeleton/bogged_overlay"));
    }
}

/// <summary>
/// Spider jockey: a skeleton riding a spider. While the spider chases, the rider
/// shoots arrows at the target when it has a clear line of sight; when it dies,
/// the skeleton is left behind.
/// </summary>
public class SpiderJockeyAI : SpiderAI
{
    public static EnemyType Type;

    protected override EnemyType ReplaceWith() => null;

    /// <summary>
    /// Compared against Time.time, so the initial 2 only holds shots back in the first two seconds
    /// after startup. Each shot then pushes it 1.8–3 seconds ahead.
    /// </summary>
    float nextShot = 2f;

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // Only the server shoots, and only for a live spider chasing a target once the cooldown
        // has passed.
        if (isEnemyDead || !IsServer || targetPlayer == null || currentBehaviourStateIndex != (int)State.chasing ||
            Time.time < nextShot)
        {
            return;
        }
        // The shot origin is 2.1 up and 0.3 forward from the spider's root.
        Vector3 eye = transform.position + Vector3.up * 2.1f + transform.forward * 0.3f;
        // The 16-unit range is measured to the target's root, while the sight line below goes to
        // its camera.
        if (Vector3.Distance(eye, targetPlayer.transform.position) > 16f)
        {
            return;
        }
        // Any hit on colliders, rooms, default or block-solid geometry cancels the shot, with
        // triggers ignored. The cooldown is untouched, so it retries next interval.
        if (Physics.Linecast(eye, targetPlayer.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
        {
            return;
        }
        nextShot = Time.time + Random.Range(1.8f, 3f);
        // Aims half a unit below the camera plus a random offset of up to 0.4, so shots scatter.
        Vector3 aim = targetPlayer.gameplayCamera.transform.position + Vector3.down * 0.5f + Random.insideUnitSphere * 0.4f;
        BlockNet.ServerArrow(eye, Arrow.Aim(eye, aim), NoLeash, 0);
    }

    protected override void ServerDrops(Vector3 at)
    {
        base.ServerDrops(at);
        if (SkeletonAI.Type != null)
        {
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            // The skeleton keeps the spider's yaw.
            RoundManager.Instance.SpawnEnemyGameObject(at, transform.eulerAngles.y, -1, SkeletonAI.Type);
        }
    }

    /// <summary>Same spider, with a skeleton riding on it.</summary>
    public static void Register()
    {
        // Needs both spiders and skeletons enabled.
        if (Plugin.SpiderRarity.Value <= 0 || Plugin.SkeletonRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<SpiderJockeyAI>("SpiderJockey", "Spider Jockey", "A skeleton riding a spider", 0, 4, 2.4f, 2, 2.2f, BuildJockey);
    }

    /// <summary>The spider's own build, with a skeleton laid on the back and over the legs like a rider.</summary>
    static void BuildJockey(Transform parent)
    {
        SpiderAI.BuildModel(parent);
        Transform rider = new GameObject("Rider").transform;
        rider.SetParent(parent, false);
        // k and K are the pixel size scaled by 0.8 and 0.9. With S = 1, k = 0.05 and K = 0.05625,
        // giving y = 0.65 − 0.675 = −0.025 and z = −0.35.
        float k = 0.0625f * BlockWorld.S * 0.8f, K = 0.0625f * BlockWorld.S * 0.9f;
        rider.localPosition = new Vector3(0, 13f * k - 12f * K, -7f * k);
        SkeletonAI.BuildSkeleton(rider, "entity/skeleton/skeleton", new Color(0.8f, 0.8f, 0.78f), null);
        // Legs and arms forward, as if riding
        Variants.Sitting(rider);
    }
}
