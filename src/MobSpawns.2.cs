using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Rules for natural mob spawns. A light-giving block within the sanctuary
    /// radius stops a spawn, except inside the Nether fortress.
    /// </summary>
    public static class MobSpawns
    {
        public static int Prevented;
        public static bool DevNoNatural;

        /// <summary>
        /// why is only set when a light stops the spawn. A position inside the fortress returns
        /// false with why left null.
        /// </summary>
        public static bool LightStops(Vector3 pos, out string why)
        {
            why = null;
            // Inside the Nether fortress light never stops a spawn.
            if (NetherFortress.Contains(pos)) return false;
            return Lit(pos, out why);
        }

        /// <summary>A block that lights its walls: torch, glowstone, jack o'lantern,
        /// lava, redstone torch (when on), redstone lamp (when powered).</summary>
        public static bool IsLight(BlockInstance b)
        {
            BlockDef d = b.Data.Def;
            if (d == Blocks.Torch || d == Blocks.Glowstone || d == Blocks.JackOLantern
                || d == Blocks.Lava) return true;
            // The two redstone blocks read bit 0 the opposite way. A torch is lit while the bit is
            // clear, and a lamp only while it is set.
            if (d == Blocks.RedstoneTorch) return (b.Data.State & 1) == 0;
            return d == Blocks.RedstoneLamp && (b.Data.State & 1) != 0;
        }

        /// <summary>Is there a lit block within the sanctuary radius?</summary>
        public static bool Lit(Vector3 pos, out string why)
        {
            why = null;
            BlockWorld w = BlockWorld.Instance;
            // The setting is in blocks, and S turns it into world units. A setting of zero or less
            // turns the light rule off.
            float r = Plugin.MobLightRadius.Value * BlockWorld.S;
            if (w == null || r <= 0) return false;
            // The first light in range wins, not the nearest one. Every call scans all blocks.
            foreach (BlockInstance b in w.Blocks.Values)
            {
                if (!IsLight(b)) continue;
                float d = Vector3.Distance(w.WorldCenter(b.Key), pos);
                if (d > r) continue;
                // Distance is shown back in blocks with one decimal, e.g. "3.5 blocks from a …".
                why = $"{d / BlockWorld.S:F1} blocks from a {b.Data.Def.Key}";
                return true;
            }
            return false;
        }

        public static float DevSpawnUntil = -1f;
        public static float DevNaturalUntil = -1f;
    }
}
