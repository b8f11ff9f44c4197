/*
 * Tracks potion effects, burning, knockback and tosses on enemies, with all of the timing done on
 * the server. The static entry points (the HitEnemy postfix for sword enchantments, Apply, Ignite,
 * Knock, Pull and Toss) find or attach a MobEffects component through Of and set timers in its
 * fields. Update turns those timers into periodic damage, healing, agent movement and vertical
 * offset, and sends the swirl color whenever it changes. LateUpdate scales the agent's speed for
 * Slowness and Swiftness and restores it once they end. The component destroys itself once its
 * enemy is gone or dead.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Potion effects on living mobs: Undead = Skeleton, Zombified Piglin, Wither Skeleton, Zombie, Phantom;
// Arthropod = Spider, Endermite.
// Runtime state lives on a component added to the enemy. LateUpdate runs after the agent step, so the speed
// multiplier holds; base speed is captured again whenever something else moved it.
[HarmonyPatch]
public class MobEffects : MonoBehaviour
{
    public static int Applied;
    public static int Burned, Knocked, Tossed;
    private EnemyAI ai;
    private int maxHp;
    private float poisonAcc, witherAcc, regenAcc;
    private float poisonT, witherT, regenT;
    private uint shownColor;
    private float tossV, tossLift;
    private float fireUntil, fireAcc, fireT;
    private float knockLeft, knockSpeed;
    private Vector3 knockDir;
    /// <summary>
    /// Holds each effect's level and the Time.time at which it ends; expired entries stay until
    /// Update clears them.
    /// </summary>
    private readonly Dictionary<Potions.Effect, (int level, float until)> active = new Dictionary<Potions.Effect, (int level, float until)>();
    /// <summary>
    /// Both are -1 while no speed change is in force; lastSet is the speed last written here and
    /// shows whether other code has changed it since.
    /// </summary>
    private float baseSpeed = -1f, lastSet = -1f;

    public static bool Undead(EnemyAI e) => e is ZombieAI || e is SkeletonAI || e is WitherSkeletonAI || e is ZombifiedPiglinAI || e is PhantomAI;

    public static bool Arthropod(EnemyAI e) => e is SpiderAI || e is EndermiteAI;

    public static bool FireImmune(EnemyAI e) =>
        e is BlazeAI || e is GhastAI || (e is MagmaCubeAI && !(e is SlimeAI)) || e is WitherSkeletonAI || e is ZombifiedPiglinAI || e is BoatAI || e is MinecartAI;

    [HarmonyPatch(typeof(EnemyAI), "HitEnemy")] [HarmonyPostfix]
    static void AfterHit(EnemyAI __instance, int force, PlayerControllerB playerWhoHit)
    {
        // Only server-side hits with positive force from a player are considered, and only if that
        // player holds a sword.
        if (!BlockNet.IsServer || __instance == null || __instance.isEnemyDead || playerWhoHit == null || force <= 0) return;
        if (!(playerWhoHit.currentlyHeldObjectServer is ToolItem held) || held.Kind != ToolKind.Sword) return;
        int fire = Enchants.Level(held.Ench, EnchKind.FireAspect), knock = Enchants.Level(held.Ench, EnchKind.Knockback), bane = Enchants.Level(held.Ench, EnchKind.BaneOfArthropods);
        if (fire <= 0 && knock <= 0 && bane <= 0) return;
        // Fire Aspect burns for 4 seconds per level, e.g. 8 seconds at level 2.
        if (fire > 0) Ignite(__instance, 4f * fire);
        // Knockback pushes along the line from the player to the enemy.
        if (knock > 0) Knock(__instance, __instance.transform.position - playerWhoHit.transform.position, knock);
        // Bane of Arthropods applies Slowness 4 only to spiders and endermites, for 1 second plus
        // up to 0.5 s per level; in LateUpdate Slowness 4 leaves 40% speed.
        if (bane > 0 && Arthropod(__instance)) Apply(__instance, new Potions.Def { Effect = Potions.Effect.Slowness, Level = 4, Seconds = 1f + UnityEngine.Random.Range(0f, 0.5f * bane) }, 1f, playerWhoHit);
    }

    public static void Ignite(EnemyAI e, float seconds)
    {
        if (!BlockNet.IsServer || e == null || e.isEnemyDead || FireImmune(e)) return;
        MobEffects fx = Of(e);
        // Only extends the burn; a shorter ignite never cuts an existing one short.
        fx.fireUntil = Mathf.Max(fx.fireUntil, Time.time + seconds);
        Burned++;
    }

    public static void Knock(EnemyAI e, Vector3 dir, int level)
    {
        if (!BlockNet.IsServer || e == null || e.isEnemyDead || level <= 0) return;
        MobEffects fx = Of(e);
        dir.y = 0f;
        // The push is horizontal only; a near-zero direction falls back to the enemy's own facing.
        fx.knockDir = dir.sqrMagnitude > 0.001f ? dir.normalized : e.transform.forward;
        fx.knockLeft = 0.4f;
        // Over the 0.4 s window this covers 2.5 × BlockWorld.S per level.
        fx.knockSpeed = 6.25f * level * BlockWorld.S;
        Knocked++;
    }

    public static void Pull(EnemyAI e, Vector3 dir, float blocks)
    {
        if (!BlockNet.IsServer || e == null || e.isEnemyDead || blocks <= 0f) return;
        MobEffects fx = Of(e);
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.001f) return;
        fx.knockDir = dir.normalized;
        fx.knockLeft = 0.4f;
        // The speed is set so the 0.4 s window covers the requested distance, capped at 8 blocks;
        // e.g. 3 blocks gives 7.5 × BlockWorld.S per second.
        fx.knockSpeed = Mathf.Min(blocks, 8f) * BlockWorld.S / 0.4f;
    }

    public static void Toss(EnemyAI e, float blocksPerSecond = 8f)
    {
        if (!BlockNet.IsServer || e == null || e.isEnemyDead) return;
        MobEffects fx = Of(e);
        // A new toss is ignored while the mob is still in the air.
        if (fx.tossLift > 0f) return;
        fx.tossV = blocksPerSecond * BlockWorld.S;
        Tossed++;
    }

    public float TossLift => tossLift;

    public bool Burning => Time.time < fireUntil;

    public static MobEffects Of(EnemyAI e)
    {
        if (e == null) return null;
        MobEffects fx = e.GetComponent<MobEffects>();
        if (fx == null)
        {
            fx = e.gameObject.AddComponent<MobEffects>();
            fx.ai = e;
            // Healing is capped at the HP the enemy had when the component was first attached.
            fx.maxHp = Mathf.Max(1, e.enemyHP);
        }
        return fx;
    }

    public static void Apply(EnemyAI e, Potions.Def d, float share, PlayerControllerB from)
    {
        if (!BlockNet.IsServer || e == null || e.isEnemyDead || d == null || d.Effect == Potions.Effect.None || share <= 0f) return;
        MobEffects fx = Of(e);
        bool undead = Undead(e);
        if (d.Effect == Potions.Effect.InstantHealth || d.Effect == Potions.Effect.InstantDamage)
        {
            // Instant effects are reversed on undead: Instant Health harms them and Instant Damage
            // heals them.
            bool harm = (d.Effect == Potions.Effect.InstantDamage) != undead;
            // Scales a base of 6 (harm) or 4 (heal) by 2^(level-1) and by share, then divides by
            // 5; e.g. Instant Damage 2 at full share gives 6*2/5 = 2.4, which rounds to 2. At
            // least 1 point is always dealt or healed.
            float amount = (harm ? 6f : 4f) * (1 << (d.Level - 1)) * share / 5f;
            if (harm) e.HitEnemy(Mathf.Max(1, Mathf.RoundToInt(amount)), from, true);
            else e.enemyHP = Mathf.Min(fx.maxHp, e.enemyHP + Mathf.Max(1, Mathf.RoundToInt(amount)));
            Applied++;
            return;
        }
        // Undead ignore Poison and Regeneration.
        if (undead && (d.Effect == Potions.Effect.Poison || d.Effect == Potions.Effect.Regeneration)) return;
        float until = Time.time + d.Seconds * share;
        // An entry that is still active wins if its level is higher, or if its level is equal and
        // it ends later; in any other case the new effect replaces it.
        if (fx.active.TryGetValue(d.Effect, out (int level, float until) cur) && cur.until > Time.time)
            if (cur.level > d.Level || (cur.level == d.Level && cur.until > until)) return;
        fx.active[d.Effect] = (d.Level, until);
        Applied++;
    }

    /// <summary>
    /// Returns 0 for an effect that is missing or has expired.
    /// </summary>
    public int Level(Potions.Effect e) => active.TryGetValue(e, out (int level, float until) cur) && cur.until > Time.time ? cur.level : 0;

    public string Describe() =>
        string.Join(" ", active.Where(a => a.Value.until > Time.time).Select(a => $"{a.Key}{a.Value.level}:{a.Value.until - Time.time:F0}s"))
        + (Burning ? $" Fire:{fireUntil - Time.time:F0}s" : "");

    void Update()
    {
        // Clients only run the self-destruct check; all ticking happens on the server.
        if (ai == null || ai.isEnemyDead || !BlockNet.IsServer)
        {
            if (ai == null || ai.isEnemyDead) Destroy(this);
            return;
        }
        float dt = Time.deltaTime;
        int poison = Level(Potions.Effect.Poison);
        if (poison > 0 && (poisonT -= dt) <= 0f)
        {
            // Poison ticks every 1.25/level seconds and adds 0.2 damage per tick, so at level 1 it
            // costs 1 HP every 6.25 s, and it never takes the last point.
            poisonT = 1.25f / poison;
            if (ai.enemyHP > 1) Hurt(ref poisonAcc, 0.2f, true);
        }
        int wither = Level(Potions.Effect.Wither);
        if (wither > 0 && (witherT -= dt) <= 0f)
        {
            // Wither ticks every 2/level seconds at 0.2 damage per tick, i.e. 1 HP per 10 s at
            // level 1, and unlike poison it can kill.
            witherT = 2f / wither;
            Hurt(ref witherAcc, 0.2f, false);
        }
        if (Burning && (fireT -= dt) <= 0f)
        {
            // Burning deals 1 HP every 5 seconds.
            fireT = 1f;
            Hurt(ref fireAcc, 0.2f, false);
        }
        // Knockback only moves the agent while it is on the NavMesh; until then knockLeft is kept.
        if (knockLeft > 0f && ai.agent != null && ai.agent.enabled && ai.agent.isOnNavMesh)
        {
            knockLeft -= dt;
            ai.agent.Move(knockDir * knockSpeed * dt);
        }
        if ((tossV != 0f || tossLift > 0f) && ai.agent != null)
        {
            float lift = tossLift + tossV * dt;
            // Gravity is 32 × BlockWorld.S per second squared; on landing the lift is clamped to 0
            // and the toss ends.
            tossV -= 32f * BlockWorld.S * dt;
            if (lift <= 0f) { lift = 0f; tossV = 0f; }
            // Only the change in lift is added, so other changes to baseOffset are kept.
            ai.agent.baseOffset += lift - tossLift;
            tossLift = lift;
        }
        int regen = Level(Potions.Effect.Regeneration);
        if (regen > 0 && (regenT -= dt) <= 0f)
        {
            // Regeneration heals 1 HP per 12.5 s at level 1 and never goes above maxHp.
            regenT = 2.5f / regen;
            regenAcc += 0.2f;
            if (regenAcc >= 1f)
            {
                regenAcc--;
                ai.enemyHP = Mathf.Min(maxHp, ai.enemyHP + 1);
            }
        }
        // Adds flag 0x2000000 while burning; the value is sent only when it changes.
        uint color = Potions.SwirlColor(active.Where(a => a.Value.until > Time.time).Select(a => (a.Key, a.Value.level))) | (Burning ? 0x2000000u : 0u);
        if (color != shownColor)
        {
            shownColor = color;
            BlockNet.ServerMobSwirl(ai.NetworkObjectId, color);
        }
        // Expired entries are cleared only after LateUpdate has restored the speed and set
        // baseSpeed back to -1.
        if (active.Count > 0 && active.All(a => a.Value.until <= Time.time) && baseSpeed < 0f) active.Clear();
    }

    private void Hurt(ref float acc, float amount, bool keepOne)
    {
        acc += amount;
        if (acc < 1f) return;
        acc -= 1f;
        // The accumulated damage is used up even when keepOne blocks the hit.
        if (keepOne && ai.enemyHP <= 1) return;
        ai.HitEnemy(1, null, false);
    }

    void LateUpdate()
    {
        if (ai == null || ai.agent == null || !BlockNet.IsServer) return;
        int slow = Level(Potions.Effect.Slowness), swift = Level(Potions.Effect.Swiftness);
        if (slow == 0 && swift == 0)
        {
            // Restores the base speed only if the agent still has the speed written here; if other
            // code changed it, that value stays.
            if (baseSpeed >= 0f && Mathf.Abs(ai.agent.speed - lastSet) < 0.001f) ai.agent.speed = baseSpeed;
            baseSpeed = lastSet = -1f;
            return;
        }
        // Captures the base again whenever the current speed no longer matches the last value set.
        if (baseSpeed < 0f || Mathf.Abs(ai.agent.speed - lastSet) > 0.001f) baseSpeed = ai.agent.speed;
        // e.g. Slowness 2 with Swiftness 1 gives 0.7 * 1.2 = 0.84; Slowness 7 or higher stops the
        // agent.
        float factor = Mathf.Max(0f, 1f - 0.15f * slow) * (1f + 0.2f * swift);
        lastSet = baseSpeed * factor;
        ai.agent.speed = lastSet;
    }
}
