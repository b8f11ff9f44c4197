using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    // The moon's strata: classifies hits, and picks the ground layer and ore of a cell.
    public static class GroundRules
    {
        public enum Layer { Top, Soil, Snow, Stone, Planks }

        public enum Hit : byte { None, Front, Back }

        public static bool IsSolid(Hit[] hits)
        {
            // An empty second band means no wall. hits must hold at least two entries.
            if (hits[1] == Hit.None) return false;
            // Example: Front, Front, Front, Front, Back gives front 4 and back 1. With the first
            // band unbacked and the second band front, that reads as an open edge, not solid.
            int front = 0, back = 0;
            foreach (var h in hits)
                if (h == Hit.Front) front++;
                else if (h == Hit.Back) back++;
            bool exposed = hits[0] == Hit.Front, beneath = hits[1] == Hit.Front;
            // Mostly front hits with the first band not backed: an open edge, not a wall.
            if (hits[0] != Hit.Back && front >= 4 && front > back * 2 && (beneath || (front >= 5 && back == 1))) return false;
            // Front hits at both first bands with nothing behind: not a wall either.
            if (beneath && exposed && back == 0) return false;
            return true;
        }

        // Top within half a block of the surface, soil to 2.5 under natural ground, planks to 1.5
        // under a plank top, stone below.
        public static Layer LayerFor(bool partial, float depth, bool stonyTop, bool snowTop, bool planksTop)
        {
            // Partial cells are always Top, whatever their depth.
            if (partial || depth < 0.5f) return Layer.Top;
            if (depth < 2.5f && !stonyTop && !planksTop) return Layer.Soil;
            // From depth 0.5 to 1.5, a plank top gives Planks and a stony top gives Stone. At
            // depth 2, a plank top gives Stone and natural ground gives Soil.
            if (depth < 1.5f) return planksTop ? Layer.Planks : Layer.Stone;
            return Layer.Stone;
        }

        public enum Ore { None, Coal, Iron, Gold, Diamond, Emerald, Redstone, Lava,
            Lapis, Gravel, Granite, Diorite, Andesite, Copper }

        // A uniform roll in [0,1), stable per cell: a hash finalizer over the integer coordinates.
        public static float Roll(int x, int y, int z)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap, so large coordinates still hash.
                uint h = (uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ unchecked((int)0x9E3779B9));
                h = (h ^ (h >> 13)) * 0x5BD1E995;
                h ^= h >> 15;
                // Values step by 0.00001 from 0 to 0.99999, and the same cell always rolls the
                // same value.
                return (float)(h % 100000) / 100000f;
            }
        }

        public static Ore OreFor(int x, int y, int z, float depth, float below)
            => GroundVeins.OreAt(x, y, z, depth, below);
    }
}
