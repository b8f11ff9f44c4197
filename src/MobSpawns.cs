using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Lets spawns flow from the level normally and restores a corpse where our light rule would have stopped it.
    /// Light from torches and other sources counts. Inside a Nether fortress, light never stops a spawn.</summary>
    public static class MobSpawns
    {
        /// <summary>Restorations this round; the metrics row shows it vanilla-style (spawns: N).</summary>
        public static int Prevented;
        /// <summary>The bodies we stand back up.</summary>
        public static readonly HashSet<EnemyAI> Restored = new HashSet<EnemyAI>();

        /// <summary>True once we restored this body.</summary>
        public static bool IsRestored(EnemyAI e) => e != null && Restored.Contains(e);
        /// <summary>When non-negative, corpse restoration is paused; spawnable creatures may appear near it even in light.</summary>
        public static float DevSpawnUntil = -1f;
        /// <summary>While the dispenser summon pass runs, let one meant mob through the light/Nether cull - a lit yard still spawns what we asked for.</summary>
        public static float DevNaturalUntil = -1f;
        /// <summary>True near a dev player - lets a dispensed mob appear despite our own lit/Nether cull.</summary>
        public static bool DevNoNatural;

        /// <summary>Whether a place stops a round mob - our lit/Nether rule composed on top of the level's own.
        /// Inside a Nether fortress nothing is stopped.</summary>
        /// <param name="why">What illuminates, vanilla-log voice, when it does.</param>
        public static bool LightStops(Vector3 pos, out string why)
        {
            why = null;
            // The fortress check runs first, so a lit spot inside a fortress still never stops a
            // spawn, and why stays null.
            if (NetherFortress.Contains(pos)) return false;
            return Lit(pos, out why);
        }

        /// <summary>What stops spawns. Lava counts too.</summary>
        public static bool IsLight(BlockInstance b)
        {
            var d = b.Data.Def;
            if (d == Blocks.Torch || d == Blocks.Glowstone || d == Blocks.JackOLantern || d == Blocks.Lava) return true;
            // The two redstone blocks read bit 0 the opposite way: the torch gives light when the
            // bit is clear, the lamp when it is set.
            if (d == Blocks.RedstoneTorch) return (b.Data.State & 1) == 0;   // lit while on
            return d == Blocks.RedstoneLamp && (b.Data.State & 1) != 0;
        }

        /// <summary>Is there light within the configured radius of a place?</summary>
        public static bool Lit(Vector3 pos, out string why)
        {
            why = null;
            var world = BlockWorld.Instance;
            // The setting is in blocks and is scaled by S into world units. A setting of 4 gives 4
            // * S.
            float radius = Plugin.MobLightRadius.Value * BlockWorld.S;
            // With no world, or a radius of zero or less, the light rule never stops anything.
            if (world == null || radius <= 0f) return false;
            // This walks every block on each call and stops at the first light in range, which is
            // not always the nearest one.
            foreach (var b in world.Blocks.Values)
            {
                if (!IsLight(b)) continue;
                var dist = Vector3.Distance(world.WorldCenter(b.Key), pos);
                if (dist <= radius)
                {
                    // Dividing by S turns the distance back into blocks for the message.
                    why = $"{dist / BlockWorld.S:F1} blocks from a {b.Data.Def.Key}";
                    return true;
                }
            }
            return false;
        }
    }
}
