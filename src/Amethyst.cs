/*
 * Gives amethyst blocks their behaviour: it maps bud stages to block definitions and sizes,
 * decides what broken or exploded clusters drop, plays chimes for projectile hits and footsteps,
 * and grows buds out of budding amethyst. ServerTick picks budding blocks at random, and
 * RandomTick sends a set operation to all clients for each new or larger bud. StepChime is a
 * Harmony postfix on the player's Update. It keeps per-player movement state in a dictionary and
 * plays the chime only on the local client.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

[HarmonyPatch]
public static class Amethyst
{
    // SMALL → MEDIUM → LARGE → CLUSTER; Size gives their heights and widths
    // (vanilla: 3_8, 4_10, 5_10, 7_10 pixels)
    public static BlockDef BudOf(int stage) => stage switch
    {
        <= 0 => Blocks.SmallAmethystBud,
        1 => Blocks.MediumAmethystBud,
        2 => Blocks.LargeAmethystBud,
        _ => Blocks.AmethystCluster,
    };
    /// <summary>
    /// Returns -1 for null and for every block that is not a bud. IsAmethyst, DropsNothing and
    /// RandomTick rely on that value.
    /// </summary>
    public static int StageOf(BlockDef d) => d == null ? -1
        : d == Blocks.SmallAmethystBud ? 0 : d == Blocks.MediumAmethystBud ? 1
        : d == Blocks.LargeAmethystBud ? 2 : d == Blocks.AmethystCluster ? 3 : -1;
    /// <summary>
    /// Any block that is not a stage 0 to 2 bud falls to the cluster size, including the -1 case.
    /// </summary>
    public static (float h, float w) Size(BlockDef d) => StageOf(d) switch
    {
        0 => (3f, 8f), 1 => (4f, 10f), 2 => (5f, 10f), _ => (7f, 10f),
    };
    // only the solid blocks ring when stepped on
    public static bool Chimes(BlockDef d) => d != null
        && (d == Blocks.AmethystBlock || d == Blocks.BuddingAmethyst);
    public static bool IsAmethyst(BlockDef d) => Chimes(d) || StageOf(d) >= 0;
    /// <summary>
    /// Budding amethyst and the stages 0 to 2 drop nothing. The cluster (stage 3) and the plain
    /// amethyst block are left out.
    /// </summary>
    public static bool DropsNothing(BlockDef d) => d != null
        && (d == Blocks.BuddingAmethyst || (StageOf(d) >= 0 && StageOf(d) < 3));
    public static bool PistonPops(BlockDef d) => d != null && d == Blocks.BuddingAmethyst;

    // A pickaxed cluster yields four shards at the block. Server-only: the
    // spawned items are synced to every client.
    public static bool ServerClusterDrop(BlockData d, Vector3 at, PlayerControllerB breaker)
    {
        if (d.Def != Blocks.AmethystCluster)
        {
            return false;
        }
        // A null breaker, or one holding no ToolItem, ends up with a null tool and returns false.
        var tool = breaker != null
            ? breaker.currentlyHeldObjectServer as ToolItem
            : null;
        if (tool == null || tool.Kind != ToolKind.Pickaxe
            || !ModItems.ByKey.TryGetValue(ShardKey, out Item shard))
        {
            return false;
        }
        // Returning true tells the caller that the cluster's drop has been handled.
        ModItems.ServerSpawnStack(shard, 4, at);
        return true;
    }

    // An exploded cluster rolls twice for a shard, less likely the wider the blast
    public static bool ServerClusterExploded(BlockDef d, Vector3 at, float radiusBlocks)
    {
        if (d != Blocks.AmethystCluster)
        {
            return false;
        }
        var n = 0;
        // Each roll succeeds with a chance of 1/radius, and any radius below 1 is clamped to 1.
        // For example, a radius of 4 gives 0.25 per roll, so about half a shard on average, while
        // a radius of 0.5 always gives two shards.
        for (var i = 0; i < 2; i++)
        {
            if (Random.value <= 1f / Mathf.Max(1f, radiusBlocks))
            {
                n++;
            }
        }
        if (n > 0 && ModItems.ByKey.TryGetValue(ShardKey, out Item shard))
        {
            ModItems.ServerSpawnStack(shard, n, at);
        }
        // Returns true even when both rolls fail, so the cluster is still treated as handled.
        return true;
    }

    public const string ShardKey = "amethyst_shard";

    // Shots into amethyst ring for everyone.
    public static bool ServerProjectileHit(BlockKey k, BlockDef d)
    {
        if (!IsAmethyst(d))
        {
            return false;
        }
        // The pitch falls between 0.5 and 1.7.
        BlockNet.ServerSound(BlockWorld.Instance.WorldCenter(k),
            "amethyst.chime", 0.5f + Random.value * 1.2f, ChimeVolume);
        return true;
    }

    // --- growth -------------------------------------------------------

    // Budding amethyst's random tick: each budding block is picked on average
    // once every 68.27s, then grows one time in five.
    public static int Grown;
    /// <summary>
    /// Each call picks a budding block with chance dt/RandomTickSeconds, so the average gap between
    /// picks is RandomTickSeconds, whatever the frame rate.
    /// </summary>
    public static void ServerTick(float dt)
    {
        var world = BlockWorld.Instance;
        if (world == null || Blocks.BuddingAmethyst == null)
        {
            return;
        }
        // The matches are gathered in a reused list first, so the set operations happen only after
        // the loop over world.Blocks has finished.
        ticked.Clear();
        foreach (var p in world.Blocks)
        {
            if (p.Value.Data.Def == Blocks.BuddingAmethyst
                && Random.value < dt / GeodeGen.RandomTickSeconds)
            {
                ticked.Add(p.Key);
            }
        }
        foreach (var k in ticked)
        {
            RandomTick(k);
        }
    }
    static readonly List<BlockKey> ticked = new();

    static void RandomTick(BlockKey k)
    {
        var world = BlockWorld.Instance;
        // Only one pick in GrowthChance goes on to try growing.
        if (Random.Range(0, GeodeGen.GrowthChance) != 0)
        {
            return;
        }
        // Picks one of the six neighbouring cells, and that direction also becomes the bud's
        // facing.
        var b = GeodeGen.DirectionOrder[Random.Range(0, 6)];
        var cell = k.Offset(b);
        var occupant = world.Get(cell);
        // an undug hollow geode cell counts as carved space
        var carve = cell.Frame == 0 && cell.YOff == Ground.GridYOff
            && Geodes.IsHollow(cell.Pos) && !Ground.IsDug(cell.Pos);
        // an empty cell that is neither carved nor undug ground
        var aerial = occupant == null && !carve && !Ground.IsUndugGround(cell)
            && (cell.Frame != 0 || world.WorldFrameAvailable);
        var stage = occupant != null ? StageOf(occupant.Data.Def) : -1;
        // A negative result means nothing grows. Otherwise it is the bud stage to place in the
        // cell, facing direction b.
        var grow = GeodeGen.Grow(aerial, stage,
            occupant != null && occupant.Data.Facing == b);
        if (grow < 0)
        {
            return;
        }
        BlockNet.ServerBroadcastOp(Op.Set(cell,
            new BlockData(BudOf(grow).Id, b, 0)));
        Grown++;
    }

    // --- step chime ---------------------------------------------------

    class Steps
    {
        public Vector3 Last;
        public float MoveDist, Intensity;
        /// <summary>
        /// MoveDist counts scaled block distance, and a step is taken each time it passes NextStep.
        /// </summary>
        public float NextStep = 1f;
        /// <summary>
        /// Starting at -100 means the one-second cooldown never holds back the first chime.
        /// </summary>
        public float LastChime = -100f;
    }
    static readonly Dictionary<PlayerControllerB, Steps> steps = new();
    const float ChimeVolume = 0.2f;

    [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPostfix]
    static void StepChime(PlayerControllerB __instance)
    {
        var p = __instance;
        if (p == null || !p.isPlayerControlled || p.isPlayerDead
            || BlockWorld.Instance == null || Blocks.AmethystBlock == null)
        {
            return;
        }
        var feet = p.transform.position;
        if (!steps.TryGetValue(p, out var s))
        {
            // On a player's first frame, only the position is recorded.
            steps[p] = new Steps { Last = feet };
            return;
        }
        var d = feet - s.Last;
        d.y = 0f;
        s.Last = feet;
        // skip teleports and other jumps
        var dist = d.magnitude;
        if (dist > 2f)
        {
            return;
        }
        // Block distance is scaled by 0.6. For example, walking 5 blocks adds 3 to MoveDist.
        s.MoveDist += dist / BlockWorld.S * 0.6f;
        if (s.MoveDist <= s.NextStep)
        {
            return;
        }
        var def = BlockUnder(feet);
        if (def == null)
        {
            // With no block under the feet, NextStep stays the same, so later frames try again.
            return;
        }
        // every client steps - chiming is a local effect
        s.NextStep = (int)s.MoveDist + 1;
        if (!Chimes(def) || Time.time < s.LastChime + 1f)
        {
            return;
        }
        // Intensity decays by 0.997 to the power of 20 for each second since the last chime. A gap
        // of 1 s keeps about 0.94 of it, and then 0.07 is added, capped at 1.
        s.Intensity *= Mathf.Pow(0.997f, (Time.time - s.LastChime) * 20f);
        s.Intensity = Mathf.Min(1f, s.Intensity + 0.07f);
        var pitch = 0.5f + s.Intensity * Random.value * 1.2f;
        // The gain ranges from 0.1 to 1.3, and is then scaled by ChimeVolume.
        var gain = 0.1f + s.Intensity * 1.2f;
        Sounds.Play("amethyst.chime", feet, gain * ChimeVolume, pitch, 24f);
        s.LastChime = Time.time;
    }

    // block colliders live on the solid layer; the hit below the feet names the block
    static BlockDef BlockUnder(Vector3 feet)
    {
        // The ray starts 0.2 above the feet and reaches 0.5 down, so it finds blocks up to 0.3
        // below the feet.
        if (Physics.Raycast(feet + Vector3.up * 0.2f, Vector3.down,
            out var hit, 0.5f, 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore))
        {
            // A collider with no BlockRef in its parents yields null.
            var r = hit.collider.GetComponentInParent<BlockRef>();
            if (r != null)
            {
                return BlockWorld.Instance.DefAt(r.Key);
            }
        }
        return null;
    }
}
